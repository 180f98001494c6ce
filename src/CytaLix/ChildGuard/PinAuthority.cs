/*
 * PinAuthority decides requests from the stored child or parent account against persisted
 * GuardStore state under one lock. It uses PBKDF2 PIN hashes, escalating lockouts and five-minute
 * unlock windows. GuardService runs as SYSTEM, validates its runtime and the stored accounts, and
 * may start the family pause worker. It then creates one pipe at a time and hands each to
 * GuardPipe.ServeOne with the PinAuthority and a pause-status callback.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.ServiceProcess;
using JALRETOR;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
namespace CytaLix.ChildGuard;
/// <summary>
/// Authorized is false only for an unknown caller, an unknown action, or recover from the child.
/// TemporarilyUnlocked and Until report whether UnlockUntil is still in the future.
/// </summary>
internal sealed record GuardReply(bool Authorized, bool PinAccepted, bool TemporarilyUnlocked, DateTimeOffset? Until, string Stage = "Diagnostic", bool WindowsEnforced = false, string? SessionPauseStatus = null);
internal sealed class PinAuthority
{
    private readonly GuardStore store;
    private readonly object gate = new();
    /// <summary>
    /// Injectable clock; defaults to UTC now.
    /// </summary>
    private readonly Func<DateTimeOffset> now;
    public PinAuthority(GuardStore store, Func<DateTimeOffset>? clock = null)
    {
        this.store = store;
        now = clock ?? (() => DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Format is "v1:" + base64 16-byte salt + ":" + base64 32-byte PBKDF2-SHA256 digest at 210,000
    /// iterations. The random salt makes equal PINs hash differently.
    /// </summary>
    internal static string Hash(string pin)
    {
        if (!ValidPin(pin)) throw new ArgumentException("PIN must contain 6–12 digits");
        var salt = RandomNumberGenerator.GetBytes(16);
        var digest = Rfc2898DeriveBytes.Pbkdf2(pin, salt, 210_000, HashAlgorithmName.SHA256, 32);
        return "v1:" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(digest);
    }
    /// <summary>
    /// Only ASCII digits count: "12345" fails, "123456" passes, and null fails.
    /// </summary>
    internal static bool ValidPin(string? pin) => pin?.Length is >= 6 and <= 12 && pin.All(c => c is >= '0' and <= '9');
    internal static bool ValidHash(string? hash)
    {
        try
        {
            // Null input, a wrong part count, bad base64 or wrong decoded lengths all yield false.
            var parts = hash?.Split(':'); return parts is { Length: 3 } && parts[0] == "v1" &&
                Convert.FromBase64String(parts[1]).Length == 16 && Convert.FromBase64String(parts[2]).Length == 32;
        }
        catch (FormatException) { return false; }
    }
    /// <summary>
    /// A malformed PIN or hash returns false without deriving. Otherwise the digest is recomputed
    /// with the stored salt and compared in fixed time.
    /// </summary>
    private static bool Verify(string? hash, string pin)
    {
        if (!ValidPin(pin) || !ValidHash(hash)) return false;
        var parts = hash!.Split(':');
        return CryptographicOperations.FixedTimeEquals(
            Rfc2898DeriveBytes.Pbkdf2(pin, Convert.FromBase64String(parts[1]), 210_000, HashAlgorithmName.SHA256, 32),
            Convert.FromBase64String(parts[2]));
    }
    internal GuardReply Handle(string caller, string action, string pin)
    {
        lock (gate)
        {
            var state = store.Read();
            if (caller != state.ChildSid && caller != state.ParentSid) return new GuardReply(false, false, false, null);
            var time = now().ToUniversalTime();
            // If the clock falls behind the last observed time, any unlock is cancelled and
            // LastObservedUtc is not advanced. Every request is then refused until the clock
            // passes it again.
            if (time < state.LastObservedUtc) { state = state with { UnlockUntil = DateTimeOffset.MinValue }; store.Write(state); return new GuardReply(true, false, false, null); }
            state = state with { LastObservedUtc = time };
            if (action == "recover")
            {
                if (caller != state.ParentSid) return new GuardReply(false, false, false, null);
                // Only the parent may recover, which clears failures and any block and opens a
                // five-minute window without a PIN.
                state = state with { FailedPins = 0, BlockedUntil = DateTimeOffset.MinValue, UnlockUntil = time.AddMinutes(5) };
                store.Write(state);
                return Reply(state, time, false);
            }
            if (action == "status")
            {
                // Written even though nothing else changed, so the advanced LastObservedUtc is
                // persisted.
                store.Write(state);
                return Reply(state, time, false);
            }
            if (action == "relock")
            {
                state = state with { UnlockUntil = DateTimeOffset.MinValue };
                store.Write(state);
                return Reply(state, time, false);
            }
            if (action != "unlock") return new GuardReply(false, false, false, null);
            // While blocked, the PIN is not checked, so attempts made during a block add no
            // failures.
            if (state.BlockedUntil > time) { store.Write(state); return new GuardReply(true, false, false, null); }
            if (!Verify(state.PinHash, pin))
            {
                var failures = Math.Min(30, state.FailedPins + 1);
                // Failures 1–2 give no block. Failure 3 blocks for 1 minute, 4 for 2, 5 for 4 and
                // 6 for 8. From failure 7 the exponent stays at 4, giving 16 minutes, which is
                // capped at 15. The counter itself stops at 30.
                var blocked = failures >= 3 ? time.AddMinutes(Math.Min(15, Math.Pow(2, Math.Min(4, failures - 3)))) : DateTimeOffset.MinValue;
                state = state with { FailedPins = failures, BlockedUntil = blocked, UnlockUntil = DateTimeOffset.MinValue };
                store.Write(state);
                return new GuardReply(true, false, false, null);
            }
            state = state with { FailedPins = 0, BlockedUntil = DateTimeOffset.MinValue, UnlockUntil = time.AddMinutes(5) };
            store.Write(state);
            return Reply(state, time, true);
        }
    }
    private static GuardReply Reply(GuardState s, DateTimeOffset time, bool accepted) =>
        new(true, accepted, s.UnlockUntil > time, s.UnlockUntil > time ? s.UnlockUntil : null);
}
internal sealed class GuardService : ServiceBase
{
    private Task? worker, familyWorker;
    private GuardFamilyPauseWorker? familyMonitor;
    private readonly CancellationTokenSource stop = new();
    internal GuardService()
    {
        ServiceName = "CYTALIXChildGuard";
        CanStop = true;
        CanPauseAndContinue = false;
        AutoLog = false;
    }
    protected override void OnStart(string[] args)
    {
        // Starting under any account other than LocalSystem throws, so the service does not start.
        if (!WindowsIdentity.GetCurrent().User!.IsWellKnown(WellKnownSidType.LocalSystemSid))
            throw new UnauthorizedAccessException("SYSTEM service identity required");
        ValidateRuntime();
        var store = new GuardStore();
        var state = store.Read();
        GuardInstallation.ValidateAccounts(JALRETOR.ChildWindowsAccounts.Read(), state.ChildSid, state.ParentSid);
        // The family worker starts only when Restore succeeds. Startup fails if an active
        // non-console session has no resolvable SID.
        using (var family = new GuardFamilyConnection(store))
            if (family.Restore())
            {
                family.ReadCached();
                var windows = new WindowsChildSessions(state);
                if (windows.Read().Any(s => s.Active && s.Id != 0 && s.Sid is null))
                    throw new UnauthorizedAccessException("Windows session identity unavailable");
                familyMonitor = new GuardFamilyPauseWorker(store, windows);
                familyWorker = Task.Run(() => familyMonitor.Run(stop.Token), stop.Token);
            }
        var authority = new PinAuthority(store);
        // Each loop creates a fresh pipe for one client. Errors other than cancellation during
        // stop wait 500 ms and retry.
        worker = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    await using var pipe = GuardPipe.Create("CYTALIX.ChildGuard.v1", state, false);
                    await GuardPipe.ServeOne(pipe, authority, stop.Token,
                        () => familyWorker?.IsFaulted == true ? "faulted" :
                            familyMonitor?.LastPauseResult?.IdentityUncertain == true ? "session-unverified" :
                            familyMonitor?.ConnectionState ?? "not-configured");
                }
                catch (OperationCanceledException) when (stop.IsCancellationRequested) { break; }
                catch { await Task.Delay(500, stop.Token); }
            }
        }, stop.Token);
    }
    protected override void OnStop()
    {
        stop.Cancel();
        // Waits at most six seconds; task exceptions are absorbed so stopping does not fail.
        try { Task.WhenAll(new[] { worker, familyWorker }.OfType<Task>()).Wait(TimeSpan.FromSeconds(6)); }
        catch (AggregateException) { }
    }
    private static void ValidateRuntime()
    {
        var programFiles = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CYTALIX");
        GuardRuntimeTrust.Validate(typeof(GuardService).Assembly.Location, programFiles, new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
    }
}
