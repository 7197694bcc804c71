/*
 * Immutable records report a package's path, SHA-256 hash and rollback status, and a rollback
 * attempt's outcome with its reason.
 */
namespace CodexWatchdog.Core;

public sealed record TreatmentRoundPackageResult(
    string PackagePath,
    string PackageSha256,
    string OperationId,
    string RollbackStatus);

public sealed record TreatmentRoundArtifactRollbackResult(
    string OperationId,
    bool RolledBack,
    string Status,
    string Reason);
