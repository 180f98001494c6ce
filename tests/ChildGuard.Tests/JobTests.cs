/*
 * Runs three end-to-end tests, each on a fresh temp-folder store from Fixture, and reports through
 * Program.check. ParentUnlock serves the fixture pipe one request at a time, with a PinAuthority
 * whose clock the test moves. FamilyLinkAndPause enrolls against the in-process FamilyService,
 * caches its pause, and applies that pause to a SessionsFixture before and after a parent unlock.
 * Removal checks that RemovePilotData deletes the three pilot files and leaves a foreign file in
 * place.
 */
using JALRETOR;
using static CytaLix.ChildGuard.Tests.Program;

namespace CytaLix.ChildGuard.Tests;

/// <summary>
/// One test a job, through the program's own classes as it joins them.
/// </summary>
internal static class JobTests
{
    /// <summary>
    /// Parent panel and service: the installer's first state, the service pipe with its
    /// session-pause status, and the parent panel's client.
    /// </summary>
    internal static async Task ParentUnlock()
    {
        var (_, store) = Fixture();
        // Me is both the selected parent and the installer SID passed to NewState, which NewState
        // requires.
        var inventory = new ChildAccountInventory([new("Barn", Child, true, false, false, true), new("Forælder", Me, true, true, false, true)], true, "");
        var now = DateTimeOffset.UtcNow;
        store.InitializeForInstallation(GuardInstallation.NewState(inventory, Me, Child, Me, Guid.NewGuid().ToString("N"), Pin, now));
        var time = now.AddSeconds(1);
        // The lambda captures the local time, so each later assignment to time also moves the
        // authority's clock.
        var authority = new PinAuthority(store, () => time);
        var name = "cytalix-guard-fixture-" + Guid.NewGuid().ToString("N");
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // ServeOne serves exactly one client, so each request builds its own first-instance pipe.
        // It starts the server task before the client connects and awaits it only after the reply.
        async Task<GuardReply> request(string action, string? pin)
        {
            using var pipe = GuardPipe.Create(name, store.Read(), true);
            var server = GuardPipe.ServeOne(pipe, authority, cancel.Token, () => "connected");
            var reply = await GuardClient.FixtureRequest(name, action, pin, (uint)Environment.ProcessId, cancel.Token);
            await server;
            return reply;
        }
        var unlocked = await request("unlock", Pin);
        // The unlock is made at now+1s, so Until must be exactly that time plus five minutes, the
        // unlock length GuardStore.Validate allows.
        check(unlocked.Authorized && unlocked.PinAccepted && unlocked.TemporarilyUnlocked && unlocked.Until == time.AddMinutes(5)
            && unlocked.SessionPauseStatus == "connected", "Parent PIN did not unlock through the service pipe");
        // Six minutes on, the earlier unlock has expired, so TemporarilyUnlocked on the recover
        // reply cannot come from it.
        time = time.AddMinutes(6);
        var recovered = await request("recover", null);
        check(recovered.Authorized && recovered.TemporarilyUnlocked && !recovered.PinAccepted, "Parent account could not recover without a PIN");
    }

    /// <summary>
    /// Setup links the enrolled device to the guard and polls once; the service, restarted, pauses
    /// the child's session from the cached pause until the parent unlocks.
    /// </summary>
    internal static async Task FamilyLinkAndPause()
    {
        var (_, store) = Fixture();
        var childId = Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.UtcNow;
        store.InitializeForInstallation(State(now, childId));
        var service = new FamilyService(childId);
        using (var client = new FamilyDeviceClient(null, service))
        using (var family = new GuardFamilyConnection(store, service))
        {
            await client.Enroll(new string('C', 64), "Barnets pc");
            // Saving and restoring the enrollment before Poll makes Poll cache the policy, which
            // has Paused true.
            family.SaveEnrollment(client.Saved()!);
            check(family.Restore(), "Saved Family enrollment did not restore");
            await family.Poll(null);
        }
        // A second connection on the same store reads back only what the first one saved, as a
        // restarted service would.
        using var restarted = new GuardFamilyConnection(store, service);
        var cached = restarted.Restore() ? restarted.ReadCached() : null;
        check(cached is { Paused: true } && cached.ChildId == childId && cached.DeviceId == service.DeviceId, "Family pause not cached for the bound child and device");

        // Session 1 belongs to the parent, 2 and 3 to the child (2 active, 3 not), and 4 to
        // another SID, so only 2 qualifies.
        var sessions = new SessionsFixture(new(1, Me, true), new(2, Child, true), new(3, Child, false), new(4, "S-1-5-21-101-202-303-1003", true));
        ChildSessionPause.Apply(store.Read(), cached!.Paused, now, sessions);
        check(sessions.Requested.SequenceEqual([2u]), "Pause did not disconnect exactly the child's active session");
        sessions.Requested.Clear();
        var time = now.AddSeconds(1);
        new PinAuthority(store, () => time).Handle(Me, "unlock", Pin);
        // The unlock made at now+1s runs to now+5m1s, and now+1m1s falls inside it, so no
        // disconnect is requested.
        ChildSessionPause.Apply(store.Read(), cached.Paused, time.AddMinutes(1), sessions);
        check(sessions.Requested.Count == 0, "Parent unlock did not lift the pause");
    }

    /// <summary>
    /// Removal by the recorded parent deletes the pilot's own files and nothing else.
    /// </summary>
    internal static Task Removal()
    {
        var (folder, store) = Fixture();
        store.InitializeForInstallation(State(DateTimeOffset.UtcNow));
        store.WriteFamilyFile("family-device.bin", [1], false);
        store.WriteFamilyFile("family-policy.bin", [2], false);
        var note = Path.Combine(folder.FullName, "parent-note.txt");
        // This file is written straight to the folder and is not one of the pilot files, so
        // removal must keep it.
        File.WriteAllText(note, "keep");
        store.RemovePilotData();
        check(File.Exists(note) && !new[] { "guard.json", "family-device.bin", "family-policy.bin" }.Any(name => File.Exists(Path.Combine(folder.FullName, name))),
            "Removal kept pilot data or deleted an unknown file");
        return Task.CompletedTask;
    }
}
