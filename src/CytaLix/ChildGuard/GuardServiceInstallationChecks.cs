/*
 * Drives GuardServiceInstallation.ConfigureCreated against a fake registration that logs each call
 * name and can throw at a chosen point, and reports each expectation through the check callback as
 * a pass flag plus failure message. A healthy run must log health before automatic start. Failed
 * phases, rejected health replies, probe errors and cancellation must end with stop then delete.
 * Failing stop or delete must surface as a two-exception AggregateException. A fixed service
 * security descriptor is then parsed and its access entries checked.
 */
namespace CytaLix.ChildGuard;

internal static class GuardServiceInstallationChecks
{
    internal static async Task Run(Action<bool, string> check)
    {
        // Baseline reply that must pass verification; the later variants each change one property
        // (Authorized, Stage, WindowsEnforced) so that verification fails.
        var healthy = new GuardReply(true, false, false, null, "Diagnostic", false, null);
        var success = new Registration();
        // The probe writes "health" into the same log, so its position relative to the
        // registration steps becomes checkable.
        await GuardServiceInstallation.ConfigureCreated(success, _ =>
        {
            success.Calls.Add("health");
            return Task.FromResult(healthy);
        });
        check(success.Calls.SequenceEqual(["protect", "start", "running", "health", "automatic"]),
            "Service enabled before verified health or wrong sequence");
        // "health" is absent because Step never logs it; each pass makes the fake throw
        // IOException at one phase.
        foreach (var phase in new[] { "protect", "start", "running", "automatic" })
        {
            var registration = new Registration { FailAt = phase };
            var failed = false;
            try
            {
                await GuardServiceInstallation.ConfigureCreated(registration, _ => Task.FromResult(healthy));
            }
            catch (IOException)
            {
                failed = true;
            }
            // TakeLast(2) proves rollback ran last, and the delete count below proves rollback did
            // not repeat.
            check(failed && registration.Calls.TakeLast(2).SequenceEqual(["stop", "delete"]),
                "Installation failure did not roll back owned service at " + phase);
            check(registration.Calls.Count(c => c == "delete") == 1, "Service deleted more than once");
        }
        // Each rejected reply must raise InvalidDataException before automatic start is enabled.
        foreach (var reply in new[]
                 {
                     healthy with { Authorized = false },
                     healthy with { Stage = "Active" },
                     healthy with { WindowsEnforced = true }
                 })
        {
            var registration = new Registration();
            var failed = false;
            try
            {
                await GuardServiceInstallation.ConfigureCreated(registration, _ => Task.FromResult(reply));
            }
            catch (InvalidDataException)
            {
                failed = true;
            }
            check(failed && !registration.Calls.Contains("automatic") && registration.Calls.TakeLast(2).SequenceEqual(["stop", "delete"]),
                "Unverified diagnostic service accepted");
        }
        // The probe throws synchronously instead of returning a faulted task, and rollback must
        // still follow.
        var connectionFailure = new Registration();
        var healthFailed = false;
        try
        {
            await GuardServiceInstallation.ConfigureCreated(connectionFailure,
                _ => throw new IOException("Fixture pipe failure"));
        }
        catch (IOException)
        {
            healthFailed = true;
        }
        check(healthFailed && connectionFailure.Calls.TakeLast(2).SequenceEqual(["stop", "delete"]),
            "Health failure retained new service");
        // Cancelling inside the probe means "running" already succeeded; Stop throws on a
        // cancelled token, so cleanup only passes if it uses a token that is not cancelled.
        using (var cancel = new CancellationTokenSource())
        {
            var registration = new Registration();
            var failed = false;
            try
            {
                await GuardServiceInstallation.ConfigureCreated(registration,
                    _ =>
                    {
                        cancel.Cancel();
                        return Task.FromResult(healthy);
                    },
                    cancel.Token);
            }
            catch (OperationCanceledException)
            {
                failed = true;
            }
            check(failed && registration.Calls.TakeLast(2).SequenceEqual(["stop", "delete"]) && registration.CleanupTokenWasLive,
                "Cancellation prevented owned cleanup");
        }
        // Start fails and then stop fails, so both errors must be reported and delete must be
        // skipped while the service may still run.
        var stopFailure = new Registration { FailAt = "start", FailStop = true };
        var both = false;
        try
        {
            await GuardServiceInstallation.ConfigureCreated(stopFailure, _ => Task.FromResult(healthy));
        }
        catch (AggregateException error)
        {
            both = error.InnerExceptions.Count == 2;
        }
        check(both && !stopFailure.Calls.Contains("delete"),
            "Rollback failure hidden or running service forcibly deleted");
        // Here stop succeeds but delete throws, so the start failure and the delete failure must
        // both be reported.
        var deleteFailure = new Registration { FailAt = "start", FailDelete = true };
        var deleteFailed = false;
        try
        {
            await GuardServiceInstallation.ConfigureCreated(deleteFailure, _ => Task.FromResult(healthy));
        }
        catch (AggregateException error)
        {
            deleteFailed = error.InnerExceptions.Count == 2;
        }
        check(deleteFailed, "Failed deletion reported as clean rollback");
        var descriptor = new System.Security.AccessControl.RawSecurityDescriptor(
            "D:P(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCLORC;;;AU)");
        // Cast throws InvalidCastException if any entry is not a CommonAce.
        var rules = descriptor.DiscretionaryAcl.Cast<System.Security.AccessControl.CommonAce>().ToArray();
        check(descriptor.ControlFlags.HasFlag(System.Security.AccessControl.ControlFlags.DiscretionaryAclProtected) && rules.Length == 3,
            "Unexpected service permissions");
        var authenticated = new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null);
        // Single throws unless exactly one entry names authenticated users, and that entry's mask
        // must equal this exact value.
        check(rules.Single(a => a.SecurityIdentifier.Equals(authenticated)).AccessMask == 131205,
            "Ordinary user can change/start/stop/delete service");
        // Every other entry must belong to LocalSystem or built-in Administrators and carry this
        // exact mask.
        check(rules.Where(a => !a.SecurityIdentifier.Equals(authenticated)).All(a =>
            (a.SecurityIdentifier.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid) ||
             a.SecurityIdentifier.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid)) &&
            a.AccessMask == 983551),
            "Unexpected service administrator");
    }

    /// <summary>
    /// Recording fake whose Calls list is the only output the checks inspect.
    /// </summary>
    private sealed class Registration : IGuardRegistration
    {
        internal readonly List<string> Calls = [];
        /// <summary>
        /// Name of the step that throws; null lets every step succeed.
        /// </summary>
        internal string? FailAt;
        internal bool FailStop;
        internal bool FailDelete;
        /// <summary>
        /// Overwritten on each Stop call, so it reflects the last cleanup attempt.
        /// </summary>
        internal bool CleanupTokenWasLive;
        /// <summary>
        /// The name is logged before the throw, so a failing phase still appears in Calls.
        /// </summary>
        private void Step(string name)
        {
            Calls.Add(name);
            if (FailAt == name)
            {
                throw new IOException("Fixture phase failure: " + name);
            }
        }
        public void Protect() => Step("protect");
        public void Start() => Step("start");
        public Task WaitRunning(CancellationToken cancellation)
        {
            // A cancelled token throws before logging, so no "running" entry appears.
            cancellation.ThrowIfCancellationRequested();
            Step("running");
            return Task.CompletedTask;
        }
        public void EnableAutomaticStart() => Step("automatic");
        public Task Stop(CancellationToken cancellation)
        {
            // Captured before the cancellation throw, so a cancelled cleanup token is still
            // recorded.
            CleanupTokenWasLive = !cancellation.IsCancellationRequested;
            cancellation.ThrowIfCancellationRequested();
            Calls.Add("stop");
            if (FailStop)
            {
                throw new IOException("Fixture stop failure");
            }
            return Task.CompletedTask;
        }
        /// <summary>
        /// Logs "delete" even when it then throws, which lets the single-delete check count failed
        /// attempts.
        /// </summary>
        public void DeleteOwnedRegistration()
        {
            Calls.Add("delete");
            if (FailDelete)
            {
                throw new IOException("Fixture deletion failure");
            }
        }
        public void Dispose()
        {
        }
    }
}
