/*
 * A record of an update package that has been prepared but not applied, with its paths, hash, size
 * and verification flag.
 */
namespace CodexWatchdog.Core;

public sealed record PreparedUpdatePackage
{
    public string Version { get; init; } = "";
    public string PackagePath { get; init; } = "";
    public string MetadataPath { get; init; } = "";
    public string Sha256 { get; init; } = "";
    public long SizeBytes { get; init; }
    public bool Verified { get; init; }
    public string ApplyBoundary { get; init; } = "Prepared only. LCwd does not replace running files automatically.";
}
