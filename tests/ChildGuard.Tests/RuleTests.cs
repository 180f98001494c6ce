/*
 * Tests the guard's rules in groups: PIN checks and lockout, the named pipe, the on-disk store,
 * installation account checks, Family enrollment and policy caching, pausing child sessions,
 * runtime file permissions and payload verification. Most groups get a new folder and store from
 * Fixture and write a baseline state. They then drive one component and compare the stored state
 * before and after, to prove that a refusal changed nothing. Time is passed in as a lambda over a
 * local variable, so a test can move the clock forward or back without waiting.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using JALRETOR;
using static CytaLix.ChildGuard.Tests.Program;

namespace CytaLix.ChildGuard.Tests;

/// <summary>
/// The rules, branches and error paths that the jobs rest on, related cases grouped.
/// </summary>
internal static class RuleTests
{
    internal static Task PinAuthorityRules()
    {
        var (folder, store) = Fixture();
        var time = DateTimeOffset.UtcNow;
        var state = State(time);
        store.Write(state);
        // The lambda captures the local time variable, so each later assignment to time moves the
        // authority's clock.
        var authority = new PinAuthority(store, () => time);
        // Two refusals that must leave the store unchanged: an unrelated caller SID, and an action
        // name the authority does not handle.
        check(!authority.Handle("S-1-5-21-111-222-333-1009", "unlock", Pin).Authorized && !authority.Handle(Me, "shell", Pin).Authorized
            && store.Read() == state, "Unrelated caller or unknown action accepted");
        check(!authority.Handle(Child, "recover", null!).Authorized, "Child used the parent's recovery");
        // The replies are ignored here, because only the block that three wrong PINs record in the
        // store is checked next.
        for (var i = 0; i < 3; ++i) authority.Handle(Me, "unlock", "000000");
        // A new store on the same folder stands in for a service restart.
        authority = new PinAuthority(new GuardStore(folder, new SecurityIdentifier(Me)), () => time);
        // The block must end exactly one minute after the third failure, and the correct PIN must
        // be refused while it lasts.
        check(store.Read().BlockedUntil == time.AddMinutes(1) && !authority.Handle(Me, "unlock", Pin).PinAccepted,
            "Three wrong PINs did not block for one minute across a restart");
        // Boundary trace: at 59 seconds the block still holds. One more second makes time equal
        // BlockedUntil, and the PIN must then be accepted.
        time = time.AddSeconds(59);
        check(!authority.Handle(Me, "unlock", Pin).PinAccepted, "PIN accepted before the block ended");
        time = time.AddSeconds(1);
        check(authority.Handle(Me, "unlock", Pin).PinAccepted, "PIN refused when the block ended");
        var before = store.Read();
        // Moving the clock back one minute puts it below the last observed time. The authority
        // must refuse, keep LastObservedUtc where it was, and reset UnlockUntil to MinValue.
        time = time.AddMinutes(-1);
        check(!authority.Handle(Me, "unlock", Pin).PinAccepted && store.Read() is var after
            && after.LastObservedUtc == before.LastObservedUtc && after.UnlockUntil == DateTimeOffset.MinValue,
            "Clock set back was accepted, lowered the observed time or kept the unlock");
        return Task.CompletedTask;
    }

    internal static async Task PipeRules()
    {
        var (_, store) = Fixture();
        store.Write(State(DateTimeOffset.UtcNow));
        var authority = new PinAuthority(store);
        // A random suffix gives each run its own pipe name, so leftover pipes from earlier runs
        // cannot answer.
        var name = "cytalix-guard-fixture-" + Guid.NewGuid().ToString("N");
        // One 20-second budget bounds every await below, so a hung pipe ends the test instead of
        // blocking it.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Three bad lines: text that is not JSON, a recover request carrying its own Caller field,
        // and 4097 repeated characters.
        foreach (var line in new[] { "{not-json}", "{\"Action\":\"recover\",\"Pin\":null,\"Caller\":\"forged-parent\"}", new string('X', 4097) })
        {
            var before = store.Read();
            // Each line gets its own server. Awaiting ServeOne before the checks makes sure the
            // store is read only after the request was handled.
            using var pipe = GuardPipe.Create(name, before, true);
            var server = GuardPipe.ServeOne(pipe, authority, cancel.Token);
            var reply = await SendLine(name, line, cancel.Token);
            await server;
            // A reply must still come back, and it must say not authorized.
            check(reply is not null && JsonSerializer.Deserialize<GuardReply>(reply)?.Authorized == false && store.Read() == before,
                "Malformed, forged or overlong pipe request accepted: " + line[..Math.Min(24, line.Length)]);
        }
        using (var first = GuardPipe.Create(name, store.Read(), true))
        {
            var claimed = true;
            // While first holds the name, a second Create must fail with an IO or access error. If
            // it succeeds, it is disposed at once and the check fails.
            try { GuardPipe.Create(name, store.Read(), true).Dispose(); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { claimed = false; }
            check(!claimed, "A second server claimed the guard pipe");
        }
        using (var pipe = GuardPipe.Create(name, store.Read(), true))
        {
            // The connection wait starts before the client call so that the client can connect at
            // all.
            var connection = pipe.WaitForConnectionAsync(cancel.Token);
            var spoofed = await RefusedAsync<UnauthorizedAccessException>(() => GuardClient.FixtureRequest(name, "unlock", Pin, uint.MaxValue, cancel.Token));
            await connection;
            // The client must throw UnauthorizedAccessException, and the server must read zero
            // bytes, meaning the client wrote nothing before refusing.
            check(spoofed && await pipe.ReadAsync(new byte[1], cancel.Token) == 0, "Client wrote to a pipe server of another process");
        }
        using (var pipe = GuardPipe.Create(name, store.Read(), true))
        using (var stopping = new CancellationTokenSource(TimeSpan.FromMilliseconds(300)))
        {
            // The 300 ms token cancels this server while its client stays connected and silent.
            // The ServeOne task must end in cancellation rather than wait for input.
            var server = GuardPipe.ServeOne(pipe, authority, stopping.Token);
            using var idle = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
            await idle.ConnectAsync(cancel.Token);
            check(await RefusedAsync<OperationCanceledException>(() => server), "An idle client kept the service from stopping");
        }
    }

    internal static Task StoreRules()
    {
        var (folder, store) = Fixture();
        var time = DateTimeOffset.UtcNow;
        var state = State(time);
        store.Write(state);
        // Each entry breaks one write rule. Write must throw InvalidDataException, and the
        // previous state must still read back unchanged.
        foreach (var (rule, invalid) in new[] { ("child is parent", state with { ChildSid = Me }), ("malformed hash", state with { PinHash = "v1:bad:bad" }),
                     ("negative failures", state with { FailedPins = -1 }), ("unlock past five minutes", state with { UnlockUntil = time.AddMinutes(5).AddTicks(1) }) })
            check(Refused<InvalidDataException>(() => store.Write(invalid)) && store.Read() == state, "Invalid guard state written: " + rule);
        // Boundary: exactly five minutes after time is allowed, while one tick more was refused
        // above.
        store.Write(state with { UnlockUntil = time.AddMinutes(5) });
        check(store.Read().UnlockUntil == time.AddMinutes(5), "A full five-minute unlock was refused");
        // The raw bytes are kept so the next check can prove the refused second installation left
        // guard.json identical byte for byte.
        var published = File.ReadAllBytes(Path.Combine(folder.FullName, "guard.json"));
        check(Refused<IOException>(() => store.InitializeForInstallation(state)) && File.ReadAllBytes(Path.Combine(folder.FullName, "guard.json")).SequenceEqual(published),
            "A second installation replaced the guard state");
        // A name with "../" must be refused, and no file may appear in the guard folder's parent.
        check(Refused<ArgumentException>(() => store.WriteFamilyFile("../other.bin", [1], false)) && !File.Exists(Path.Combine(folder.Parent!.FullName, "other.bin")),
            "A Family file name left the guard folder");
        foreach (var point in new[] { "created", "secured", "written", "flushed", "before-publish" })
        {
            var (pointFolder, _) = Fixture();
            // The third constructor argument receives each step name. Throwing at any listed step
            // must roll back the installation and leave the new folder empty.
            var failing = new GuardStore(pointFolder, new SecurityIdentifier(Me), step => { if (step == point) throw new IOException("Injected failure at " + step); });
            check(Refused<IOException>(() => failing.InitializeForInstallation(state)) && !pointFolder.EnumerateFileSystemInfos().Any(),
                "Failed installation left a file at " + point);
        }
        // With the recorded parent changed to another SID, RemovePilotData must refuse and
        // guard.json must remain.
        store.Write(state with { ParentSid = "S-1-5-21-101-202-303-1009" });
        check(Refused<UnauthorizedAccessException>(store.RemovePilotData) && File.Exists(Path.Combine(folder.FullName, "guard.json")),
            "Another account than the recorded parent removed the pilot data");
        // After read rights on guard.json are widened, Read must refuse the file instead of
        // returning its contents.
        Widen(new FileInfo(Path.Combine(folder.FullName, "guard.json")), FileSystemRights.Read);
        check(Refused<UnauthorizedAccessException>(() => store.Read()), "A guard state that Everyone may read was accepted");
        return Task.CompletedTask;
    }

    internal static void InstallationRules()
    {
        var child = new ChildWindowsAccount("Barn", Child, true, false, false, true);
        var parent = new ChildWindowsAccount("Forælder", Me, true, true, false, true);
        var otherParent = new ChildWindowsAccount("Anden forælder", "S-1-5-21-101-202-303-1005", true, true, false, true);
        // Baseline inventory with the child, the installer as parent and one more account. Each
        // case below changes one thing from it.
        var inventory = new ChildAccountInventory([child, parent, otherParent], true, "");
        var profile = Guid.NewGuid().ToString("N");
        // Child, installer, profile id and PIN stay fixed, so only the inventory and the selected
        // parent vary between cases.
        bool refused(ChildAccountInventory accounts, string selectedParent) =>
            Refused<UnauthorizedAccessException>(() => GuardInstallation.NewState(accounts, selectedParent, Child, Me, profile, Pin, DateTimeOffset.UtcNow));
        check(refused(inventory with { Complete = false }, Me), "Incomplete account list accepted");
        // One broken rule per array: a duplicate parent; a child that is an administrator,
        // disabled or a guest; a parent that is not an administrator, is disabled or needs no
        // password; and no parent at all.
        foreach (var accounts in new ChildWindowsAccount[][] {
                     [child, parent, parent], [child with { Administrator = true }, parent], [child with { Enabled = false }, parent],
                     [child with { Guest = true }, parent], [child, parent with { Administrator = false }], [child, parent with { Enabled = false }],
                     [child, parent with { PasswordRequired = false }], [child] })
            check(refused(inventory with { Accounts = accounts }, Me), "Unsafe accounts accepted: " + string.Join(", ", accounts.Select(a => a.ToString())));
        // Only the installing account may be selected as parent, so both the child and the other
        // account are refused.
        check(refused(inventory, Child) && refused(inventory, otherParent.Sid), "A selected parent other than the installer accepted");
        check(Refused<InvalidDataException>(() => GuardInstallation.NewState(inventory, Me, Child, Me, "", Pin, DateTimeOffset.UtcNow)), "Invalid Family profile id accepted");
    }

    internal static async Task FamilyRules()
    {
        const string address = "https://family-service.example/api/";
        var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // Serializes a device session with the given endpoint, expiry and token, using web
        // defaults (camelCase names), in the form Restore reads back.
        string saved(string endpoint, DateTime expires, string token) =>
            JsonSerializer.Serialize(new FamilyDeviceSession(endpoint, new string('d', 32), new string('a', 32), token, expires), web);
        using (var device = new FamilyDeviceClient())
        {
            var key = new string('B', 64);
            check(device.Restore(saved(address, DateTime.UtcNow.AddDays(1), key)), "A valid saved Family session was dropped");
            // Each call changes one thing from the accepted session: another endpoint, an expiry
            // one minute past, or a token of 'x' characters in place of 'B'.
            check(!device.Restore(saved("https://other-family.example/api/", DateTime.UtcNow.AddDays(1), key)) && !device.Restore(saved(address, DateTime.UtcNow.AddMinutes(-1), key))
                && !device.Restore(saved(address, DateTime.UtcNow.AddDays(1), new string('x', 64))), "A foreign, expired or malformed Family session was restored");
        }
        var (_, store) = Fixture();
        var childId = Guid.NewGuid().ToString("N");
        // The state carries a known child id, so the service can be switched between a matching
        // child and a foreign one.
        store.InitializeForInstallation(State(DateTimeOffset.UtcNow, childId));
        var service = new FamilyService(Guid.NewGuid().ToString("N"));
        using var client = new FamilyDeviceClient(null, service);
        using var family = new GuardFamilyConnection(store, service);
        // service.ChildId is not yet the state's id, so saving this enrollment must fail and
        // family-device.bin must stay absent.
        await client.Enroll(new string('C', 64), "Barnets pc");
        check(Refused<InvalidDataException>(() => family.SaveEnrollment(client.Saved()!)) && store.ReadFamilyFile("family-device.bin") is null,
            "Another child's enrollment was written");
        service.ChildId = childId;
        await client.Enroll(new string('C', 64), "Barnets pc");
        family.SaveEnrollment(client.Saved()!);
        family.Restore();
        // Revision 3 is polled and cached and becomes the reference that later polls must not
        // overwrite.
        service.Revision = 3;
        var cached = await family.Poll(null);
        service.ChildId = Guid.NewGuid().ToString("N");
        check(await RefusedAsync<InvalidDataException>(() => family.Poll(cached)) && family.ReadCached() == cached, "Another child's policy replaced the cached pause");
        // After a restart the device client holds no revision, so only the cache stops a replay.
        service.ChildId = childId;
        // Revision 2 is lower than the cached 3, so a connection restored from the store must
        // refuse it.
        service.Revision = 2;
        using var restarted = new GuardFamilyConnection(store, service);
        restarted.Restore();
        check(await RefusedAsync<InvalidDataException>(() => restarted.Poll(restarted.ReadCached())) && restarted.ReadCached() == cached,
            "A lower Family revision replaced the cached pause");
    }

    internal static void SessionPauseRules()
    {
        var now = DateTimeOffset.UtcNow;
        var state = State(now);
        var unlocked = state with { UnlockUntil = now.AddMinutes(5) };
        var child = new SessionsFixture(new ChildSession(2, Child, true));
        // At the instant the unlock ends the pause applies again, so the child's session 2 must be
        // asked to disconnect.
        ChildSessionPause.Apply(unlocked, true, now.AddMinutes(5), child);
        check(child.Requested.SequenceEqual([2u]), "An unlock that had run out kept the pause lifted");
        child.Requested.Clear();
        // One minute before now is still inside the unlock window, yet the session must still be
        // disconnected.
        ChildSessionPause.Apply(unlocked, true, now.AddMinutes(-1), child);
        check(child.Requested.SequenceEqual([2u]), "A clock set back lifted the pause");
        // A session with no user SID must not be disconnected and must be reported as uncertain.
        var unknown = ChildSessionPause.Apply(state, true, now, new SessionsFixture(new ChildSession(8, null, true)));
        check(unknown is { IdentityUncertain: true, DisconnectRequests: 0 }, "A session of an unknown user was disconnected or reported certain");
        // With Accept false the disconnect is declined. The result must count the matching
        // session, record no disconnect and report uncertainty.
        var refused = ChildSessionPause.Apply(state, true, now, new SessionsFixture(new ChildSession(2, Child, true)) { Accept = false });
        check(refused is { MatchingActiveSessions: 1, DisconnectRequests: 0, IdentityUncertain: true }, "A refused disconnect was reported as done");
        check(Refused<InvalidDataException>(() => ChildSessionPause.Apply(state, true, now, new SessionsFixture(new(2, Child, true), new(2, Me, true)))),
            "Duplicate session ids were accepted");
    }

    internal static void RuntimeTrustRules()
    {
        var writer = new SecurityIdentifier(Me);
        (DirectoryInfo Root, FileInfo File, FileSystemInfo[] Chain) tree()
        {
            // Builds Application/ChildRuntime/1.0.0 under a unique temp folder. Chain lists the
            // file and then each folder up to the root, at indexes 0 to 3.
            var root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cytalix-guard-fixture-" + Guid.NewGuid().ToString("N"), "Application"));
            var version = Directory.CreateDirectory(Path.Combine(root.FullName, "ChildRuntime", "1.0.0"));
            var file = new FileInfo(Path.Combine(version.FullName, "CYTALIX.ChildGuard.dll"));
            File.WriteAllText(file.FullName, "runtime fixture, not executable");
            return (root, file, [file, version, version.Parent!, root]);
        }
        bool refused(string path, DirectoryInfo root) => Refused<UnauthorizedAccessException>(() => GuardRuntimeTrust.Validate(path, root.FullName, writer));
        var installed = tree();
        check(!refused(installed.File.FullName, installed.Root), "An installed runtime owned by its writer was refused");
        // Each chain entry is widened in its own fresh tree, so exactly one write grant is tested
        // at a time, from the file up to the root.
        for (var index = 0; index < 4; ++index)
        {
            var widened = tree();
            Widen(widened.Chain[index], FileSystemRights.Write);
            check(refused(widened.File.FullName, widened.Root), "A runtime that Everyone may write was accepted at " + widened.Chain[index].Name);
        }
        // A path inside the valid version folder must still be refused when the file does not
        // exist.
        check(refused(Path.Combine(installed.File.DirectoryName!, "missing.dll"), installed.Root), "A missing runtime file was accepted");
        // ChildRuntime-evil begins with the text ChildRuntime but is a separate folder. Validate
        // must refuse it as well.
        var sibling = Directory.CreateDirectory(Path.Combine(installed.Root.FullName, "ChildRuntime-evil"));
        File.WriteAllText(Path.Combine(sibling.FullName, "guard.dll"), "outside the runtime");
        check(refused(Path.Combine(sibling.FullName, "guard.dll"), installed.Root), "A file beside ChildRuntime was accepted");
    }

    internal static void PayloadRules()
    {
        var (folder, _) = Fixture();
        var executable = Path.Combine(folder.FullName, "CYTALIX.ChildGuard.exe");
        File.WriteAllText(executable, "payload fixture");
        var bytes = File.ReadAllBytes(executable);
        // The manifest lists the file by name, byte length and upper-case hex SHA-256 of its
        // current contents.
        var manifest = new ChildPayloadManifest("1.0.0", [new("CYTALIX.ChildGuard.exe", bytes.Length, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)))]);
        var payload = new ChildProtectedPayload(ChildPayloadKind.GuardPilot);
        check(!Refused<InvalidDataException>(() => payload.Verify(folder.FullName, manifest)), "A payload matching its manifest was refused");
        // Same length and hash under another name, so the manifest no longer lists the guard
        // executable.
        check(Refused<InvalidDataException>(() => payload.Verify(folder.FullName, manifest with { Files = [new("other.dll", bytes.Length, manifest.Files[0].Sha256)] })),
            "A manifest without the guard executable was accepted");
        // Changing only the last character keeps the length equal, so only the hash comparison can
        // reject it.
        File.WriteAllText(executable, "payload fixturE");
        check(Refused<InvalidDataException>(() => payload.Verify(folder.FullName, manifest)), "A changed payload file was accepted");
    }
}
