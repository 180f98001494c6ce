using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using JALRETOR;

namespace CytaLix.ChildGuard.Tests;

/// <summary>
/// Runs every group in the check(bool, label) style, prints each failed label and closes with
/// "N passed, M failed"; the exit code is 1 when anything failed or threw.
/// </summary>
internal static class Program
{
    internal const string Child = "S-1-5-21-101-202-303-1001", Pin = "739162";
    internal static readonly string Me = WindowsIdentity.GetCurrent().User!.Value;
    /// <summary>
    /// Hashing takes 210,000 PBKDF2 rounds, so the fixtures share one hash of Pin.
    /// </summary>
    internal static readonly string PinHash = PinAuthority.Hash(Pin);
    private static int passed, failed;

    internal static void check(bool value, string label)
    {
        if (value) ++passed;
        else { ++failed; Console.WriteLine("FAIL " + label); }
    }

    private static async Task<int> Main()
    {
        var groups = new (string Name, Func<Task> Run)[]
        {
            ("parent panel and service unlock", JobTests.ParentUnlock),
            ("setup Family link and service pause", JobTests.FamilyLinkAndPause),
            ("removal", JobTests.Removal),
            ("PIN authority", RuleTests.PinAuthorityRules),
            ("guard pipe and client", RuleTests.PipeRules),
            ("guard store", RuleTests.StoreRules),
            ("installation state", () => { RuleTests.InstallationRules(); return Task.CompletedTask; }),
            ("Family connection", RuleTests.FamilyRules),
            ("session pause", () => { RuleTests.SessionPauseRules(); return Task.CompletedTask; }),
            ("runtime trust", () => { RuleTests.RuntimeTrustRules(); return Task.CompletedTask; }),
            ("payload", () => { RuleTests.PayloadRules(); return Task.CompletedTask; }),
            ("service installation checks", () => GuardServiceInstallationChecks.Run(check)),
            ("Family wire checks", () => FamilyWireChecks.Run(check)),
            ("runtime bundle checks", () => { GuardRuntimeBundleChecks.Run(check); return Task.CompletedTask; }),
        };
        foreach (var (name, run) in groups)
        {
            try { await run(); }
            catch (Exception exception) { check(false, $"{name} threw {exception.GetType().Name}: {exception.Message}"); }
        }
        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// A protected store in a temp folder of its own, with the current user as its writer.
    /// </summary>
    internal static (DirectoryInfo Folder, GuardStore Store) Fixture()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cytalix-guard-fixture-" + Guid.NewGuid().ToString("N")));
        var store = new GuardStore(folder, new SecurityIdentifier(Me));
        store.PrepareFixture();
        return (folder, store);
    }

    internal static GuardState State(DateTimeOffset observed, string? profile = null) =>
        new(1, Child, Me, profile ?? Guid.NewGuid().ToString("N"), PinHash, 0, DateTimeOffset.MinValue, DateTimeOffset.MinValue, observed);

    internal static bool Refused<T>(Action action) where T : Exception
    {
        try { action(); return false; }
        catch (T) { return true; }
    }

    internal static async Task<bool> RefusedAsync<T>(Func<Task> action) where T : Exception
    {
        try { await action(); return false; }
        catch (T) { return true; }
    }

    /// <summary>
    /// Grants Everyone the given rights, the one widening that Wine keeps.
    /// </summary>
    internal static void Widen(FileSystemInfo item, FileSystemRights rights)
    {
        var everyone = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), rights, AccessControlType.Allow);
        if (item is DirectoryInfo directory) { var security = directory.GetAccessControl(); security.AddAccessRule(everyone); directory.SetAccessControl(security); }
        else { var security = ((FileInfo)item).GetAccessControl(); security.AddAccessRule(everyone); ((FileInfo)item).SetAccessControl(security); }
    }

    /// <summary>
    /// Sends one raw line as a pipe client of the current user and returns the reply line.
    /// </summary>
    internal static async Task<string?> SendLine(string name, string line, CancellationToken cancellation)
    {
        using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
        await client.ConnectAsync(cancellation);
        await client.WriteAsync(System.Text.Encoding.UTF8.GetBytes(line + "\n"), cancellation);
        using var reader = new StreamReader(client);
        return await reader.ReadLineAsync(cancellation);
    }
}

/// <summary>
/// The sessions a pause sees, with the disconnects it asked for.
/// </summary>
internal sealed class SessionsFixture(params ChildSession[] sessions) : IChildSessionAccess
{
    internal readonly List<uint> Requested = [];
    internal bool Accept = true;
    public IReadOnlyList<ChildSession> Read() => sessions;
    public bool RequestDisconnect(uint session, string expectedChildSid) { Requested.Add(session); return Accept; }
}

/// <summary>
/// Answers FamilyDeviceClient in place of the Family web service, so nothing leaves this machine.
/// </summary>
internal sealed class FamilyService(string childId) : HttpMessageHandler
{
    internal readonly string DeviceId = Guid.NewGuid().ToString("N"), Token = Convert.ToHexString(Guid.NewGuid().ToByteArray()) + Convert.ToHexString(Guid.NewGuid().ToByteArray());
    internal string ChildId = childId;
    internal int Revision = 1;
    internal bool Paused = true;

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
    {
        object body = request.RequestUri!.AbsolutePath.EndsWith("/enroll")
            ? new FamilyDeviceClient.Enrollment(DeviceId, ChildId, Token, DateTime.UtcNow.AddDays(1))
            : new FamilyDevicePolicy(DeviceId, ChildId, "Barn", 60, Paused, [], Revision, "not-applied");
        return Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.OK) { Content = System.Net.Http.Json.JsonContent.Create(body, body.GetType()) });
    }
}
