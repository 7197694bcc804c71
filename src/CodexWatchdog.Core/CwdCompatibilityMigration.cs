/*
 * Classifies an artifact left by an earlier product version as readable, dormant or unsupported.
 * Assess applies its checks in a fixed order: unknown product version first, then execution and
 * judgment kinds, then a schema check per kind. All three return paths set Preserve to true and
 * ResumeAutomatically to false, so only Disposition and Reason vary.
 */
namespace CodexWatchdog.Core;

public sealed record CwdCompatibilityMigrationAssessment(
    CwdLegacyArtifactDisposition Disposition,
    bool Preserve,
    bool ResumeAutomatically,
    string Reason);

public static class CwdCompatibilityMigrationPolicy
{
    public const string CompatibilityDataRootName = "CodexWatchdog";

    public const int CurrentSnapshotSchemaVersion = 17;

    private static readonly HashSet<string> ReadableProductVersions = new(
        new[] { "0.2.0", "0.2.1", "0.3.0", "0.3.1", "0.3.2", "0.3.3" },
        StringComparer.Ordinal);

    public static CwdCompatibilityMigrationAssessment Assess(
        string productVersion,
        CwdLegacyArtifactKind kind,
        int schemaVersion)
    {
        // Ordinal matching needs an exact string. Because this check runs before the kind check,
        // an ActiveExecution from an unlisted version comes back Unsupported, not
        // PreservedDormant.
        if (!ReadableProductVersions.Contains(productVersion))
        {
            return new CwdCompatibilityMigrationAssessment(
                CwdLegacyArtifactDisposition.Unsupported,
                Preserve: true,
                ResumeAutomatically: false,
                "legacy_version_unsupported");
        }

        if (kind is CwdLegacyArtifactKind.ActiveExecution
            or CwdLegacyArtifactKind.JudgmentEvent
            or CwdLegacyArtifactKind.JudgmentRecovery)
        {
            return new CwdCompatibilityMigrationAssessment(
                CwdLegacyArtifactDisposition.PreservedDormant,
                Preserve: true,
                ResumeAutomatically: false,
                "legacy_execution_dormant");
        }

        // Snapshot history needs schema 16 or 17. Configuration, feedback queue and action history
        // accept any non-negative schema. Every other kind falls to false; for example,
        // SnapshotHistory with schema 15 yields legacy_schema_unsupported.
        var compatible = kind switch
        {
            CwdLegacyArtifactKind.SnapshotHistory => IsReadableSnapshotSchema(schemaVersion),
            CwdLegacyArtifactKind.Configuration
                or CwdLegacyArtifactKind.FeedbackQueue
                or CwdLegacyArtifactKind.ActionHistory => schemaVersion >= 0,
            _ => false
        };

        return new CwdCompatibilityMigrationAssessment(
            compatible
                ? CwdLegacyArtifactDisposition.Readable
                : CwdLegacyArtifactDisposition.Unsupported,
            Preserve: true,
            ResumeAutomatically: false,
            compatible ? "legacy_data_readable" : "legacy_schema_unsupported");
    }

    /// <summary>
    /// Accepts exactly the current constant and 16. Raising the constant drops the old current
    /// value unless it is added here.
    /// </summary>
    public static bool IsReadableSnapshotSchema(int schemaVersion) =>
        schemaVersion is CurrentSnapshotSchemaVersion or 16;
}
