/*
 * Reads the local Windows user accounts through Netapi32 and decides whether a chosen child
 * account and parent account meet the rules for the next setup step. Read builds a
 * ChildAccountInventory holding each account's name, SID, and enabled, administrator, guest and
 * password flags. Any failure in Read becomes an incomplete inventory with no accounts. Evaluate
 * takes that inventory plus two SIDs and returns a readiness result with a Danish message,
 * rejecting anything incomplete, ambiguous, missing or not in the required roles.
 */
namespace JALRETOR;

using System.Runtime.InteropServices;
using System.Security.Principal;

internal sealed record ChildWindowsAccount(string Name, string Sid, bool Enabled, bool Administrator, bool Guest, bool PasswordRequired);
internal sealed record ChildAccountInventory(IReadOnlyList<ChildWindowsAccount> Accounts, bool Complete, string Error);
internal sealed record ChildAccountReadiness(bool AccountsReady, string Message);

internal static class ChildAccountPreparation {
    internal static ChildAccountReadiness Evaluate(ChildAccountInventory inventory, string childSid, string parentSid) {
        if (!inventory.Complete)
            return new(false, "Windows-kontiene kunne ikke kontrolleres. Ingen opsætning er ændret.");

        // Duplicate SIDs, compared without case, make the list ambiguous; this check also keeps
        // the SingleOrDefault lookups below from throwing on two matches.
        if (inventory.Accounts.Select(a => a.Sid).Distinct(StringComparer.OrdinalIgnoreCase).Count() != inventory.Accounts.Count)
            return new(false, "Kontolisten er tvetydig. Ingen opsætning er ændret.");

        var child = inventory.Accounts.SingleOrDefault(a => a.Sid == childSid);
        var parent = inventory.Accounts.SingleOrDefault(a => a.Sid == parentSid);
        if (child is null || parent is null) return new(false, "Vælg både barnets Windows-konto og en separat forældrekonto.");
        if (child.Sid == parent.Sid) return new(false, "Barn og forælder skal have hver sin Windows-konto.");
        if (!child.Enabled || child.Guest || child.Administrator) return new(false, "Barnets konto skal være en aktiveret standardkonto, ikke administrator eller gæst.");
        // The parent must be an enabled, non-guest administrator whose password-not-required flag
        // is clear.
        if (!parent.Enabled || parent.Guest || !parent.Administrator || !parent.PasswordRequired) return new(false, "Forældrekontoen skal være en aktiveret administrator med krav om adgangskode.");
        return new(true, "Kontiene kan bruges til næste trin. Forælderen skal stadig afprøve sin adgang uden internet; Windows-lås og fast børneautostart er ikke aktiveret.");
    }
}

internal static class ChildWindowsAccounts {
    /// <summary>
    /// MaxAccounts and MaxPages cap how much one enumeration may return before it is treated as
    /// incomplete.
    /// </summary>
    private const int FilterNormalAccount = 0x0002, UfAccountDisable = 0x0002, UfPasswordNotRequired = 0x0020, LocalGroupFlag = 1, MaxAccounts = 10000, MaxPages = 100;
    private const int ErrorMoreData = 234;

    /// <summary>
    /// Level-0 user and group entries hold only a pointer to a Unicode name, while UserInfo23
    /// mirrors the level-23 layout with flags and a SID pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct UserName { public nint Name; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct GroupName { public nint Name; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo23 { public nint Name, FullName, Comment; public uint Flags; public nint Sid; }

    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserEnum(string? server, int level, int filter, out nint buffer, int preferred, out int read, out int total, ref int resume);
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetInfo(string? server, string user, int level, out nint buffer);
    [DllImport("Netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetLocalGroups(string? server, string user, int level, int flags, out nint buffer, int preferred, out int read, out int total);
    [DllImport("Netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    internal static ChildAccountInventory Read() {
        try {
            var administratorsGroup = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                .Translate(typeof(NTAccount)).Value.Split('\\').Last();
            var result = new List<ChildWindowsAccount>();
            int resume = 0, pages = 0;
            int error;
            do {
                // Level 0 returns names only, and a preferred length of -1 asks for all entries at
                // once; resume carries the position between pages.
                error = NetUserEnum(null, 0, FilterNormalAccount, out var users, -1, out var read, out var total, ref resume);
                try {
                    if (error is not 0 and not ErrorMoreData) throw new InvalidOperationException("Account enumeration unavailable");
                    // Pages, counts and a more-data reply with no entries are bounded, so a
                    // misbehaving enumeration cannot loop forever or use a nonsense count.
                    if (++pages > MaxPages || read < 0 || read > MaxAccounts || (error == ErrorMoreData && read == 0)) throw new InvalidOperationException("Account enumeration incomplete");
                    for (var index = 0; index < read; index++) {
                        var entry = Marshal.PtrToStructure<UserName>(users + index * Marshal.SizeOf<UserName>());
                        var name = Marshal.PtrToStringUni(entry.Name) ?? throw new InvalidOperationException("Missing account name");
                        if (NetUserGetInfo(null, name, 23, out var details) != 0) throw new InvalidOperationException("Account details unavailable");
                        try {
                            var user = Marshal.PtrToStructure<UserInfo23>(details);
                            var sid = new SecurityIdentifier(user.Sid).Value;
                            // Flag 1 includes indirect memberships, so an account that is an
                            // administrator through another group is counted too.
                            if (NetUserGetLocalGroups(null, name, 0, LocalGroupFlag, out var groups, -1, out var groupRead, out var groupTotal) != 0) throw new InvalidOperationException("Group membership unavailable");
                            bool administrator = false;
                            try {
                                // Fewer entries read than exist means the list was cut off, and a
                                // missed Administrators entry would wrongly mark the account as
                                // standard.
                                if (groupRead != groupTotal || groupRead < 0 || groupRead > MaxAccounts) throw new InvalidOperationException("Group membership incomplete");
                                for (var groupIndex = 0; groupIndex < groupRead; groupIndex++) {
                                    var group = Marshal.PtrToStructure<GroupName>(groups + groupIndex * Marshal.SizeOf<GroupName>());
                                    var groupName = Marshal.PtrToStringUni(group.Name);
                                    administrator |= string.Equals(groupName, administratorsGroup, StringComparison.OrdinalIgnoreCase);
                                }
                            } finally { if (groups != nint.Zero) NetApiBufferFree(groups); }
                            // Enabled and PasswordRequired are true when their flag bits are
                            // clear, and Guest is recognised by the well-known relative ID 501 at
                            // the end of the SID.
                            result.Add(new(name, sid, (user.Flags & UfAccountDisable) == 0, administrator, sid.EndsWith("-501", StringComparison.Ordinal), (user.Flags & UfPasswordNotRequired) == 0));
                        } finally { if (details != nint.Zero) NetApiBufferFree(details); }
                    }
                } finally { if (users != nint.Zero) NetApiBufferFree(users); }
            } while (error == ErrorMoreData);
            // Complete is true only on this path, with accounts sorted by name, ignoring case in
            // the current culture.
            return new(result.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ToArray(), true, "");
        } catch {
            // Any exception, including those thrown above, yields an empty, incomplete inventory
            // that Evaluate rejects first.
            return new(Array.Empty<ChildWindowsAccount>(), false, "Windows-kontiene kunne ikke læses sikkert. Prøv fra en forældrekonto på barnets computer.");
        }
    }
}
