/*
 * Manages one Windows service registration under a fixed name through the service control manager.
 * A caller either creates it, or opens an existing one after checking its binary path and
 * LocalSystem account. The caller can then lock its DACL, start it, wait for it to run, switch it
 * to automatic start, stop it and delete it. Each instance owns one service handle that its
 * methods share and that Dispose closes. State changes are detected by polling every 100 ms.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace CytaLix.ChildGuard;

internal sealed class NativeGuardRegistration:IGuardRegistration
{
    internal const string Name="CYTALIXChildGuard";
    /// <summary>
    /// Protected DACL (P blocks inherited entries): LocalSystem and built-in Administrators get the
    /// full rights list. Authenticated users get only query, interrogate and read-control rights,
    /// so they cannot start, stop, reconfigure or delete the service.
    /// </summary>
    internal const string ServiceDacl="D:P(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)(A;;CCLCLORC;;;AU)";
    private readonly ServiceHandle service;
    [DllImport("kernel32.dll",SetLastError=true)]
    private static extern SafeProcessHandle OpenProcess(uint access,bool inherit,uint pid);
    [DllImport("kernel32.dll",SetLastError=true)]
    private static extern uint WaitForSingleObject(SafeProcessHandle process,uint milliseconds);
    [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern ServiceHandle OpenService(ServiceHandle manager,string name,uint access);
    [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern bool QueryServiceConfig(ServiceHandle service,nint config,uint size,out uint required);
    [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern ServiceHandle OpenSCManager(string? machine,string? database,uint access);
    [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern ServiceHandle CreateService(ServiceHandle manager,string name,string display,uint access,uint type,uint start,uint error,string binary,string?group,nint tag,string? dependencies,string? account,string? password);
    [DllImport("advapi32.dll",SetLastError=true)]
    private static extern bool SetServiceObjectSecurity(ServiceHandle service,uint info,byte[] descriptor);
    [DllImport("advapi32.dll",EntryPoint="StartServiceW",SetLastError=true)]
    private static extern bool StartService(ServiceHandle service,int argc,nint argv);
    [DllImport("advapi32.dll",CharSet=CharSet.Unicode,SetLastError=true)]
    private static extern bool ChangeServiceConfig(ServiceHandle service,uint type,uint start,uint error,string? binary,string? group,nint tag,string? dependencies,string? account,string? password,string? display);
    [DllImport("advapi32.dll",SetLastError=true)]
    private static extern bool QueryServiceStatusEx(ServiceHandle service,int level,out Status status,int size,out int needed);
    [DllImport("advapi32.dll",SetLastError=true)]
    private static extern bool ControlService(ServiceHandle service,uint control,out BasicStatus status);
    [DllImport("advapi32.dll",SetLastError=true)]
    private static extern bool DeleteService(ServiceHandle service);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(nint service);
    private NativeGuardRegistration(ServiceHandle service)=>this.service=service;
    internal static NativeGuardRegistration Create(string binary)
    {
        using var manager=OpenSCManager(null,null,0x3);
        if(manager.IsInvalid)throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        // Registers an own-process service (0x10) with demand start (0x3), so nothing runs until
        // Start is called. The path is quoted so spaces do not split it. A null account means
        // LocalSystem, which OpenVerifiedForRemoval later requires.
        var handle=CreateService(manager,Name,"CYTALIX ChildGuard · diagnostic beta",0x70037,0x10,0x3,0x1,$"\"{binary}\"",null,0,null,null,null);
        if(handle.IsInvalid)
        {
            var error=Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new System.ComponentModel.Win32Exception(error);
        }
        return new(handle);
    }
    /// <summary>
    /// Returns false only for error 1060 (no such service); any other failure, such as access
    /// denied, is thrown instead of being read as absent.
    /// </summary>
    internal static bool Exists()
    {
        using var manager=OpenSCManager(null,null,1);
        if(manager.IsInvalid)throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        using var handle=OpenService(manager,Name,4);
        if(!handle.IsInvalid)return true;
        var error=Marshal.GetLastWin32Error();
        if(error==1060)return false;
        throw new System.ComponentModel.Win32Exception(error);
    }
    internal static NativeGuardRegistration? OpenVerifiedForRemoval(string expectedBinary)
    {
        using var manager=OpenSCManager(null,null,1);
        if(manager.IsInvalid)throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        var handle=OpenService(manager,Name,0x10025);
        if(handle.IsInvalid)
        {
            var error=Marshal.GetLastWin32Error();
            handle.Dispose();
            if(error==1060)return null;
            throw new System.ComponentModel.Win32Exception(error);
        }
        try
        {
            // This zero-size call only learns the needed size, so its false result is expected and
            // ignored. The size is then bounded to 1..32768 bytes before allocating.
            QueryServiceConfig(handle,0,0,out var required);
            if(required<1||required>32768)throw new InvalidDataException("Invalid service configuration size");
            var buffer=Marshal.AllocHGlobal((int)required);
            // The structure's string pointers point back into buffer. Read turns each into an
            // offset, rejects any outside the buffer and collects UTF-16 units up to a NUL.
            // Example: with required 100 and offset 96, units at 96 and 98 are read; if neither is
            // zero the loop ends at 100 and throws.
            string Read(nint pointer)
            {
                var offset=pointer.ToInt64()-buffer.ToInt64();
                if(offset<0||offset>=required)throw new InvalidDataException("Invalid service configuration string");
                var value=new System.Text.StringBuilder();
                for(var index=offset;index+1<required;index+=2)
                {
                    var character=(char)Marshal.ReadInt16(buffer,(int)index);
                    if(character==0)return value.ToString();
                    value.Append(character);
                }
                throw new InvalidDataException("Unterminated service configuration");
            }
            try
            {
                if(!QueryServiceConfig(handle,buffer,required,out _))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                var configuration=Marshal.PtrToStructure<Configuration>(buffer);
                // Only an own-process service with exactly the quoted expected path, running as
                // LocalSystem (case ignored), is returned for removal. Anything else throws, so a
                // different service with the same name is left alone.
                if(configuration.Type!=0x10||Read(configuration.Binary)!=$"\"{expectedBinary}\""||!Read(configuration.Account).Equals("LocalSystem",System.StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("Existing service does not belong to this test installation");
            }finally{Marshal.FreeHGlobal(buffer);}
            return new(handle);
        }
        catch
        {
            // Only success hands the handle to a new instance, so every failure path closes it
            // here.
            handle.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Returns once opening fails with 1060. Error 1072 (marked for deletion but still held open)
    /// and a still-openable service both keep it polling.
    /// </summary>
    internal static async Task WaitAbsent(CancellationToken cancellation)
    {
        using var manager=OpenSCManager(null,null,1);
        if(manager.IsInvalid)throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        while(true)
        {
            cancellation.ThrowIfCancellationRequested();
            using var handle=OpenService(manager,Name,4);
            if(handle.IsInvalid)
            {
                var error=Marshal.GetLastWin32Error();
                if(error==1060)return;
                if(error!=1072)throw new System.ComponentModel.Win32Exception(error);
            }
            await Task.Delay(100,cancellation);
        }
    }
    public void Protect()
    {
        // Converts ServiceDacl to binary form; information flag 4 writes only the DACL to the
        // service.
        var descriptor=new System.Security.AccessControl.RawSecurityDescriptor(ServiceDacl);
        var binary=new byte[descriptor.BinaryLength];
        descriptor.GetBinaryForm(binary,0);
        if(!SetServiceObjectSecurity(service,4,binary))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
    public void Start()
    {
        if(!StartService(service,0,0))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
    /// <summary>
    /// Succeeds on running (4) with own-process type and a nonzero process id. A fall back to
    /// stopped (1), or more than 20 seconds of waiting, throws so a crash on start fails fast.
    /// </summary>
    public async Task WaitRunning(CancellationToken cancellation)
    {
        var clock=System.Diagnostics.Stopwatch.StartNew();
        while(true)
        {
            cancellation.ThrowIfCancellationRequested();
            var status=Query();
            if(status.State==4&&status.Type==0x10&&status.ProcessId!=0)return;
            if(status.State==1||clock.Elapsed>TimeSpan.FromSeconds(20))throw new InvalidOperationException("Diagnostic service did not start");
            await Task.Delay(100,cancellation);
        }
    }
    public void EnableAutomaticStart()
    {
        // 0xFFFFFFFF and the null strings leave every other setting unchanged; only the start type
        // becomes automatic (0x2).
        if(!ChangeServiceConfig(service,
        0xFFFFFFFF,0x2,0xFFFFFFFF,null,null,0,null,null,null,null))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
    /// <summary>
    /// The process is opened for SYNCHRONIZE before stopping so its exit can be awaited after the
    /// manager reports stopped. With no process id, an invalid placeholder handle skips that final
    /// wait.
    /// </summary>
    public async Task Stop(CancellationToken cancellation)
    {
        var status=Query();
        using var process=status.ProcessId==0?
        new SafeProcessHandle(IntPtr.Zero,false):OpenProcess(0x00100000,false,status.ProcessId);
        if(status.ProcessId!=0&&process.IsInvalid)
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        var sent=false;
        while(true)
        {
            cancellation.ThrowIfCancellationRequested();
            status=Query();
            if(status.State==1)break;
            // Stop is sent at most once and never while start or stop is pending (2 or 3). Error
            // 1062 means the service is already inactive and counts as sent.
            if(!sent&&status.State!=2&&status.State!=3)
            {
                if(!ControlService(service,1,out _))
                {
                    var error=Marshal.GetLastWin32Error();
                    if(error!=1062)throw new System.ComponentModel.Win32Exception(error);
                }
                sent=true;
            }
            await Task.Delay(100,cancellation);
        }
        // Zero-timeout waits repeated every 100 ms keep this cancellable; 0 means the process
        // exited and 258 means it is still running.
        if(!process.IsInvalid)while(true)
        {
            cancellation.ThrowIfCancellationRequested();
            var result=WaitForSingleObject(process,0);
            if(result==0)break;
            if(result!=258)throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            await Task.Delay(100,cancellation);
        }
    }
    public void DeleteOwnedRegistration()
    {
        // This only marks the service for deletion; the name disappears once all handles close,
        // which WaitAbsent detects.
        if(!DeleteService(service))throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }
    private Status Query()
    {
        if(!QueryServiceStatusEx(service,0,out var status,Marshal.SizeOf<Status>(),out _))
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        return status;
    }
    public void Dispose()=>service.Dispose();
    /// <summary>
    /// Released through CloseServiceHandle; the parameterless constructor lets interop create it
    /// for returned handles.
    /// </summary>
    private sealed class ServiceHandle:SafeHandleZeroOrMinusOneIsInvalid
    {
        public ServiceHandle():base(true){}
        protected override bool ReleaseHandle()=>CloseServiceHandle(handle);
    }
    private struct BasicStatus
    {
        public uint Type,State,Controls,Win32Exit,ServiceExit,Checkpoint,WaitHint;
    }
    /// <summary>
    /// Matches the native configuration layout; its pointer fields are decoded with Read against
    /// the query buffer.
    /// </summary>
    private struct Configuration
    {
        public uint Type,Start,Error;
        public nint Binary,Group;
        public uint Tag;
        public nint Dependencies,Account,Display;
    }
    private struct Status
    {
        public uint Type,State,Controls,Win32Exit,ServiceExit,Checkpoint,WaitHint,ProcessId,Flags;
    }
}
