/*
 * Sends one guard action and an optional PIN over a local named pipe, but only after proving that
 * the pipe's server process is the running Windows service. Request finds the service through the
 * service control manager, opens its process, and passes RequestVerified the expected process ID
 * plus a callback that re-checks the service after connecting. RequestVerified compares the pipe
 * server's PID, writes one newline-terminated JSON request, and reads one newline-terminated JSON
 * reply, all within a shared five-second limit. It rejects any reply that claims enforcement.
 * FixtureRequest reaches the same path without the service lookup, for pipe names with the fixture
 * prefix.
 */
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace CytaLix.ChildGuard;

static class GuardClient
{
    /// <summary>
    /// Owns a service control manager handle so that the using declarations in Request close it
    /// with CloseServiceHandle; zero and -1 count as invalid.
    /// </summary>
    sealed class ScmHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public ScmHandle() : base(true) { }
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool QueryServiceStatusEx(SafeHandle service, int level, out ServiceStatus status, int size, out int needed);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint processId);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern ScmHandle OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern ScmHandle OpenService(ScmHandle manager, string name, uint access);
    [DllImport("advapi32.dll")]
    static extern bool CloseServiceHandle(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)]
    static extern SafeProcessHandle OpenProcess(uint access, bool inherit, uint pid);
    [DllImport("kernel32.dll")]
    static extern uint WaitForSingleObject(SafeProcessHandle process, uint milliseconds);

    /// <summary>
    /// Mirrors the Win32 SERVICE_STATUS_PROCESS layout that QueryServiceStatusEx fills at info
    /// level 0; Marshal.SizeOf of this struct is passed as the buffer size, so the nine sequential
    /// 32-bit fields must keep their order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct ServiceStatus
    {
        public uint Type, State, Controls, Win32Exit, ServiceExit, Checkpoint, WaitHint, ProcessId, Flags;
    }

    internal static async Task<GuardReply> Request(string action, string? pin, CancellationToken cancellation = default)
    {
        using var manager = OpenSCManager(null, null, 1);
        using var service = OpenService(manager, "CYTALIXChildGuard", 0x0004);
        // The service must be running (state 4), must be a service in its own process (type 0x10)
        // and must report a nonzero PID; a failed open or query is reported the same way as a
        // stopped service.
        if (manager.IsInvalid || service.IsInvalid || !QueryServiceStatusEx(service, 0, out var status, Marshal.SizeOf<ServiceStatus>(),
            out _) || status.State != 4 || status.Type != 0x10 || status.ProcessId == 0)
            throw new UnauthorizedAccessException("Verified child service is not running");
        // Opens the service process only to wait on it; WaitForSingleObject with a zero timeout
        // returns 258 (WAIT_TIMEOUT) while the process is alive, so any other result means it
        // exited or the handle is unusable.
        using var process = OpenProcess(0x00100000 | 0x1000, false, status.ProcessId);
        if (process.IsInvalid || WaitForSingleObject(process, 0) != 258)
            throw new UnauthorizedAccessException("Service process unavailable");
        // The callback runs after the pipe connects and repeats both checks against the same
        // process handle and PID, so a service that restarted between the lookup and the
        // connection is refused before the PIN is written.
        return await RequestVerified("CYTALIX.ChildGuard.v1", action, pin, status.ProcessId, cancellation,
            () => WaitForSingleObject(process, 0) == 258 && QueryServiceStatusEx(service, 0, out var current,
                Marshal.SizeOf<ServiceStatus>(), out _) && current.State == 4 && current.Type == 0x10 &&
                current.ProcessId == status.ProcessId);
    }

    // Isolated service-free end-to-end tests only. The fixture pipe owner's actual PID must
    // match its PID-bound synthetic fixture verifier; the production pipe name cannot pass.
    internal static Task<GuardReply> FixtureRequest(string name, string action, string? pin, uint expectedPid, CancellationToken cancellation)
    {
        // Only names with the fixture prefix are accepted, and no service callback is passed, so
        // here the PID match in RequestVerified is the only server check.
        if (!name.StartsWith("cytalix-guard-fixture-", StringComparison.Ordinal))
            throw new ArgumentException();
        return RequestVerified(name, action, pin, expectedPid, cancellation);
    }

    static async Task<GuardReply> RequestVerified(string name, string action, string? pin, uint expectedPid, CancellationToken cancellation,
        Func<bool>? verifyService = null)
    {
        // The set of actions is fixed; a null PIN passes, and a PIN longer than 12 characters is
        // refused before any connection is made.
        if (action is not ("status" or "unlock" or "relock" or "recover") || pin?.Length > 12)
            throw new ArgumentException("Invalid guard action");
        // One linked source limits the connect, the writes and every read to five seconds in
        // total, while still honouring the caller's token.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        // The Impersonation level lets the server impersonate this client's token while it handles
        // the request.
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut,
            PipeOptions.Asynchronous, TokenImpersonationLevel.Impersonation);
        await pipe.ConnectAsync(timeout.Token);
        // Checked before anything is written: the OS-reported server PID must equal the expected
        // nonzero PID, and the optional service re-check must not return false.
        if (!GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var serverPid) || serverPid != expectedPid ||
            expectedPid == 0 || verifyService?.Invoke() == false)
            throw new UnauthorizedAccessException("Pipe is not the verified Windows service; no PIN sent");
        var payload = JsonSerializer.SerializeToUtf8Bytes(new GuardRequest(action, pin));
        await pipe.WriteAsync(payload, timeout.Token);
        await pipe.WriteAsync(new[] { (byte)'\n' }, timeout.Token);
        await pipe.FlushAsync(timeout.Token);
        // Reads one byte at a time so that nothing past the first newline is consumed; a reply may
        // hold at most 4096 bytes before its newline, and end of stream before the newline is an
        // error.
        var response = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            var count = await pipe.ReadAsync(one, timeout.Token);
            if (count == 0) throw new InvalidDataException("Incomplete service reply");
            if (one[0] == (byte)'\n') break;
            if (response.Count == 4096) throw new InvalidDataException("Oversized service reply");
            response.Add(one[0]);
        }
        // Unknown JSON members and nesting deeper than 3 are rejected, and a literal null reply
        // throws.
        var reply = JsonSerializer.Deserialize<GuardReply>(response.ToArray(), new JsonSerializerOptions
        { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, MaxDepth = 3 })
            ?? throw new InvalidDataException("Missing reply");
        // Only diagnostic replies are accepted: a reply with WindowsEnforced set, or with any
        // Stage other than Diagnostic, is treated as invalid data.
        if (reply.WindowsEnforced || reply.Stage != "Diagnostic")
            throw new InvalidDataException("Unverified enforcement claim");
        return reply;
    }
}
