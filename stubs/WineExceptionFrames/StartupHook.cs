// Fixes the Wine host that stands in for Windows on these machines; no part of CYTALIX ChildGuard.
// Loaded into the program and the test program as a .NET startup hook: DOTNET_STARTUP_HOOKS names
// this dll by its Windows path (.ci/run, README).
using System.Runtime.InteropServices;

/// <summary>
/// Wine's x64 exception dispatcher pushes a frame on the thread's TEB exception list around each
/// handler it calls, and drops frames left behind only in RtlRestoreContext. The .NET 8 runtime
/// resumes at a catch block without that call, so the frames stay behind, and the next managed
/// exception on the thread runs into one of them and crashes or hangs. A stale frame cannot be told
/// from a live one once its stack memory is reused, so this vectored handler, called first for
/// every exception, empties the list and lets the search go on through the unwind tables alone.
/// It is installed only on x64 and only when ntdll is Wine's.
/// </summary>
internal static class StartupHook
{
    [DllImport("kernel32.dll")]
    private static extern nint VirtualAlloc(nint address, nuint size, uint type, uint protect);
    [DllImport("kernel32.dll")]
    private static extern nint AddVectoredExceptionHandler(uint first, nint handler);

    /// <summary>
    /// x64 code for LONG handler(EXCEPTION_POINTERS*): sets the list head gs:[0] to its end marker
    /// and returns EXCEPTION_CONTINUE_SEARCH.
    /// </summary>
    private static readonly byte[] Handler =
    [
        0x65, 0x48, 0xC7, 0x04, 0x25, 0, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF, // mov qword gs:[0], -1
        0x31, 0xC0, 0xC3,                                                 // xor eax, eax; ret
    ];

    public static void Initialize()
    {
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64 ||
            !NativeLibrary.TryGetExport(NativeLibrary.Load("ntdll.dll"), "wine_get_version", out _)) return;
        var code = VirtualAlloc(0, 4096, 0x3000, 0x40);
        Marshal.Copy(Handler, 0, code, Handler.Length);
        AddVectoredExceptionHandler(1, code);
    }
}
