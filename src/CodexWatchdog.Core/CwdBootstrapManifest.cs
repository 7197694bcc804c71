/*
 * Immutable records for a bootstrap manifest: an envelope pairing the manifest with its hex
 * SHA-256, the manifest with its ordered component list, and each component's source, payload
 * hash, install path, permission, handler ids and dependency ids.
 */
namespace CodexWatchdog.Core;

public sealed record CwdBootstrapManifestEnvelope(
    CwdBootstrapManifest Manifest,
    string ManifestSha256);

public sealed record CwdBootstrapManifest(
    string ManifestId,
    string ManifestVersion,
    string ProductVersion,
    DateTimeOffset CreatedAt,
    IReadOnlyList<CwdBootstrapComponent> Components);

public sealed record CwdBootstrapComponent(
    string ComponentId,
    string Version,
    string TrustedSourceId,
    string SourceUri,
    string PayloadSha256,
    string InstallRelativePath,
    CwdBootstrapPermission Permission,
    string DetectionHandlerId,
    string InstallHandlerId,
    string UpgradeHandlerId,
    string RollbackHandlerId,
    string UninstallHandlerId,
    IReadOnlyList<string> DependencyIds);
