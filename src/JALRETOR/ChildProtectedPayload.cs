using System.Security.Cryptography;

namespace JALRETOR;

/// <summary>
/// Checks an installed payload of one kind against its manifest: the kind's executable must be
/// listed, and every listed file under the root must have its size and SHA-256.
/// </summary>
internal sealed record ChildProtectedPayload(ChildPayloadKind Kind)
{
    internal void Verify(string root, ChildPayloadManifest manifest)
    {
        var executable = Kind == ChildPayloadKind.GuardPilot ? "CYTALIX.ChildGuard.exe" : throw new NotSupportedException("Unknown child payload kind");
        if (!manifest.Files.Any(file => file.RelativePath == executable))
            throw new InvalidDataException("Payload executable is not listed");
        foreach (var file in manifest.Files)
        {
            var found = new FileInfo(Path.Combine(root, file.RelativePath));
            if (!found.Exists || found.Length != file.Size
                || Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(found.FullName))) != file.Sha256)
                throw new InvalidDataException("Payload file does not match its manifest: " + file.RelativePath);
        }
    }
}
