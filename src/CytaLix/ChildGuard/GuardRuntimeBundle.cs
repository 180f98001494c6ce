using JALRETOR;

namespace CytaLix.ChildGuard;

/// <summary>
/// The shape rules of an installer manifest, checked before any listed file is looked at.
/// </summary>
internal static class GuardRuntimeBundle
{
    /// <summary>
    /// Refuses with InvalidDataException a version not in canonical form, an empty file list,
    /// rooted or ".." paths, a path listed twice, a negative size or a hash that is not 64
    /// uppercase hex characters; with requireChildFamily, also a list without CYTALIX.ChildGuard.exe.
    /// </summary>
    internal static void Validate(ChildPayloadManifest manifest, bool requireChildFamily)
    {
        if (!Version.TryParse(manifest.Version, out var version) || version.ToString() != manifest.Version || manifest.Files is not { Count: > 0 })
            throw new InvalidDataException("Invalid runtime manifest version or file list");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            if (file?.RelativePath is not { Length: > 0 } path || Path.IsPathRooted(path) || path.Split('/', '\\').Contains("..")
                || !paths.Add(path) || file.Size < 0 || file.Sha256 is not { Length: 64 } || !file.Sha256.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F'))
                throw new InvalidDataException("Invalid runtime manifest entry");
        }
        if (requireChildFamily && !paths.Contains("CYTALIX.ChildGuard.exe"))
            throw new InvalidDataException("Runtime manifest lacks CYTALIX.ChildGuard.exe");
    }
}

internal static class GuardRuntimeBundleChecks
{
    internal static void Run(Action<bool, string> check)
    {
        var hash = new string('A', 64);
        var valid = new ChildPayloadManifest("1.2.0", [new("CYTALIX.ChildGuard.exe", 10, hash), new(@"runtimes\guard.dll", 0, hash)]);
        bool refused(ChildPayloadManifest manifest, bool requireChildFamily = true)
        {
            try { GuardRuntimeBundle.Validate(manifest, requireChildFamily); return false; }
            catch (InvalidDataException) { return true; }
        }
        check(!refused(valid), "Valid runtime manifest refused");
        // Each manifest breaks one rule of the valid one.
        foreach (var version in new[] { "01.2.0", "1.2.0-beta", "" })
            check(refused(valid with { Version = version }), "Non-canonical runtime version accepted: " + version);
        check(refused(valid with { Files = [] }), "Empty runtime manifest accepted");
        foreach (var path in new[] { @"C:\guard.dll", "/guard.dll", @"..\guard.dll", "lib/../../guard.dll", "CYTALIX.ChildGuard.EXE" })
            check(refused(valid with { Files = [.. valid.Files, new(path, 1, hash)] }), "Unsafe or duplicate runtime path accepted: " + path);
        check(refused(valid with { Files = [.. valid.Files, new("negative.dll", -1, hash)] }), "Negative runtime file size accepted");
        foreach (var sha in new[] { hash.ToLowerInvariant(), hash[..63], new string('G', 64) })
            check(refused(valid with { Files = [new("CYTALIX.ChildGuard.exe", 10, sha)] }), "Malformed runtime hash accepted");
        var library = valid with { Files = [valid.Files[1]] };
        check(refused(library) && !refused(library, false), "Child family executable requirement not applied as asked");
    }
}
