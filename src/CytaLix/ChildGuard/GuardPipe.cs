using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CytaLix.ChildGuard;

/// <summary>
/// One request line on the guard pipe. The caller is never part of it: the service takes the
/// caller's SID from the pipe client's own token.
/// </summary>
internal sealed record GuardRequest(string Action, string? Pin);

/// <summary>
/// The service's named pipe. Fixture pipes carry the same name prefix that GuardClient.FixtureRequest
/// requires; the service's own pipe is CYTALIX.ChildGuard.v1.
/// </summary>
internal static class GuardPipe
{
    private static readonly JsonSerializerOptions Strict = new()
    { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 3 };

    /// <summary>
    /// A single-instance pipe that must be the first instance of its name: a second server cannot
    /// claim the name, and a server that came first makes Create fail rather than share it.
    /// </summary>
    internal static NamedPipeServerStream Create(string name, GuardState state, bool fixture)
    {
        if (fixture ? !name.StartsWith("cytalix-guard-fixture-", StringComparison.Ordinal) : name != "CYTALIX.ChildGuard.v1")
            throw new ArgumentException("Invalid guard pipe name");
        return NamedPipeServerStreamAcl.Create(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 4096, 4096, Security(state));
    }

    /// <summary>
    /// Only the bound child, its parent and SYSTEM may connect; remote callers, who carry the
    /// Network SID, are denied.
    /// </summary>
    internal static PipeSecurity Security(GuardState state)
    {
        var security = new PipeSecurity();
        security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Deny));
        foreach (var sid in new[] { state.ChildSid, state.ParentSid })
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
        security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Serves one client: one request line of at most 4096 bytes, one reply line. Bad JSON, unknown
    /// members and overlong lines get an unauthorized reply and reach no authority. An authorized
    /// reply carries the session-pause status when one is given.
    /// </summary>
    internal static async Task ServeOne(NamedPipeServerStream pipe, PinAuthority authority, CancellationToken cancellation, Func<string>? sessionPauseStatus = null)
    {
        await pipe.WaitForConnectionAsync(cancellation);
        var line = new List<byte>();
        var one = new byte[1];
        var complete = false;
        // Reads one byte at a time, so nothing past the newline is consumed and one byte over the
        // limit ends the read.
        while (line.Count <= 4096)
        {
            if (await pipe.ReadAsync(one, cancellation) == 0) return;
            if (one[0] == (byte)'\n') { complete = true; break; }
            line.Add(one[0]);
        }
        var reply = new GuardReply(false, false, false, null);
        GuardRequest? request = null;
        try { if (complete) request = JsonSerializer.Deserialize<GuardRequest>(line.ToArray(), Strict); }
        catch (JsonException) { }
        if (request?.Action is not null)
        {
            // The caller's SID comes from its own token while impersonating it.
            string? caller = null;
            pipe.RunAsClient(() => caller = WindowsIdentity.GetCurrent().User?.Value);
            if (caller is not null) reply = authority.Handle(caller, request.Action, request.Pin!);
            if (reply.Authorized && sessionPauseStatus is not null) reply = reply with { SessionPauseStatus = sessionPauseStatus() };
        }
        await pipe.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(reply), cancellation);
        await pipe.WriteAsync(new[] { (byte)'\n' }, cancellation);
        await pipe.FlushAsync(cancellation);
    }
}
