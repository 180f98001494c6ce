namespace JALRETOR;

/// <summary>
/// The device enrollment that FamilyDeviceClient saves and restores: the server address it was made
/// for, the device and child ids, the scoped device key and its expiry.
/// </summary>
internal sealed record FamilyDeviceSession(string Endpoint, string Id, string ChildId, string Token, DateTime ExpiresUtc);
