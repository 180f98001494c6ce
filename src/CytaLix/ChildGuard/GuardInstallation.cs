using System.Security.Principal;
using JALRETOR;

namespace CytaLix.ChildGuard;

/// <summary>
/// The installer's side of the guard state: the account rule shared with the service and the
/// session pauser, and the first state that setup publishes.
/// </summary>
internal static class GuardInstallation
{
    /// <summary>
    /// Refuses with UnauthorizedAccessException unless ChildAccountPreparation finds the two
    /// accounts ready.
    /// </summary>
    internal static void ValidateAccounts(ChildAccountInventory inventory, string childSid, string parentSid)
    {
        var readiness = ChildAccountPreparation.Evaluate(inventory, childSid, parentSid);
        if (!readiness.AccountsReady) throw new UnauthorizedAccessException(readiness.Message);
    }

    /// <summary>
    /// The selected parent must be the installing identity itself. The PIN is kept only as its
    /// hash, with no failures, no block and no unlock.
    /// </summary>
    internal static GuardState NewState(ChildAccountInventory inventory, string parentSid, string childSid, string installerSid, string childProfileId, string pin, DateTimeOffset now)
    {
        ValidateAccounts(inventory, childSid, parentSid);
        if (parentSid != installerSid) throw new UnauthorizedAccessException("The selected parent must be the installing Windows account");
        var state = new GuardState(1, childSid, parentSid, childProfileId, PinAuthority.Hash(pin), 0, DateTimeOffset.MinValue, DateTimeOffset.MinValue, now.ToUniversalTime());
        GuardStore.Validate(state);
        return state;
    }

    /// <summary>
    /// Creates the protected production store and publishes the first state, read against the
    /// accounts as they are now.
    /// </summary>
    internal static void Prepare(string childSid, string parentSid, string childProfileId, string pin)
    {
        using var identity = WindowsIdentity.GetCurrent();
        new GuardStore().InitializeForInstallation(NewState(ChildWindowsAccounts.Read(), parentSid, childSid, identity.User!.Value, childProfileId, pin, DateTimeOffset.UtcNow));
    }
}
