using System.Security.AccessControl;
using System.Security.Principal;

namespace CytaLix.ChildGuard;

/// <summary>
/// The service's check of its own installed files before it reads any state.
/// </summary>
internal static class GuardRuntimeTrust
{
    /// <summary>
    /// The file must exist inside root\ChildRuntime, compared by whole path segments. Neither it
    /// nor any folder from it up to root may be a reparse point, be owned by another than the
    /// writer or SYSTEM, or grant write-type rights to anyone else. Every refusal is an
    /// UnauthorizedAccessException.
    /// </summary>
    internal static void Validate(string path, string root, SecurityIdentifier writer)
    {
        var top = new DirectoryInfo(Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)));
        var file = new FileInfo(Path.GetFullPath(path));
        if (!file.FullName.StartsWith(Path.Combine(top.FullName, "ChildRuntime") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !file.Exists)
            throw new UnauthorizedAccessException("Service runtime is not inside the protected installation");
        Check(file, file.GetAccessControl(), writer);
        for (var directory = file.Directory!; ; directory = directory.Parent!)
        {
            Check(directory, directory.GetAccessControl(), writer);
            if (string.Equals(directory.FullName, top.FullName, StringComparison.OrdinalIgnoreCase)) break;
        }
    }

    private static void Check(FileSystemInfo item, FileSystemSecurity security, SecurityIdentifier writer)
    {
        var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
        if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
            throw new UnauthorizedAccessException("Redirected service runtime: " + item.FullName);
        var owner = security.GetOwner(typeof(SecurityIdentifier));
        if (!writer.Equals(owner) && !system.Equals(owner))
            throw new UnauthorizedAccessException("Service runtime has an untrusted owner: " + item.FullName);
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && !rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)
                && (rule.FileSystemRights & PilotRuntime.Writable) != 0 && !writer.Equals(rule.IdentityReference) && !system.Equals(rule.IdentityReference))
                throw new UnauthorizedAccessException("Service runtime is writable by another identity: " + item.FullName);
    }
}
