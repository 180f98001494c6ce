/*
 * Checks that the running service sits in a version-named folder under Program
 * Files\CYTALIX\ChildRuntime and that the manifest InstallerManifests\<version>.json describes it.
 * It also checks that no path from the drive root down to any checked entry is a reparse point,
 * and that each entry's owner and write-granting rules belong only to Administrators, SYSTEM,
 * TrustedInstaller (as a writer) or the elevated caller. Load walks the version folder, rejects
 * unlisted files, re-checks everything it collected, then compares sizes and SHA-256 hashes. When
 * bootstrapping, it rewrites every ACL before the final payload check. ResolveForRemoval repeats
 * only the location and permission checks.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using JALRETOR;
namespace CytaLix.ChildGuard;
internal static class PilotRuntime
{
    /// <summary>
    /// The rights that let a holder change, replace or re-permission a file or folder; the
    /// service's own runtime check refuses the same rights.
    /// </summary>
    internal const FileSystemRights Writable =
        FileSystemRights.CreateFiles | FileSystemRights.CreateDirectories | FileSystemRights.AppendData |
        FileSystemRights.WriteData | FileSystemRights.WriteExtendedAttributes |
        FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes |
        FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
    /// <summary>
    /// Returns the version folder and its parsed manifest or throws; with bootstrap true it also
    /// replaces the ACL of every checked entry.
    /// </summary>
    internal static (string Root, ChildPayloadManifest Manifest) Load(bool bootstrap)
    {
        using var identity = WindowsIdentity.GetCurrent();
        // CheckBootstrap treats the caller as a trusted owner or writer only when it holds this
        // role, so an unelevated run would be refused there anyway.
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Start installationen med administratorgodkendelse fra forældrekontoen.");
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CYTALIX");
        var runtime = Path.Combine(root, "ChildRuntime");
        // BaseDirectory ends with a separator; trimming it makes Name and Parent refer to the
        // version folder itself.
        var program = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // The folder name must round-trip as a Version: "1.2.3" passes, while "01.2.3" parses but
        // prints "1.2.3" and is refused.
        if (!string.Equals(program.Parent?.FullName, runtime, StringComparison.OrdinalIgnoreCase) ||
            !Version.TryParse(program.Name, out var version) || version.ToString() != program.Name)
            throw new UnauthorizedAccessException("Brug den særskilte installer, ikke en løs tjenestefil.");
        var manifest = new FileInfo(Path.Combine(root, "InstallerManifests", program.Name + ".json"));
        // Location and permissions are checked before the manifest's length or content is used.
        CheckBootstrap(manifest);
        var size = manifest.Length;
        // 2,097,152 bytes is 2 MiB; an empty file is refused too.
        if (size is < 1 or > 2_097_152) throw new InvalidDataException("Ugyldig installationsmanifest.");
        // Unknown JSON properties fail deserialization instead of being ignored.
        var options = new JsonSerializerOptions { UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, MaxDepth = 5 };
        // A JSON null literal deserializes to null and is turned into an error here.
        var payload = JsonSerializer.Deserialize<ChildPayloadManifest>(File.ReadAllBytes(manifest.FullName), options) ?? throw new InvalidDataException();
        GuardRuntimeBundle.Validate(payload, requireChildFamily: true);
        // Ties the manifest's own version field to the folder it was selected by.
        if (payload.Version != program.Name) throw new InvalidDataException("Forkert installationsversion.");
        // The ancestors and the manifest are collected with the walked entries so they are
        // re-checked and, when bootstrapping, re-protected.
        var observed = new List<FileSystemInfo>
        {
            new DirectoryInfo(root), new DirectoryInfo(runtime), manifest.Directory!, manifest, program
        };
        var stack = new Stack<DirectoryInfo>();
        stack.Push(program);
        // Case-insensitive, matching how Windows compares paths.
        var expected = payload.Files.Select(f => f.RelativePath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        while (stack.Count > 0)
        {
            foreach (var item in stack.Pop().EnumerateFileSystemInfos())
            {
                // The count includes the five starting entries, so the walk stops after roughly
                // 9,995 installed entries.
                if (observed.Count > 10_000) throw new InvalidDataException("For mange installationsfiler.");
                CheckBootstrap(item);
                observed.Add(item);
                if (item is DirectoryInfo directory) stack.Push(directory);
                else if (!expected.Contains(Path.GetRelativePath(program.FullName, item.FullName)))
                    throw new InvalidDataException("Ukendt fil i installationen.");
            }
        }
        // Second pass: an entry whose attributes, owner or rules changed after its first check is
        // caught here.
        foreach (var item in observed) CheckBootstrap(item);
        foreach (var file in payload.Files)
        {
            var found = new FileInfo(Path.Combine(program.FullName, file.RelativePath));
            // ToHexString yields uppercase hex and the comparison is ordinal, so manifest hashes
            // must be uppercase. A listed file that is missing also fails here.
            if (!found.Exists || found.Length != file.Size ||
                Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(found.FullName))) != file.Sha256)
                throw new InvalidDataException("Installationsfilens kontrolsum er forkert.");
        }
        // The longest paths go first, so each entry is rewritten before its parent folder.
        if (bootstrap)
            foreach (var item in observed.DistinctBy(e => e.FullName).OrderByDescending(e => e.FullName.Length))
                Protect(item);
        // Runs only after all listed files matched.
        new ChildProtectedPayload(ChildPayloadKind.GuardPilot).Verify(program.FullName, payload);
        return (program.FullName, payload);
    }
    /// <summary>
    /// Applies the same location and ownership rules to the root, runtime folder, version folder
    /// and this assembly, but reads no manifest and hashes nothing.
    /// </summary>
    internal static string ResolveForRemoval()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            throw new UnauthorizedAccessException("Administratorgodkendelse kræves.");
        var root = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "CYTALIX"));
        var runtime = new DirectoryInfo(Path.Combine(root.FullName, "ChildRuntime"));
        var program = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        if (!string.Equals(program.Parent?.FullName, runtime.FullName, StringComparison.OrdinalIgnoreCase) ||
            !Version.TryParse(program.Name, out var version) || version.ToString() != program.Name)
            throw new UnauthorizedAccessException("Fjernelse kræver den installerede testversion.");
        foreach (var item in new FileSystemInfo[] { root, runtime, program, new FileInfo(typeof(PilotRuntime).Assembly.Location) })
            CheckBootstrap(item);
        return program.FullName;
    }
    private static void CheckBootstrap(FileSystemInfo item)
    {
        // FileSystemInfo caches attributes from enumeration; Refresh makes the second pass in Load
        // see the current state.
        item.Refresh();
        if (!item.Exists || (item.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException("Omdirigeret eller manglende installation afvist.");
        // For a file the walk starts at its folder. Every ancestor up to the drive root must be
        // free of reparse points.
        var directory = item as DirectoryInfo ?? (item as FileInfo)?.Directory;
        for (; directory != null; directory = directory.Parent)
            if ((directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new UnauthorizedAccessException("Omdirigeret installationsmappe.");
        FileSystemSecurity security = item is DirectoryInfo folder ? folder.GetAccessControl() : ((FileInfo)item).GetAccessControl();
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        // TrustedInstaller is accepted as a writer below but never as an owner.
        var installer = (SecurityIdentifier)new NTAccount(@"NT SERVICE", "TrustedInstaller")
            .Translate(typeof(SecurityIdentifier));
        var owner = security.GetOwner(typeof(SecurityIdentifier));
        using var current = WindowsIdentity.GetCurrent();
        var currentRole = new WindowsPrincipal(current);
        var installingAdministrator = currentRole.IsInRole(WindowsBuiltInRole.Administrator)
            ? current.User! : null;
        if (!administrators.Equals(owner) && !system.Equals(owner) &&
            (installingAdministrator == null || !installingAdministrator.Equals(owner)))
            throw new UnauthorizedAccessException("Installationen har ikke en betroet ejer.");
        // Inherited and explicit rules both count. Deny rules and inherit-only rules are skipped
        // because they grant nothing on this item. For example, Users with ReadAndExecute passes,
        // while Users with Modify fails because Modify includes WriteData.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow &&
                !rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly) &&
                (rule.FileSystemRights & Writable) != 0 && !rule.IdentityReference.Equals(administrators) &&
                !rule.IdentityReference.Equals(system) && !rule.IdentityReference.Equals(installer) &&
                (installingAdministrator == null || !installingAdministrator.Equals(rule.IdentityReference)))
                throw new UnauthorizedAccessException("En almindelig bruger kan ændre installationen.");
    }
    /// <summary>
    /// Replaces the whole ACL: the owner becomes Administrators, Administrators and SYSTEM get full
    /// control, and Users get read and execute. The result passes CheckBootstrap because
    /// ReadAndExecute has no Writable bits.
    /// </summary>
    private static void Protect(FileSystemInfo item)
    {
        var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        var users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
        if (item is DirectoryInfo folder)
        {
            var security = new DirectorySecurity();
            // Protected with inherited rules discarded, so rules from parent folders no longer
            // apply.
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(administrators);
            foreach (var identity in new[] { administrators, system })
                security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            folder.SetAccessControl(security);
        }
        else
        {
            var security = new FileSecurity();
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(administrators);
            foreach (var identity in new[] { administrators, system })
                security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new FileSystemAccessRule(users, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            ((FileInfo)item).SetAccessControl(security);
        }
    }
}
