using JALRETOR;

namespace CytaLix.ChildGuard;

internal static class GuardServiceInstallation
{
    /// <summary>
    /// Registers the installed CYTALIX.ChildGuard.exe as the service and configures it, with the
    /// service's own status reply as the health probe.
    /// </summary>
    internal static async Task InstallPrepared(string root, ChildPayloadManifest manifest, CancellationToken cancellation)
    {
        // The payload is verified again right before registration, so a file changed since the
        // runtime was loaded is not registered.
        new ChildProtectedPayload(ChildPayloadKind.GuardPilot).Verify(root, manifest);
        using var registration = NativeGuardRegistration.Create(Path.Combine(root, "CYTALIX.ChildGuard.exe"));
        await ConfigureCreated(registration, token => GuardClient.Request("status", null, token), cancellation);
    }

    /// <summary>
    /// Protects, starts and probes a newly created service, and sets automatic start only after a
    /// healthy diagnostic reply. Any failure rolls back with stop then delete, on a token of its own
    /// that the caller's cancellation cannot end; a failed stop or delete is reported together with
    /// the first failure, and a service that may still run is not deleted.
    /// </summary>
    internal static async Task ConfigureCreated(IGuardRegistration registration, Func<CancellationToken, Task<GuardReply>> health, CancellationToken cancellation = default)
    {
        try
        {
            registration.Protect();
            registration.Start();
            await registration.WaitRunning(cancellation);
            var reply = await health(cancellation);
            if (!reply.Authorized || reply.Stage != "Diagnostic" || reply.WindowsEnforced)
                throw new InvalidDataException("Service did not answer as a healthy diagnostic service");
            cancellation.ThrowIfCancellationRequested();
            registration.EnableAutomaticStart();
        }
        catch (Exception failure)
        {
            using var cleanup = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            try { await registration.Stop(cleanup.Token); }
            catch (Exception stopFailure) { throw new AggregateException("Service rollback could not stop the service", failure, stopFailure); }
            try { registration.DeleteOwnedRegistration(); }
            catch (Exception deleteFailure) { throw new AggregateException("Service rollback could not delete the service", failure, deleteFailure); }
            throw;
        }
    }
}
