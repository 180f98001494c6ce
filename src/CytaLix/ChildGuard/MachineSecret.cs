using System.Security.Cryptography;

namespace CytaLix.ChildGuard;

/// <summary>
/// Local-machine DPAPI: the protected bytes open only on this computer, for the service and for
/// the installing parent alike.
/// </summary>
internal static class MachineSecret
{
    internal static byte[] Protect(byte[] plain) => ProtectedData.Protect(plain, null, DataProtectionScope.LocalMachine);

    internal static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);
}
