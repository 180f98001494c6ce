/*
 * Gives a SYSTEM service read and disconnect access to Windows sessions through the WTS API, and
 * holds two self-check routines. WindowsChildSessions enumerates sessions and resolves the user
 * SID of each active non-zero session from its token. It disconnects a session only when that
 * session's token still belongs to the bound child and is not an administrator.
 * ChildSessionPauseChecks drives ChildSessionPause.Apply with an in-memory IChildSessionAccess,
 * then exercises the native inventory and the SYSTEM gate. FamilyWireChecks runs the device client
 * against a loopback HTTP listener and inspects the raw requests it sends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.IO.Pipes;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace CytaLix.ChildGuard{
internal sealed class WindowsChildSessions:IChildSessionAccess
{
 /// <summary>
 /// Supplies the bound child and parent SIDs that RequestDisconnect compares against on every call.
 /// </summary>
 private GuardState binding;
 public WindowsChildSessions(GuardState binding)=>this.binding=binding;
 [DllImport("wtsapi32.dll",EntryPoint="WTSQuerySessionInformationW",SetLastError=true,CharSet=CharSet.Unicode)]
 private static extern bool WTSQuerySessionInformation(IntPtr server,uint session,int field,out IntPtr data,out uint bytes);
 [DllImport("wtsapi32.dll",EntryPoint="WTSEnumerateSessionsW",SetLastError=true)]
 private static extern bool WTSEnumerateSessions(IntPtr server,uint reserved,uint version,out IntPtr sessions,out uint count);
 [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr memory);
 [DllImport("wtsapi32.dll",SetLastError=true)]
 private static extern bool WTSQueryUserToken(uint session,out SafeAccessTokenHandle token);
 [DllImport("wtsapi32.dll",SetLastError=true)]
 private static extern bool WTSDisconnectSession(IntPtr server,uint session,[MarshalAs(UnmanagedType.Bool)] bool wait);
 [StructLayout(LayoutKind.Sequential)]private struct SessionInfo { public uint Id; public IntPtr Station; public int State; }
 /// <summary>
 /// Returns every session the WTS API reports, pairing each id with whether its state is 0. The
 /// buffer is freed in the finally block even when validation throws.
 /// </summary>
 internal static IReadOnlyList<(uint session, bool active)> ReadSessionIds()
 {
  if(!WTSEnumerateSessions(IntPtr.Zero,0,1,out IntPtr data,out uint count))throw new Win32Exception(Marshal.GetLastWin32Error());
  try{
   // A count above 1024, or a null buffer with a non-zero count, is treated as a corrupt inventory
   // instead of being walked.
   if(count>1024||(count>0&&data==IntPtr.Zero))throw new InvalidDataException("Invalid Windows session inventory");
   List<(uint,bool)> result=[];
   // Each entry is read at offset i times the struct size. A state outside 0..9 aborts the whole
   // read, so no partial list is returned.
   for(int i=0;i<count;i++){var info=Marshal.PtrToStructure<SessionInfo>(IntPtr.Add(data,i*Marshal.SizeOf<SessionInfo>()));if(info.State<0||info.State>9)throw new InvalidDataException("Invalid session state");result.Add((info.Id,info.State==0));}
   return result;
  }finally{if(data!=IntPtr.Zero)WTSFreeMemory(data);}
 }
 /// <summary>
 /// Resolves the owner of the session this process runs in to a SID string. It returns null when
 /// either queried name is empty.
 /// </summary>
 internal static string CurrentSessionOwnerSid()
 {
  uint session=(uint)Process.GetCurrentProcess().SessionId;
  string Query(int field){
   if(!WTSQuerySessionInformation(IntPtr.Zero,session,field,out IntPtr data,out uint bytes))throw new Win32Exception(Marshal.GetLastWin32Error());
   try{
    if(bytes>2048)throw new InvalidDataException("Unexpected session identity length");
    // The byte count is halved to get UTF-16 characters, and trailing NULs are trimmed. For
    // example, 12 bytes gives 6 characters, and "abcde\0" becomes "abcde".
    return data==IntPtr.Zero?"":Marshal.PtrToStringUni(data,Math.Max(0,(int)bytes/2))!.TrimEnd('\0');
   }
   finally{if(data!=IntPtr.Zero)WTSFreeMemory(data);}
  }
  // The names are read from fields 5 and 7 and passed to NTAccount in the order shown. Translate
  // throws if the account cannot be mapped.
  string domain=Query(5),user=Query(7);if(domain==""||user=="")return null;
  return((SecurityIdentifier)new NTAccount(user,domain).Translate(typeof(SecurityIdentifier))).Value;
 }
 /// <summary>
 /// Session 0 and inactive sessions keep a null SID. So does any session whose token cannot be
 /// obtained, which lets callers treat it as unknown rather than as anyone in particular.
 /// </summary>
 public IReadOnlyList<ChildSession> Read()
 {
  RequireSystem();
  var sessions=new List<ChildSession>();
  foreach(var (id,active) in ReadSessionIds()){
   // The token handle is disposed by the using block whether or not the query succeeded.
   string sid=null;if(id!=0&&active){bool found=WTSQueryUserToken(id,out SafeAccessTokenHandle token);using(token){if(found&&!token.IsInvalid)using(var identity=new WindowsIdentity(token.DangerousGetHandle()))
    sid=identity.User?.Value;}}
   sessions.Add(new(id,sid,active));
  }
  return sessions;
 }
 /// <summary>
 /// The identity is re-checked from a fresh token here rather than trusting the earlier Read. A
 /// session that changed owner or gained administrator rights is refused.
 /// </summary>
 public bool RequestDisconnect(uint session,string expectedChildSid)
 {
  RequireSystem();
  GuardInstallation.ValidateAccounts(JALRETOR.ChildWindowsAccounts.Read(),binding.ChildSid,binding.ParentSid);
  // Throws rather than returning false when the request names session 0 or any SID other than the
  // bound child, or when child and parent SIDs are the same.
  if(session==0||expectedChildSid!=binding.ChildSid||expectedChildSid==binding.ParentSid)throw new UnauthorizedAccessException("Only the bound standard child session may be paused");
  bool found=WTSQueryUserToken(session,out SafeAccessTokenHandle token);using(token){
   if(!found||token.IsInvalid)return false;using var identity=new WindowsIdentity(token.DangerousGetHandle());
   // A token mismatch or an administrator token returns false, so the caller sees a refused
   // disconnect instead of an exception.
   if(identity.User?.Value!=expectedChildSid||new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))return false;
   // The disconnect runs under the child's own token and does not wait for completion. Only a true
   // result counts as success.
   return WindowsIdentity.RunImpersonated(token,()=>WTSDisconnectSession(IntPtr.Zero,session,false))==true;
  }
 }
 /// <summary>
 /// Throws unless the current process identity is LocalSystem. Both public operations call this
 /// before touching any session.
 /// </summary>
 private static void RequireSystem(){
  using var self=WindowsIdentity.GetCurrent();
  if(!self.User!.IsWellKnown(WellKnownSidType.LocalSystemSid))throw new UnauthorizedAccessException("SYSTEM service required for child session control");
 }
}

internal static class ChildSessionPauseChecks
{
 /// <summary>
 /// Returns a fixed session list and records every disconnect request. Accept sets what each
 /// request reports.
 /// </summary>
 private sealed class Fixture:IChildSessionAccess
 {
  private IReadOnlyList<ChildSession> sessions;
  internal readonly List<uint> Requested;
  internal bool Accept;
  public Fixture(IReadOnlyList<ChildSession> sessions){this.sessions=sessions;Requested=[];Accept=true;}
  public IReadOnlyList<ChildSession> Read()=>sessions;
  public bool RequestDisconnect(uint session,string sid){Requested.Add(session);return Accept;}
 }
 /// <summary>
 /// Each assertion passes a condition and the message reported when it is false.
 /// </summary>
 internal static void Run(Action<bool,string> check)
 {
  const string child="S-1-5-21-101-202-303-1001",parent="S-1-5-21-101-202-303-1002";
  var now=DateTimeOffset.UtcNow;
  var state=new GuardState(1,child,parent,Guid.NewGuid().ToString("N"),PinAuthority.Hash("739162"),0,DateTimeOffset.MinValue,DateTimeOffset.MinValue,now);
  // Session 2 is the only active, non-zero session owned by the child. Session 0, the parent, the
  // inactive session 3 and the other SID in session 4 must all be skipped.
  var fake=new Fixture([new(0,child,true),new(1,parent,true),new(2,child,true),new(3,child,false),new(4,"S-1-5-21-101-202-303-1003",true)]);
  var result=ChildSessionPause.Apply(state,true,now,fake);
  check(result.MatchingActiveSessions==1&&result.DisconnectRequests==1&&fake.Requested.SequenceEqual([2u]),"Pause targeted parent/inactive/session-zero/another child");
  fake.Requested.Clear();
  ChildSessionPause.Apply(state,false,now,fake);check(fake.Requested.Count==0,"Unpaused computer disconnected");
  // An unlock that ends five minutes after the evaluation time must suppress every disconnect.
  ChildSessionPause.Apply(state with{UnlockUntil=now.AddMinutes(5)},true,now,fake);check(fake.Requested.Count==0,"Parent grant did not bypass session pause");
  // At exactly UnlockUntil the grant counts as expired, so session 2 is targeted again.
  ChildSessionPause.Apply(state with{UnlockUntil=now.AddMinutes(5)},true,now.AddMinutes(5),fake);
  check(fake.Requested.SequenceEqual([2u]),"Expired parent grant bypassed pause");
  fake.Requested.Clear();
  // An evaluation time one minute before the time the state was built with must not honour the
  // grant.
  ChildSessionPause.Apply(state with{UnlockUntil=now.AddMinutes(5)},true,now.AddMinutes(-1),fake);
  check(fake.Requested.SequenceEqual([2u]),"Clock rollback used parent grant");
  // A session with an unknown owner must be reported as uncertain and never disconnected.
  var unknown=ChildSessionPause.Apply(state,true,now,new Fixture([new(8,null,true)]));
  check(unknown.IdentityUncertain&&unknown.DisconnectRequests==0,"Unknown Windows identity disconnected or reported certain");
  // A refused disconnect still counts as a match but not as a request, and it marks identity as
  // uncertain.
  var failed=new Fixture([new(2,child,true)]){Accept=false};var rejected=ChildSessionPause.Apply(state,true,now,failed);
  check(rejected.MatchingActiveSessions==1&&rejected.DisconnectRequests==0&&rejected.IdentityUncertain,"Failed disconnect reported requested");
  // Two entries sharing session id 2 must make Apply throw InvalidDataException.
  bool duplicate=false;try{ChildSessionPause.Apply(state,true,now,new Fixture([new(2,child,true),new(2,parent,true)]));}catch(InvalidDataException){duplicate=true;}
  check(duplicate,"Duplicate session identity accepted");
  // Runs the real WTS enumeration, which must return at least one session and no repeated ids.
  var real=WindowsChildSessions.ReadSessionIds();
  check(real.Count>0&&real.Select(s=>s.session).Distinct().Count()==real.Count,"Read-only native Windows session inventory failed");
  using var fixtureIdentity=WindowsIdentity.GetCurrent();
  // These checks require a non-SYSTEM caller, because the last one depends on RequireSystem
  // rejecting it.
  if(fixtureIdentity.User!.IsWellKnown(WellKnownSidType.LocalSystemSid))throw new InvalidOperationException("Fixture must not run as SYSTEM");
  check(WindowsChildSessions.CurrentSessionOwnerSid()==fixtureIdentity.User.Value,"Interactive session owner lookup differs from fixture identity");
  // The denial must come from RequireSystem, before any account validation or token lookup.
  bool denied=false;try{new WindowsChildSessions(state).RequestDisconnect(2,child);}catch(UnauthorizedAccessException){denied=true;}
  check(denied,"Non-SYSTEM process could reach session mutation");
 }
}

internal static class FamilyWireChecks
{
 /// <summary>
 /// The listener expects two calls in order: enrollment, then policy polling.
 /// </summary>
 internal static async Task Run(Action<bool,string> check)
 {
  // The eight-second token bounds every accept, read and write, so a stalled client cannot hang
  // the run.
  using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(8));
  // Port 0 lets the OS pick a free loopback port, which is then built into the service URL.
  var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
  var serviceUrl=new Uri("http://127.0.0.1:"+((IPEndPoint)listener.LocalEndpoint).Port+"/api/");
  var seen=new List<(string RequestLine,bool Framed,string Body,bool DeviceKey)>();
  // Serves exactly two connections, one response each, and closes each stream after answering.
  var server=Task.Run(async()=>{for(int request=0;request<2;request++){using var tcp=await listener.AcceptTcpClientAsync(timeout.Token);var stream=tcp.GetStream();
   try{
    var header=new List<byte>();var one=new byte[1];
    // Reads the header one byte at a time until CRLFCRLF or 8192 bytes. This keeps the body bytes
    // on the stream for ReadExactlyAsync.
    while(header.Count<8192){if(await stream.ReadAsync(one,timeout.Token)==0)throw new IOException("Truncated fixture header");header.Add(one[0]);if(header.Count>=4&&System.Text.Encoding.ASCII.GetString(header.TakeLast(4).ToArray())=="\r\n\r\n")break;}
    // Header names are matched case-insensitively. A repeated header name makes ToDictionary
    // throw.
    var lines=System.Text.Encoding.ASCII.GetString(header.ToArray()).Split("\r\n");var fields=lines.Skip(1).Where(s=>s.Contains(':')).ToDictionary(s=>s[..s.IndexOf(':')],s=>s[(s.IndexOf(':')+1)..].Trim(),StringComparer.OrdinalIgnoreCase);
    // A body counts as framed only with a Content-Length from 1 to 4096 and no Transfer-Encoding.
    // Unframed requests get a 413 and an empty JSON object.
    bool framed=fields.TryGetValue("Content-Length",out string length)&&int.TryParse(length,out int bodyLength)&&bodyLength>0&&bodyLength<=4096&&!fields.ContainsKey("Transfer-Encoding");
    var body=new byte[framed?int.Parse(length):0];if(body.Length!=0)await stream.ReadExactlyAsync(body,timeout.Token);
    // Records the request before the credential check below, so a rejected request is still
    // visible to the checks.
    seen.Add((lines[0],framed,Encoding.UTF8.GetString(body),fields.TryGetValue("X-Storm-Device-Key",out var key)&&key==new string('B',64)));
    // The device wire must carry no cookie or authorization header. Throwing here drops the
    // connection without a response.
    if(fields.ContainsKey("Cookie")||fields.ContainsKey("Authorization"))throw new InvalidOperationException("Account credential on device wire");
    // The enrollment reply issues the 64-character 'B' key, which the second request must echo in
    // its device-key header.
    object response=request==0?new JALRETOR.FamilyDeviceClient.Enrollment(new string('d',32),new string('a',32),new string('B',64),DateTime.UtcNow.AddDays(1)):
     new JALRETOR.FamilyDevicePolicy(new string('d',32),new string('a',32),"Wire fixture",45,false,[],1,"not-applied");
    var data=framed?JsonSerializer.SerializeToUtf8Bytes(response):System.Text.Encoding.UTF8.GetBytes("{}");
    await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 "+(framed?"200 OK":"413 Payload Too Large")+"\r\nContent-Type: application/json\r\nContent-Length: "+data.Length+"\r\nConnection: close\r\n\r\n"),timeout.Token);
    await stream.WriteAsync(data,timeout.Token);
   }finally{await stream.DisposeAsync();}}},timeout.Token);
  try{
   using var client=new JALRETOR.FamilyDeviceClient(serviceUrl);
   // If the client fails and any recorded request was unframed, the error is rethrown with a
   // framing message.
   try
   {
    await client.Enroll(new string('C',64),"Wire fixture PC");await client.Poll(timeout.Token);
   }
   catch(Exception ex)when(seen.Any(request=>!request.Framed))
   {
    throw new InvalidOperationException("Actual HTTP request lacks bounded Content-Length required by live gateway",ex);
   }
   await server;
   // Checks run only after the server task has finished, so the list of seen requests is complete.
   check(seen.Count==2&&seen.All(s=>s.Framed),"Real device enrollment/policy framing differs from gateway protocol");
   check(seen[0].RequestLine=="POST /api/family/device/enroll HTTP/1.1"&&seen[1].RequestLine=="POST /api/family/device/policy HTTP/1.1","Actual device wire path differs");
   // Enrollment must send the 64-character 'C' code in its JSON body without a device key. Polling
   // must send the issued key.
   check(!seen[0].DeviceKey&&seen[1].DeviceKey&&JsonDocument.Parse(seen[0].Body).RootElement.GetProperty("code").GetString()==new string('C',64),"Scoped device wire credentials invalid");
  }
  finally{timeout.Cancel();listener.Stop();try{await server;}catch(Exception ex)when(ex is OperationCanceledException or SocketException or IOException){}}
 }
}
}
