using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;

namespace CytaLix.ChildGuard;

/// <summary>
/// The protected state folder: guard.json holds the GuardState, with the PIN only as its hash,
/// beside the DPAPI-protected Family files. Every file is written to a staged file with a protected
/// ACL and then moved into place, and a file that another identity than the writer, SYSTEM or
/// Administrators may open is refused.
/// </summary>
internal sealed class GuardStore
{
    internal static readonly string ProductionRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CYTALIX", "ChildGuard");
    /// <summary>
    /// The only files RemovePilotData deletes; guard.json goes last, so the parent record stays
    /// until the rest is gone.
    /// </summary>
    private static readonly string[] PilotFiles = ["family-device.bin", "family-policy.bin", "guard.json"];
    private readonly DirectoryInfo root;
    private readonly SecurityIdentifier writer;
    private readonly SecurityIdentifier[] trusted;
    private readonly Action<string> fault;

    /// <summary>
    /// The production store, written by Administrators (the installing parent) and SYSTEM (the
    /// service).
    /// </summary>
    internal GuardStore() : this(new DirectoryInfo(ProductionRoot), new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)) { }

    /// <summary>
    /// The fault hook is called at each step of a staged write, so a test can fail it at that step.
    /// </summary>
    internal GuardStore(DirectoryInfo root, SecurityIdentifier writer, Action<string>? fault = null)
    {
        this.root = root;
        this.writer = writer;
        trusted = [writer, new(WellKnownSidType.LocalSystemSid, null), new(WellKnownSidType.BuiltinAdministratorsSid, null)];
        this.fault = fault ?? (_ => { });
    }

    private string StatePath => Path.Combine(root.FullName, "guard.json");

    internal void PrepareFixture() => Secure();

    internal static void Validate(GuardState state)
    {
        // An unlock may reach at most five minutes past the last observed time, the length of one
        // PIN unlock.
        if (state.Schema != 1 || string.IsNullOrEmpty(state.ChildSid) || string.IsNullOrEmpty(state.ParentSid)
            || state.ChildSid == state.ParentSid || state.ChildProfileId is not { Length: 32 } || !state.ChildProfileId.All(char.IsAsciiLetterOrDigit)
            || !PinAuthority.ValidHash(state.PinHash) || state.FailedPins < 0
            || state.UnlockUntil - state.LastObservedUtc > TimeSpan.FromMinutes(5))
            throw new InvalidDataException("Invalid guard state");
    }

    /// <summary>
    /// A partial file fails with JsonException rather than reading as a fresh state.
    /// </summary>
    internal GuardState Read()
    {
        var data = ReadProtected(StatePath) ?? throw new FileNotFoundException("Guard state missing", StatePath);
        var state = JsonSerializer.Deserialize<GuardState>(data) ?? throw new InvalidDataException("Guard state missing");
        Validate(state);
        return state;
    }

    internal void Write(GuardState state)
    {
        Validate(state);
        Publish("guard.json", JsonSerializer.SerializeToUtf8Bytes(state), true);
    }

    /// <summary>
    /// Creates the protected folder and publishes the first state. An existing guard.json, even a
    /// partial one, is never replaced, so of two racing installers exactly one wins.
    /// </summary>
    internal void InitializeForInstallation(GuardState state)
    {
        Validate(state);
        Secure();
        Publish("guard.json", JsonSerializer.SerializeToUtf8Bytes(state), false);
    }

    /// <summary>
    /// Returns null when the file does not exist.
    /// </summary>
    internal byte[]? ReadFamilyFile(string name) => ReadProtected(Path.Combine(root.FullName, Inside(name)));

    /// <summary>
    /// With replace false an existing file is kept and IOException is thrown.
    /// </summary>
    internal void WriteFamilyFile(string name, byte[] data, bool replace) => Publish(Inside(name), data, replace);

    internal void RemovePilotData()
    {
        using var identity = WindowsIdentity.GetCurrent();
        if (identity.User?.Value != Read().ParentSid) throw new UnauthorizedAccessException("Only the recorded Windows parent may remove pilot data");
        foreach (var name in PilotFiles) File.Delete(Path.Combine(root.FullName, name));
    }

    private static string Inside(string name) =>
        name == Path.GetFileName(name) && name is not ("" or "." or "..") ? name : throw new ArgumentException("Guard file name leaves the protected folder");

    /// <summary>
    /// Creates the folder if needed and gives it a protected ACL, owned by the writer, with full
    /// control for the trusted identities alone.
    /// </summary>
    private void Secure()
    {
        root.Create();
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        security.SetOwner(writer);
        foreach (var identity in trusted)
            security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        root.SetAccessControl(security);
    }

    /// <summary>
    /// The ACL is read from the open handle, so the file checked is the file read. FileShare.Delete
    /// lets a concurrent Write replace the file while it is read.
    /// </summary>
    private byte[]? ReadProtected(string path)
    {
        FileStream stream;
        try { stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete); }
        catch (FileNotFoundException) { return null; }
        using (stream)
        {
            Check(stream);
            var data = new byte[stream.Length];
            stream.ReadExactly(data);
            return data;
        }
    }

    private void Check(FileStream stream)
    {
        foreach (FileSystemAccessRule rule in stream.GetAccessControl().GetAccessRules(true, true, typeof(SecurityIdentifier)))
            if (rule.AccessControlType == AccessControlType.Allow && !trusted.Contains(rule.IdentityReference))
                throw new UnauthorizedAccessException("Protected guard file is open to another identity");
    }

    /// <summary>
    /// Creates a staged file with a protected ACL, confirms that ACL on the open file before any
    /// data goes in, fills and flushes it, then moves it into place; a failure at any step leaves
    /// no staged file behind.
    /// </summary>
    private void Publish(string name, byte[] data, bool replace)
    {
        var stage = Path.Combine(root.FullName, name + "." + Guid.NewGuid().ToString("N") + ".stage");
        var security = new FileSecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (var identity in trusted)
            security.AddAccessRule(new FileSystemAccessRule(identity, FileSystemRights.FullControl, AccessControlType.Allow));
        try
        {
            using (var stream = new FileInfo(stage).Create(FileMode.CreateNew, FileSystemRights.Write | FileSystemRights.ReadPermissions,
                       FileShare.None, 4096, FileOptions.None, security))
            {
                fault("created");
                Check(stream);
                fault("secured");
                stream.Write(data);
                fault("written");
                stream.Flush(true);
                fault("flushed");
            }
            fault("before-publish");
            File.Move(stage, Path.Combine(root.FullName, name), replace);
        }
        finally { File.Delete(stage); }
    }
}
