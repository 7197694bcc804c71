/*
 * Immutable record naming one diagnostic package, its two hash strings and path.
 */
namespace CodexWatchdog.Core;

public sealed record CodexDiagnosticArtifact(
    string PackageId,
    string PackageSha256,
    string ArtifactSha256,
    string PackagePath);
