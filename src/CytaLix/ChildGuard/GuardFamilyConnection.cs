/*
 * Keeps the Family device enrollment and the last polled pause state as machine-protected files in
 * the guard store, each bound to the store's child profile. SaveEnrollment writes the enrollment
 * once, for the store's parent, and Restore loads it into the FamilyDeviceClient. Only after
 * Restore can ReadCached and Poll match the cached device ID against the restored session. Poll
 * refuses revisions lower than the caller's previous one and replaces the cache on success.
 * GuardFamilyConnectionChecks runs this path against a temporary store and a fake HTTP handler,
 * covering refusals, rollback, cancellation, file permissions and removal.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using JALRETOR;

namespace CytaLix.ChildGuard;

// The complete Windows-service pilot boundary for pause polling. It persists only a public
// cache, never the account bearer, and the scoped device key is DPAPI machine protected.
internal sealed record CachedFamilyPause(string ChildId, string DeviceId, int Revision, bool Paused);

internal sealed class GuardFamilyConnection : IDisposable
{
    readonly GuardStore store;
    readonly FamilyDeviceClient client;

    /// <summary>
    /// The checks pass a fake handler as fixtureTransport; the worker passes none.
    /// </summary>
    internal GuardFamilyConnection(GuardStore store, HttpMessageHandler? fixtureTransport = null)
    {
        this.store = store;
        client = new(null, fixtureTransport);
    }

    /// <summary>
    /// Returns false only when no enrollment file exists; a file that fails to restore or names
    /// another child throws instead, so a mismatched installation is never reported as merely
    /// unconfigured.
    /// </summary>
    internal bool Restore()
    {
        var protectedBytes = store.ReadFamilyFile("family-device.bin");
        if (protectedBytes is null) return false;
        // The decrypted bytes are wiped in finally, whether the restore succeeds or throws.
        var plain = MachineSecret.Unprotect(protectedBytes);
        try { if (!client.Restore(Encoding.UTF8.GetString(plain)) ||
                client.Session?.ChildId != store.Read().ChildProfileId)
            throw new InvalidDataException("Protected Family identity mismatch"); return true; }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Only the Windows user whose SID equals the stored ParentSid may enroll, and the saved text
    /// is first restored in a separate probe client, so a rejected enrollment never reaches this
    /// connection's client or the disk.
    /// </summary>
    internal void SaveEnrollment(string saved)
    {
        var state = store.Read();
        using (var identity = WindowsIdentity.GetCurrent())
        if (identity.User?.Value != state.ParentSid)
            throw new UnauthorizedAccessException("Selected Windows parent required for Family enrollment");
        using var probe = new FamilyDeviceClient();
        // The checks expect this probe to refuse an enrollment with a different endpoint as well
        // as one with a different child.
        if (!probe.Restore(saved) || probe.Session!.ChildId != state.ChildProfileId)
            throw new InvalidDataException("Family enrollment does not match selected child");
        var plain = Encoding.UTF8.GetBytes(saved);
        // The false flag, unlike the true passed by Poll, matches the checks' expectation that a
        // second enrollment is refused and leaves the stored bytes unchanged.
        try { store.WriteFamilyFile("family-device.bin", MachineSecret.Protect(plain), false); }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// Shared by cache reads and writes: unknown members are refused and depth is capped at 4.
    /// </summary>
    static readonly JsonSerializerOptions Strict = new()
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 4 };

    /// <summary>
    /// Returns null when nothing has been cached yet; otherwise the cache must name the store's
    /// child, the restored session's device and a revision of at least 1, so Restore has to succeed
    /// first or the device check fails.
    /// </summary>
    internal CachedFamilyPause? ReadCached()
    {
        var raw = store.ReadFamilyFile("family-policy.bin"); if (raw is null) return null;
        var plain = MachineSecret.Unprotect(raw);
        try { var cached = JsonSerializer.Deserialize<CachedFamilyPause>(plain, Strict)
            ?? throw new InvalidDataException();
            if (cached.ChildId != store.Read().ChildProfileId || cached.DeviceId != client.Session?.Id ||
                cached.Revision < 1) throw new InvalidDataException("Cached Family pause identity mismatch");
            return cached;
        }
        finally { CryptographicOperations.ZeroMemory(plain); }
    }

    /// <summary>
    /// previous is the caller's last accepted cache; an equal revision is accepted and a lower one
    /// throws before anything is written, e.g. previous 4 and server 2 throws and leaves the stored
    /// cache at 4.
    /// </summary>
    internal async Task<CachedFamilyPause> Poll(CachedFamilyPause? previous, CancellationToken cancellation = default)
    {
        FamilyDevicePolicy current = await client.Poll(cancellation);
        if (previous is not null && current.Revision < previous.Revision)
            throw new InvalidDataException("Family revision rollback");
        // ChildId is not compared in this method; the checks expect client.Poll to refuse another
        // child's policy before this point.
        var cached = new CachedFamilyPause(current.ChildId, current.Id, current.Revision, current.Paused);
        var publicBytes = JsonSerializer.SerializeToUtf8Bytes(cached, Strict);
        // Written with overwrite allowed, so each successful poll replaces the previous cache.
        try { store.WriteFamilyFile("family-policy.bin", MachineSecret.Protect(publicBytes), true); }
        finally { CryptographicOperations.ZeroMemory(publicBytes); }
        return cached;
    }

    public void Dispose() => client.Dispose();
}

/// <summary>
/// Reports every expectation through check(passed, label), running against a new store in a
/// randomly named temp directory.
/// </summary>
internal static class GuardFamilyConnectionChecks
{
    internal static async Task Run(Action<bool, string> check)
    {
        using var current = WindowsIdentity.GetCurrent();
        var sid = current.User!; // trusted local SID only in synthetic store
        var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cytalix-guard-fixture-" + Guid.NewGuid().ToString("N")));
        var store = new GuardStore(directory, sid);
        store.PrepareFixture();
        var childId = Guid.NewGuid().ToString("N");
        var deviceId = Guid.NewGuid().ToString("N");
        // The current user's SID is placed where SaveEnrollment later compares it with the
        // identity running the checks, so enrollment is allowed; the PIN hash only completes the
        // state.
        var state = new GuardState(1, "S-1-5-21-101-202-303-1001",
            sid.Value, childId, CytaLix.ChildGuard.PinAuthority.Hash("739162"), 0,
            DateTimeOffset.MinValue, DateTimeOffset.MinValue, DateTimeOffset.UtcNow);
        store.InitializeForInstallation(state);
        var handler = new Transport(childId, deviceId);
        using var connection = new GuardFamilyConnection(store, handler);
        check(!connection.Restore(), "Absent protected enrollment reported configured");
        // Builds an enrollment carrying a 64-character token, which later checks search for in the
        // stored file and in the request header.
        static string enrollment(string id, string deviceId, string endpoint = "https://family-service.example/api/")
            => JsonSerializer.Serialize(new
            { Endpoint = endpoint, Id = deviceId, ChildId = id,
                Token = new string('C', 64), ExpiresUtc = DateTime.UtcNow.AddDays(1) });
        // Refused mismatch/substitution branches must not create the first protected key.
        void refusal(Action action, string label)
        {
            bool refused = false;
            try { action(); }
            catch (Exception exception) when (exception is InvalidDataException or
                UnauthorizedAccessException or IOException or ArgumentException) { refused = true; }
            check(refused, label);
        }
        // Both refusals must throw before writing, which the check after them confirms by finding
        // no device file.
        refusal(() => connection.SaveEnrollment(enrollment(Guid.NewGuid().ToString("N"), deviceId)), "Wrong child enrolled in guard");
        refusal(() => connection.SaveEnrollment(enrollment(childId, deviceId, "https://attacker.invalid/api/")), "Wrong endpoint enrolled in guard");
        check(store.ReadFamilyFile("family-device.bin") is null, "Refused enrollment wrote key");
        // The valid save must now succeed and create the device file, and that file must not
        // contain the token as plain text.
        connection.SaveEnrollment(enrollment(childId, deviceId));
        var wrapped = store.ReadFamilyFile("family-device.bin")!;
        check(!Encoding.UTF8.GetString(wrapped).Contains(new string('C', 64)), "Private device key persisted unencrypted");
        // A fresh enrollment must restore and must have no cached pause yet.
        check(connection.Restore() && connection.ReadCached() is null, "Protected enrollment did not restore");
        // A second save of the same enrollment must be refused and must leave the stored bytes
        // identical.
        refusal(() => connection.SaveEnrollment(enrollment(childId, deviceId)), "Existing enrollment silently overwritten");
        check(wrapped.SequenceEqual(store.ReadFamilyFile("family-device.bin")!), "Refused enrollment changed stored device key");
        // The fake server starts at revision 3 and paused, so the first poll must return exactly
        // that, bound to the enrolled child and device.
        CachedFamilyPause? cache = await connection.Poll(null);
        check(cache!.Paused && cache.Revision == 3 && cache.ChildId == childId && cache.DeviceId == deviceId,
            "Server pause not scoped to bound child/device");
        // Record equality compares the reread cache field by field; the handler must have seen the
        // device key header and never an Authorization header.
        check(connection.ReadCached() == cache && handler.ScopedKey && !handler.AccountBearer, "Cached pause or scoped authentication invalid");
        handler.Paused = false; handler.Revision = 4;
        var resumed = await connection.Poll(cache);
        check(!resumed.Paused && connection.ReadCached() == resumed, "Parent resume did not replace cached pause");
        // A new connection on the same store must restore the enrollment; the server then dropping
        // from revision 4 to 2 must throw and keep the revision 4 cache.
        handler.Revision = 2;
        using (var restarted = new GuardFamilyConnection(store, handler))
        {
            check(restarted.Restore(), "Restart lost protected enrollment");
            bool rollback = false;
            try { await restarted.Poll(resumed); } catch (InvalidDataException) { rollback = true; }
            check(rollback && restarted.ReadCached() == resumed, "Revision rollback replaced last-known pause");
        }
        // Revision 5 from a different child must still be refused, which shows that the child
        // binding is enforced on top of the revision rule.
        handler.ChildId = Guid.NewGuid().ToString("N"); handler.Revision = 5;
        bool mismatch = false;
        try { await connection.Poll(resumed); } catch (InvalidDataException) { mismatch = true; }
        check(mismatch && connection.ReadCached() == resumed, "Another child's policy replaced cache");
        // Block makes the handler wait until the request is cancelled, so the 60 ms token must end
        // the poll with OperationCanceledException and no cache write.
        handler.ChildId = childId; handler.Block = true;
        using (var stopping = new CancellationTokenSource(TimeSpan.FromMilliseconds(60)))
        {
            bool cancelled = false;
            try { await connection.Poll(resumed, stopping.Token); } catch (OperationCanceledException) { cancelled = true; }
            check(cancelled && connection.ReadCached() == resumed, "Cancelled HTTP request changed cache or did not stop");
        }
        handler.Block = false;
        // A relative path that leaves the store directory must be refused.
        refusal(() => store.WriteFamilyFile("../other.bin", new byte[] { 1 }, false), "Private Family path escaped");
        // Stolen/corrupt file branch under a deliberately readable fixture ACL.
        var secretPath = new FileInfo(Path.Combine(directory.FullName, "family-device.bin"));
        // Grants the Users group read access to the device file and expects Restore to refuse it,
        // then restores the saved access rules in finally so the next Restore succeeds.
        var originalAcl = secretPath.GetAccessControl().GetSecurityDescriptorSddlForm(
            System.Security.AccessControl.AccessControlSections.Access);
        var exposed = secretPath.GetAccessControl();
        exposed.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            System.Security.AccessControl.FileSystemRights.Read,
            System.Security.AccessControl.AccessControlType.Allow));
        secretPath.SetAccessControl(exposed);
        try { refusal(() => connection.Restore(), "Readable Family device key accepted"); }
        finally { var restored = secretPath.GetAccessControl(); restored.SetSecurityDescriptorSddlForm(
            originalAcl, System.Security.AccessControl.AccessControlSections.Access); secretPath.SetAccessControl(restored); }
        check(connection.Restore(), "Restored secret ACL did not recover");
        // Actual local-machine DPAPI primitive is exercised independent of the PIN key.
        var machinePayload = MachineSecret.Protect(Encoding.UTF8.GetBytes("isolated machine DPAPI test"));
        check(Encoding.UTF8.GetString(MachineSecret.Unprotect(machinePayload)) == "isolated machine DPAPI test",
            "Actual Windows machine DPAPI roundtrip failed");

        // Uninstall cleanup is bound to the enrolled parent and does not touch unknown files
        // in a shared data directory.
        store.Write(state with { ParentSid = "S-1-5-21-101-202-303-1009" });
        refusal(() => store.RemovePilotData(), "Wrong Windows identity removed private pilot state");
        check(File.Exists(Path.Combine(directory.FullName, "guard.json")), "Refused removal deleted state");
        store.Write(state);
        var unknown = Path.Combine(directory.FullName, "unknown-parent-note.txt");
        File.WriteAllText(unknown, "retain unrelated parent note");
        store.RemovePilotData();
        check(File.ReadAllText(unknown) == "retain unrelated parent note" &&
            !File.Exists(Path.Combine(directory.FullName, "guard.json")) &&
            !File.Exists(Path.Combine(directory.FullName, "family-device.bin")) &&
            !File.Exists(Path.Combine(directory.FullName, "family-policy.bin")),
            "Pilot removal lost unknown files or retained owned secret/state");
    }

    /// <summary>
    /// Fake Family server that returns a device policy built from its mutable fields and records
    /// which authentication headers arrived.
    /// </summary>
    sealed class Transport : HttpMessageHandler
    {
        string deviceId;
        internal string ChildId;
        internal int Revision = 3;
        internal bool Paused = true;
        internal bool ScopedKey, AccountBearer, Block;

        public Transport(string child, string device)
        {
            deviceId = device;
            ChildId = child;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            // Waits until the request's token is cancelled, which is how the checks simulate a
            // hanging server.
            if (Block) await Task.Delay(System.Threading.Timeout.InfiniteTimeSpan, cancellation);
            // ScopedKey reflects only the latest request, while AccountBearer stays true once any
            // request has carried an Authorization header.
            ScopedKey = request.Headers.TryGetValues("X-Storm-Device-Key",
                out var values) && values.Single() == new string('C', 64);
            AccountBearer |= request.Headers.Authorization is not null;
            return new(System.Net.HttpStatusCode.OK)
            { Content = new StringContent(JsonSerializer.Serialize(new
            { Id = deviceId, ChildId = this.ChildId, Name = "Synthetic child", DailyMinutes = 60,
                Paused, ApprovedApps = Array.Empty<string>(), Revision, EnforcementStatus = "not-applied" }),
                Encoding.UTF8, "application/json") };
        }
    }
}
