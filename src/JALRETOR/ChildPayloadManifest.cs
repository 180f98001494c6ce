/*
 * Describes a versioned set of files with relative paths, sizes and SHA-256 hashes.
 */
namespace JALRETOR;

internal sealed record ChildPayloadFile(string RelativePath, long Size, string Sha256);
internal sealed record ChildPayloadManifest(string Version, IReadOnlyList<ChildPayloadFile> Files);
