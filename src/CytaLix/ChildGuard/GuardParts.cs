/*
 * Defines two contracts: reading child sessions and requesting a disconnect checked against an
 * expected child SID, and a disposable registration with start, wait, stop, autostart and delete
 * steps.
 */
namespace CytaLix.ChildGuard;

interface IChildSessionAccess {
  System.Collections.Generic.IReadOnlyList<ChildSession> Read();
  bool RequestDisconnect(uint session, string expectedChildSid);
}

interface IGuardRegistration : System.IDisposable {
  void Protect();
  void Start();
  System.Threading.Tasks.Task WaitRunning(System.Threading.CancellationToken cancellation);
  void EnableAutomaticStart();
  System.Threading.Tasks.Task Stop(System.Threading.CancellationToken cancellation);
  void DeleteOwnedRegistration();
}
