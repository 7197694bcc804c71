/*
 * Defines treatment-loop rollback outcomes and a store that creates round packages, rolls them
 * back by operation id and checks ownership by path, operation and hash.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CodexWatchdog.Core;

public enum TreatmentLoopRollbackState
{
    NoChange,
    RolledBack,
    NeedsOwnerConfirmation,
    Failed,
}

public interface ITreatmentRoundPackageStore
{
    TreatmentRoundPackageResult Create(TreatmentRoundPackageRequest request);

    TreatmentRoundArtifactRollbackResult Rollback(string operationId);

    bool IsOwnedPackage(string packagePath, string operationId, string packageSha256);
}
