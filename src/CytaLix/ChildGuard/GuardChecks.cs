/*
 * Exercises the guard's state store, PIN authority, named-pipe server and client, runtime trust
 * validation and installation logic against a throwaway temp directory, and stops at the first
 * failed check. Run drives the async Test synchronously and turns any exception into a FAIL line
 * and exit code 1. Test gives PinAuthority a clock closure over the local time variable, so
 * reassigning that variable simulates block expiry, unlock expiry and clock rollback. The steps
 * are ordered: later checks rely on the store contents and authority left by earlier ones. The
 * helper suites receive the same check delegate, so the final PASS count includes their checks
 * too.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using JALRETOR;

namespace CytaLix.ChildGuard;

internal static class GuardChecks {
    /// <summary>
    /// Returns 0 when every check passes and 1 when any check throws; the FAIL line carries the
    /// type name, message and stack trace.
    /// </summary>
    internal static int Run() {
        try {
            // GetAwaiter().GetResult() rethrows the task's own exception instead of wrapping it in
            // AggregateException, so the FAIL line names the real failure type.
            Test().GetAwaiter().GetResult();
            return 0;
        } catch (Exception e) {
            Console.WriteLine($"FAIL {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
            return 1;
        }
    }

    private static async Task Test() {
        int count = 0;
        // Throws InvalidOperationException carrying the label on the first false value; count
        // grows only for passing checks and is the number printed at the end.
        void check(bool value, string label) {
            if (!value) throw new InvalidOperationException(label);
            ++count;
        }
        // The GUID in "N" format has no hyphens and makes each run's fixture directory unique; the
        // full path is printed in the PASS line.
        var fixture = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cytalix-guard-fixture-" + Guid.NewGuid().ToString("N")));
        using var current = System.Security.Principal.WindowsIdentity.GetCurrent();
        var identity = current.User!;
        var store = new GuardStore(fixture, identity);
        store.PrepareFixture();
        // Snapshot of the service registration, compared again after every suite has run.
        bool serviceBefore = NativeGuardRegistration.Exists();
        // The clock lambdas below capture this local, not its value, so every later assignment to
        // time moves the authority's clock.
        var time = new DateTimeOffset(2026, 10, 18, 12, 0, 0, TimeSpan.Zero);
        // The parent SID is the current process user, so the test's own Handle calls act as the
        // parent, while the child SID is a fixed fixture value; failures start at zero and both
        // blocked and unlock times start at MinValue.
        var original = new GuardState(1, "S-1-5-21-101-202-303-1001", identity.Value, Guid.NewGuid().ToString("N"),
            PinAuthority.Hash("739162"), 0, DateTimeOffset.MinValue, DateTimeOffset.MinValue, time);
        store.Write(original);
        // Record equality compares every field, so this proves the whole state survives a write
        // and read.
        check(store.Read() == original, "Protected state round trip");
        // Scans the raw file text, so a plain copy of the PIN anywhere in guard.json fails the
        // check.
        check(!File.ReadAllText(Path.Combine(fixture.FullName, "guard.json")).Contains("739162"), "PIN persisted in plain text");
        var authority = new PinAuthority(store, () => time);
        // The correct PIN from an unrelated SID must be refused, and the next line confirms the
        // refusal left the stored state untouched.
        check(!authority.Handle("S-1-5-21-111-222-333-1009", "unlock", "739162").Authorized, "Unrelated identity authorized");
        check(store.Read() == original, "Unrelated identity changed state");
        check(!authority.Handle(identity.Value, "shell", "739162").Authorized, "Unknown action accepted");
        // Three wrong PINs in a row; the check after the loop expects the stored BlockedUntil to
        // land exactly one minute after the current clock.
        for (int i = 0; i < 3; ++i) {
            check(!authority.Handle(identity.Value, "unlock", "000000").PinAccepted, "Incorrect PIN accepted");
        }
        check(store.Read().BlockedUntil == time.AddMinutes(1), "Persistent block missing");
        // A new store and authority over the same directory stand in for a restart; the block must
        // come back from disk rather than from memory.
        authority = new PinAuthority(new GuardStore(fixture, identity), () => time);
        check(!authority.Handle(identity.Value, "unlock", "739162").PinAccepted, "Restart cleared PIN throttle");
        // At 59 seconds the correct PIN is still refused; at 60 seconds the clock equals
        // BlockedUntil and the PIN is accepted, so the block ends at that instant.
        time = time.AddSeconds(59);
        check(!authority.Handle(identity.Value, "unlock", "739162").PinAccepted, "Block expired early");
        time = time.AddSeconds(1);
        var accepted = authority.Handle(identity.Value, "unlock", "739162");
        // A successful PIN unlocks for exactly five minutes from now and must report Diagnostic
        // stage with WindowsEnforced false.
        check(accepted.PinAccepted && accepted.TemporarilyUnlocked && accepted.Until == time.AddMinutes(5)
            && !accepted.WindowsEnforced && accepted.Stage == "Diagnostic", "Unlock TTL or false enforcement status");
        check(store.Read().FailedPins == 0, "Successful PIN did not reset failures");
        authority = new PinAuthority(store, () => time);
        // A fresh authority over the same store must still report the unlock, proving the unlock
        // end time is persisted.
        check(authority.Handle(identity.Value, "status", null).TemporarilyUnlocked, "Short unlock not retained");
        // At exactly five minutes the unlock has already lapsed, so the unlock end is exclusive.
        time = time.AddMinutes(5); check(!authority.Handle(identity.Value, "status", null).TemporarilyUnlocked, "Unlock did not expire");
        authority.Handle(identity.Value, "unlock", "739162"); check(!authority.Handle(identity.Value, "relock", null).TemporarilyUnlocked, "Relock failed");
        var beforeRollback = store.Read();
        // With the clock one minute behind the last observed time, even the correct PIN is refused
        // and the persisted LastObservedUtc must not move backward.
        time = time.AddMinutes(-1); check(!authority.Handle(identity.Value, "unlock", "739162").PinAccepted, "Clock rollback accepted");
        check(store.Read().LastObservedUtc == beforeRollback.LastObservedUtc, "Clock rollback lowered persisted time");
        // Puts the clock back on the persisted observation time so the writes below are not
        // treated as a rollback.
        time = beforeRollback.LastObservedUtc;
        // Each variant breaks one rule: child equal to parent, a malformed hash, a negative
        // failure count, or an unlock a day ahead of the clock. Write must reject each one with
        // InvalidDataException.
        foreach (var invalid in new[] {
            original with { ChildSid = original.ParentSid },
            original with { PinHash = "v1:bad:bad" },
            original with { FailedPins = -1 },
            original with { UnlockUntil = time.AddDays(1) }}) {
            bool rejected = false;
            try { store.Write(invalid); } catch (InvalidDataException) { rejected = true; }
            check(rejected, "Invalid security state accepted");
        }
        // Restores a valid state stamped with the current clock before the ACL test.
        store.Write(original with { LastObservedUtc = time });
        var file = new FileInfo(Path.Combine(fixture.FullName, "guard.json")); var security = file.GetAccessControl();
        // Grants BUILTIN\Users read access on guard.json; Read must then throw
        // UnauthorizedAccessException. The rule is removed afterwards and the next read must
        // return the stored hash again.
        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Read, AccessControlType.Allow));
        file.SetAccessControl(security); bool readableRejected = false;
        try { store.Read(); } catch (UnauthorizedAccessException) { readableRejected = true; }
        check(readableRejected, "Readable PIN hash accepted"); security.RemoveAccessRuleAll(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Read, AccessControlType.Allow)); file.SetAccessControl(security);
        check(store.Read().PinHash == original.PinHash, "ACL restoration lost state");

        // One random pipe name serves every pipe test below; each server is disposed before the
        // next Create reuses the name.
        string name = "cytalix-guard-fixture-" + Guid.NewGuid().ToString("N");
        // The ten-second token bounds each exchange, so a hung server or client fails the run
        // instead of blocking it.
        using (var pipe = GuardPipe.Create(name, store.Read(), true)) using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10))) {
            // ServeOne starts before the client connects; Impersonation level lets the server
            // identify the connecting Windows user.
            var server = GuardPipe.ServeOne(pipe, authority, cancel.Token); using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
            // A request is a single JSON object terminated by a newline.
            await client.ConnectAsync(cancel.Token); byte[] bytes = System.Text.Encoding.UTF8.GetBytes("{\"Action\":\"status\",\"Pin\":null}\n");
            await client.WriteAsync(bytes, cancel.Token); await client.FlushAsync(cancel.Token);
            // leaveOpen keeps the client stream alive for its own using block when the reader is
            // disposed.
            using var reader = new StreamReader(client, System.Text.Encoding.UTF8, false, 1024, leaveOpen: true);
            // Awaiting the server after the reply surfaces any exception it threw while serving.
            var response = await reader.ReadLineAsync(cancel.Token); await server;
            var reply = System.Text.Json.JsonSerializer.Deserialize<GuardReply>(response!);
            check(reply?.Authorized == true && !reply.WindowsEnforced, "Actual pipe caller/status failed");
            // Checks the raw reply text, not the deserialized object, for the hash field name and
            // the PIN.
            check(!response!.Contains("PinHash") && !response.Contains("739162"), "Secret disclosed in pipe reply");
        }
        // Stores a heavily blocked state: 20 failures and a 15-minute block.
        store.Write(original with { LastObservedUtc = time, FailedPins = 20, BlockedUntil = time.AddMinutes(15) });
        // Recovery takes no PIN, so only the caller SID decides; the child must be refused.
        check(!authority.Handle(original.ChildSid, "recover", null).Authorized, "Child used Windows-parent recovery");
        // The parent must recover offline: authorized and unlocked without a PIN, with failures
        // reset to zero and the block cleared to MinValue.
        var recovered = authority.Handle(original.ParentSid, "recover", null);
        check(recovered.Authorized && recovered.TemporarilyUnlocked && !recovered.PinAccepted && !recovered.WindowsEnforced,
            "Actual parent identity could not recover offline");
        check(store.Read().FailedPins == 0 && store.Read().BlockedUntil == DateTimeOffset.MinValue, "Recovery retained PIN block");

        using (var pipe = GuardPipe.Create(name, store.Read(), true)) using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10))) {
            var server = GuardPipe.ServeOne(pipe, authority, cancel.Token);
            // The expected service PID is this process's own PID because the server runs
            // in-process, so the client's check passes.
            var reply = await GuardClient.FixtureRequest(name, "status", null, (uint)Environment.ProcessId, cancel.Token);
            await server;
            check(reply.Authorized, "Client-to-service PID verified request failed");
        }

        using (var pipe = GuardPipe.Create(name, store.Read(), true)) using (var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10))) {
            // No ServeOne here: the test holds the raw server end so it can see exactly what the
            // client sends.
            var connection = pipe.WaitForConnectionAsync(cancel.Token);
            // uint.MaxValue cannot match the server's PID, so the client must throw
            // UnauthorizedAccessException.
            var request = GuardClient.FixtureRequest(name, "unlock", "739162", uint.MaxValue, cancel.Token);
            await connection; bool rejected = false; try { await request; } catch (UnauthorizedAccessException) { rejected = true; }
            check(rejected, "Spoofed service PID accepted");
            // A zero-byte read means the client closed without writing anything, so the PIN never
            // crossed the pipe.
            var buffer = new byte[1]; check(await pipe.ReadAsync(buffer, cancel.Token) == 0, "PIN sent before authenticating service PID");
        }

        // Three bad lines: invalid JSON, a request carrying an extra Caller field that claims to
        // be the parent, and a 4097-character line. Each must get an Authorized false reply and
        // leave the stored state unchanged.
        foreach (string line in new[] { "{not-json}", "{\"Action\":\"recover\",\"Pin\":null,\"Caller\":\"forged-parent\"}", new string('X', 4097) }) {
            var before = store.Read();
            using var pipe = GuardPipe.Create(name, store.Read(), true);
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var server = GuardPipe.ServeOne(pipe, authority, cancel.Token);
            using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
            await client.ConnectAsync(cancel.Token); await client.WriteAsync(System.Text.Encoding.UTF8.GetBytes(line + "\n"), cancel.Token);
            using var reader = new StreamReader(client); var rejection = await reader.ReadLineAsync(cancel.Token); await server;
            check(System.Text.Json.JsonSerializer.Deserialize<GuardReply>(rejection!)?.Authorized == false, "Malformed/oversized/forged request accepted");
            check(store.Read() == before, "Invalid pipe input changed authority");
        }
        // While the first server holds the name, a second Create must fail with IOException or
        // UnauthorizedAccessException.
        using (var first = GuardPipe.Create(name, store.Read(), true)) {
            bool duplicateRejected = false;
            try { using var second = GuardPipe.Create(name, store.Read(), true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { duplicateRejected = true; }
            check(duplicateRejected, "A second server claimed the protected pipe name");
        }
        // The 250 ms token, with a client that connects but never writes, checks that ServeOne
        // still honors cancellation while it waits for a request line.
        using (var pipe = GuardPipe.Create(name, store.Read(), true)) using (var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(250))) {
            var server = GuardPipe.ServeOne(pipe, authority, cancel.Token);
            using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
            await client.ConnectAsync();
            bool cancelled = false; try { await server; } catch (OperationCanceledException) { cancelled = true; }
            check(cancelled, "Idle client prevented service cancellation");
        }

        // Inspects the pipe ACL built for the state: there must be a deny entry for the Network
        // SID, and allow entries only for the child, the parent and S-1-5-18.
        var network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
        var rules = GuardPipe.Security(original).GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<PipeAccessRule>().ToArray();
        check(rules.Any(r => r.IdentityReference.Equals(network) && r.AccessControlType == AccessControlType.Deny), "Remote pipe connections not denied");
        check(rules.Where(r => r.AccessControlType == AccessControlType.Allow).All(r =>
            r.IdentityReference.Value == original.ChildSid || r.IdentityReference.Value == original.ParentSid || r.IdentityReference.Value == "S-1-5-18"), "Unrelated pipe identity allowed");

        CheckRuntimeTrust(fixture, identity, check);
        await CheckInstallation(identity, check);
        await GuardServiceInstallationChecks.Run(check);
        GuardRuntimeBundleChecks.Run(check);
        ChildSessionPauseChecks.Run(check);
        await GuardFamilyConnectionChecks.Run(check);
        await FamilyWireChecks.Run(check);
        // None of the suites may leave the native service registration different from the snapshot
        // taken at the start.
        check(NativeGuardRegistration.Exists() == serviceBefore, "Diagnostic tests changed service registration");
        Console.WriteLine($"PASS {count} isolated guard checks: persistent PIN throttling/TTL/relock/clock rollback, " +
            $"secret ACL tamper rejection and actual local named pipe identity, offline Windows-parent recovery and " +
            $"client-side service-PID verification. No service/session changes performed by these checks. " +
            $"Fixture: {fixture.FullName}");
    }

    /// <summary>
    /// Builds an Application/ChildRuntime/version-1/guard.dll tree with locked-down ACLs and
    /// confirms Validate accepts it. It then widens access on one level at a time and expects a
    /// refusal, restoring each level before moving on.
    /// </summary>
    private static void CheckRuntimeTrust(DirectoryInfo fixture, SecurityIdentifier writer, Action<bool, string> check) {
        var application = Directory.CreateDirectory(Path.Combine(fixture.FullName, "Application"));
        // Counts only UnauthorizedAccessException as a refusal; any other exception escapes and
        // fails the run.
        bool Refused(string path) { try { GuardRuntimeTrust.Validate(path, application.FullName, writer); return false; } catch (UnauthorizedAccessException) { return true; } }
        var root = Directory.CreateDirectory(Path.Combine(application.FullName, "ChildRuntime"));
        var version = Directory.CreateDirectory(Path.Combine(root.FullName, "version-1"));
        // The file content is plain text; only its path and ACLs matter to these checks.
        var assembly = Path.Combine(version.FullName, "guard.dll"); File.WriteAllText(assembly, "isolated trust fixture, not executable");
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        var file = new FileInfo(assembly);
        // SetAccessRuleProtection(true, false) blocks inherited entries and discards them, so only
        // the two explicit rules apply: full control for the writer and read/execute for Users.
        var fileSecurity = new FileSecurity(); fileSecurity.SetAccessRuleProtection(true, false); fileSecurity.SetOwner(writer);
        fileSecurity.AddAccessRule(new FileSystemAccessRule(writer, FileSystemRights.FullControl, AccessControlType.Allow));
        fileSecurity.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
        file.SetAccessControl(fileSecurity);
        foreach (var directory in new[] { version, root, application }) {
            var security = new DirectorySecurity(); security.SetAccessRuleProtection(true, false); security.SetOwner(writer);
            security.AddAccessRule(new FileSystemAccessRule(writer, FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            directory.SetAccessControl(security);
        }
        // If Validate refuses here it throws and ends the run; check(true) only counts the pass.
        GuardRuntimeTrust.Validate(assembly, application.FullName, writer); check(true, "Protected runtime with ordinary read access rejected");

        foreach (var directory in new[] { application, root, version }) {
            // Saves the access-section SDDL so the finally block can restore the exact DACL even
            // when the check fails, which keeps the next iteration starting from the locked-down
            // tree.
            string descriptor = directory.GetAccessControl().GetSecurityDescriptorSddlForm(AccessControlSections.Access);
            var temporaryRights = directory.GetAccessControl();
            // DeleteSubdirectoriesAndFiles on an ancestor would let ordinary users remove and
            // replace anything beneath it, so Validate must refuse.
            temporaryRights.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.DeleteSubdirectoriesAndFiles, AccessControlType.Allow));
            directory.SetAccessControl(temporaryRights);
            try { check(Refused(assembly), "Writable runtime ancestor accepted: " + directory.Name); }
            finally {
                var restore = directory.GetAccessControl();
                restore.SetSecurityDescriptorSddlForm(descriptor, AccessControlSections.Access);
                directory.SetAccessControl(restore);
            }
        }

        string fileDescriptor = file.GetAccessControl().GetSecurityDescriptorSddlForm(AccessControlSections.Access);
        var temporaryFileRights = file.GetAccessControl();
        // Write access for Users on the assembly itself must also be refused.
        temporaryFileRights.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.Write, AccessControlType.Allow));
        file.SetAccessControl(temporaryFileRights);
        try { check(Refused(assembly), "User-writable runtime file accepted"); }
        finally {
            var restore = file.GetAccessControl();
            restore.SetSecurityDescriptorSddlForm(fileDescriptor, AccessControlSections.Access);
            file.SetAccessControl(restore);
        }

        // A file that does not exist inside the trusted version directory must be refused.
        check(Refused(Path.Combine(version.FullName, "missing.dll")), "Missing service assembly accepted");
        // The sibling directory name only starts with ChildRuntime, so a prefix-only path
        // comparison must not treat it as inside the runtime root.
        check(Refused(Path.Combine(application.FullName, "ChildRuntime-evil", "guard.dll")), "Runtime prefix collision accepted");
        // Passing again proves every temporary rule was removed by the SDDL restores.
        GuardRuntimeTrust.Validate(assembly, application.FullName, writer); check(true, "Restored runtime permissions did not recover");
    }

    /// <summary>
    /// Checks NewState's account and identity rules, then the store's one-time, all-or-nothing
    /// initialization.
    /// </summary>
    private static async Task CheckInstallation(SecurityIdentifier writer, Action<bool, string> check) {
        const string child = "S-1-5-21-101-202-303-1001"; string parent = writer.Value;
        var childAccount = new ChildWindowsAccount("Child fixture", child, true, false, false, true);
        var parentAccount = new ChildWindowsAccount("Parent fixture", parent, true, true, false, true);
        var inventory = new ChildAccountInventory(new[] { childAccount, parentAccount }, true, "");
        string profile = Guid.NewGuid().ToString("N"); var now = DateTimeOffset.UtcNow;
        var initial = GuardInstallation.NewState(inventory, parent, child, parent, profile, "739162", now);
        check(initial.ChildSid == child && initial.ParentSid == parent && initial.ChildProfileId == profile
            && initial.UnlockUntil == DateTimeOffset.MinValue, "Installer identity/grant binding invalid");
        // The stored hash must differ from the PIN text, and a new state starts with no failures.
        check(initial.PinHash != "739162" && initial.FailedPins == 0, "Initial PIN not hashed");
        // Unsafe inventories: incomplete, a duplicated parent, an administrator, disabled or guest
        // child, a parent that is not an administrator, is disabled or has no password, and a
        // missing parent. Each must throw UnauthorizedAccessException.
        foreach (var unsafeInventory in new[] {
            inventory with { Complete = false },
            inventory with { Accounts = new[] { childAccount, parentAccount, parentAccount } },
            inventory with { Accounts = new[] { childAccount with { Administrator = true }, parentAccount } },
            inventory with { Accounts = new[] { childAccount with { Enabled = false }, parentAccount } },
            inventory with { Accounts = new[] { childAccount with { Guest = true }, parentAccount } },
            inventory with { Accounts = new[] { childAccount, parentAccount with { Administrator = false } } },
            inventory with { Accounts = new[] { childAccount, parentAccount with { Enabled = false } } },
            inventory with { Accounts = new[] { childAccount, parentAccount with { PasswordRequired = false } } },
            inventory with { Accounts = new[] { childAccount } }}) {
            bool rejected = false; try { GuardInstallation.NewState(unsafeInventory, parent, child, parent, profile, "739162", now); } catch (UnauthorizedAccessException) { rejected = true; }
            check(rejected, "Unsafe installer accounts accepted");
        }
        // Only the first identity argument changes here; passing the child or S-1-5-18 in place of
        // the parent must be refused.
        foreach (string wrongParent in new[] { child, "S-1-5-18" }) {
            bool rejected = false;
            try { GuardInstallation.NewState(inventory, wrongParent, child, parent, profile, "739162", now); } catch (UnauthorizedAccessException) { rejected = true; }
            check(rejected, "Another installer identity accepted as selected parent");
        }
        bool sameParentAndChild = false;
        try { GuardInstallation.NewState(inventory, parent, parent, parent, profile, "739162", now); } catch (UnauthorizedAccessException) { sameParentAndChild = true; }
        check(sameParentAndChild, "Same parent and child accepted by installer");
        // An empty profile id is a data error (InvalidDataException), not an authorization error.
        bool profileRejected = false; try { GuardInstallation.NewState(inventory, parent, child, parent, "", "739162", now); } catch (InvalidDataException) { profileRejected = true; }
        check(profileRejected, "Invalid profile accepted");

        var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cytalix-guard-fixture-" + Guid.NewGuid().ToString("N")));
        var store = new GuardStore(root, writer); store.PrepareFixture();
        // Two separate store instances race to initialize the same root; exactly one may succeed,
        // the loser fails with IOException, and the stored state must equal initial.
        var parallelResults = await Task.WhenAll(Enumerable.Range(0, 2).Select(_ => Task.Run(() => {
            try { new GuardStore(root, writer).InitializeForInstallation(initial); return true; } catch (IOException) { return false; } })));
        check(parallelResults.Count(v => v) == 1 && store.Read() == initial, "Concurrent installers overwrote initial state");
        var original = File.ReadAllBytes(Path.Combine(root.FullName, "guard.json"));
        // A later initialization with a different PIN hash must fail and leave guard.json
        // byte-for-byte unchanged.
        bool reinstallRejected = false; try { store.InitializeForInstallation(initial with { PinHash = PinAuthority.Hash("917253") }); } catch (IOException) { reinstallRejected = true; }
        check(reinstallRejected && File.ReadAllBytes(Path.Combine(root.FullName, "guard.json")).SequenceEqual(original), "Reinstall replaced PIN/recovery state");
        foreach (var point in new[] { "created", "secured", "written", "flushed", "before-publish" }) {
            var pointRoot = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cytalix-guard-fixture-" + Guid.NewGuid().ToString("N")));
            // The third constructor argument is called with each step name; throwing at the chosen
            // step must leave neither guard.json nor any staged file, and a fresh store must then
            // initialize normally.
            var failing = new GuardStore(pointRoot, writer, step => { if (step == point) throw new IOException("Isolated initialization failure"); });
            failing.PrepareFixture(); bool failed = false;
            try { failing.InitializeForInstallation(initial); } catch (IOException) { failed = true; }
            check(failed && !File.Exists(Path.Combine(pointRoot.FullName, "guard.json")), "Failed initialization published state at " + point);
            check(!pointRoot.EnumerateFileSystemInfos().Any(), "Failed initialization retained a secret stage at " + point);
            var retry = new GuardStore(pointRoot, writer); retry.InitializeForInstallation(initial);
            check(retry.Read() == initial, "Retry after failed initialization failed at " + point);
        }
        // A guard.json that is not valid JSON must block reinitialization (IOException, content
        // kept) and make Read throw JsonException, so damaged state is never silently reset.
        File.WriteAllText(Path.Combine(root.FullName, "guard.json"), "interrupted initialization");
        bool resetRefused = false;
        try { store.InitializeForInstallation(initial); } catch (IOException) { resetRefused = true; }
        check(resetRefused && File.ReadAllText(Path.Combine(root.FullName, "guard.json")) == "interrupted initialization", "Incomplete state silently reset");
        bool incompleteRefused = false; try { store.Read(); } catch (System.Text.Json.JsonException) { incompleteRefused = true; } check(incompleteRefused, "Incomplete state did not fail closed");
    }
}
