/*
 * Matches diagnostic findings against a fixed table of known situations. For each situation that
 * is hit, it reports which evidence was seen, which required evidence is still absent and which of
 * its repair methods the given method pack offers. Evidence first passes through
 * TreatmentEvidencePolicy.NormalizeConsistent, so invalid or self-contradicting facts count as
 * absent. Every result is tagged preliminary_not_fact, and the table's order fixes the output
 * order.
 */
namespace CodexWatchdog.Core;

/// <summary>觀察情境選擇；規則只使用 metadata Finding evidence，且不把候選方法當成事實。候選：本機/觸發器判讀；非：直接修復授權。American English：visible observed situation。</summary>
public static class TreatmentSituationCatalog
{
    /// <summary>情境規則版本。American English：rule version.</summary>
    public const string RuleVersion = "2026.07.17.1";

    /// <summary>依 Finding 與方法包選出初步情境；結果僅為 preliminary，非事實。American English：select situations.</summary>
    public static IReadOnlyList<TreatmentSituationAssessment> Select(IEnumerable<Finding> findings, RepairMethodPackManifest methodPack)
    {
        ArgumentNullException.ThrowIfNull(findings);
        ArgumentNullException.ThrowIfNull(methodPack);

        // A finding with an invalid id is ignored entirely, together with any evidence it carries.
        var validFindings = findings
            .Where(finding => CwdTreatmentBoxProtocol.IsValidCorrelationId(finding.FindingId))
            .ToArray();
        // Only pack methods whose ids pass the id check can be offered, and later lookups ignore
        // case.
        var availableMethodIds = methodPack.Methods
            .Where(method => CwdTreatmentBoxProtocol.IsValidCorrelationId(method.MethodId))
            .Select(method => method.MethodId)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var assessments = new List<TreatmentSituationAssessment>();
        foreach (var definition in Definitions)
        {
            // A situation applies when any of its finding ids matches, ignoring case. A situation
            // with no match produces no entry at all.
            var matched = validFindings
                .Where(finding => definition.AppliesToFindingIds.Contains(finding.FindingId, StringComparer.OrdinalIgnoreCase))
                .ToArray();
            if (matched.Length == 0)
            {
                continue;
            }

            // Evidence is pooled only from this situation's matched findings, and a null evidence
            // list is read as empty. The listed ids can include extras beyond the required ones.
            var evidenceIds = TreatmentEvidencePolicy
                .NormalizeConsistent(matched.SelectMany(finding => finding.Evidence ?? []))
                .Select(fact => fact.EvidenceId)
                .Order(StringComparer.Ordinal)
                .ToArray();
            // The membership test ignores case, so EV.SESSION.MAX_BYTES satisfies
            // ev.session.max_bytes.
            var evidenceSet = evidenceIds.ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Example: a session_pressure match whose only valid fact is ev.session.file_count
            // leaves ev.session.max_bytes missing.
            var missingEvidenceIds = definition.RequiredEvidenceIds
                .Where(id => !evidenceSet.Contains(id))
                .Order(StringComparer.Ordinal)
                .ToArray();
            // Keeps the definition's order and drops any method the pack lacks.
            var candidateMethodIds = definition.CandidateMethodIds
                .Where(availableMethodIds.Contains)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();

            // The last argument is true only when nothing required is missing and at least one
            // candidate method remains. For example, session_pressure with both its facts present
            // still reports false if the pack lacks codex.project.low_token_mode.
            assessments.Add(new TreatmentSituationAssessment(
                definition.SituationId,
                definition.RuleVersion,
                definition.Title,
                "preliminary_not_fact",
                matched.Select(finding => finding.FindingId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
                evidenceIds,
                missingEvidenceIds,
                candidateMethodIds,
                missingEvidenceIds.Length == 0 && candidateMethodIds.Length != 0));
        }

        // The result is empty, never null, when no finding matches any definition.
        return assessments;
    }

    /// <summary>已知情境定義。American English：situation definitions.</summary>
    public static IReadOnlyList<TreatmentSituationDefinition> Definitions { get; } =
    [
        new TreatmentSituationDefinition(
            "situation.session_pressure",
            RuleVersion,
            "Large session pressure",
            ["F_SESSION_BLOAT", "F_PROJECT_PRESSURE_RISING"],
            ["ev.session.file_count", "ev.session.max_bytes"],
            ["codex.project.low_token_mode"]),
        new TreatmentSituationDefinition(
            "situation.provider_index_drift",
            RuleVersion,
            "Session provider index drift",
            ["F_SESSION_RESUME_PROVIDER_DRIFT", "F_SESSION_PROVIDER_INDEX_DRIFT"],
            ["ev.resume.sqlite_thread_count", "ev.resume.missing_provider_count", "ev.config.provider_count"],
            ["codex.session.provider_index_drift"]),
        new TreatmentSituationDefinition(
            "situation.visibility_index_gap",
            RuleVersion,
            "Session visibility index gap",
            ["F_SESSION_VISIBILITY_INDEX_GAP"],
            ["ev.resume.sqlite_thread_count", "ev.resume.jsonl_session_meta_count", "ev.resume.visibility_gap"],
            ["codex.session.visibility_index_gap"]),
        new TreatmentSituationDefinition(
            "situation.cybersecurity_policy_pause",
            RuleVersion,
            "Cybersecurity policy pause",
            ["F_CYBERSECURITY_POLICY_PAUSE"],
            ["ev.diagnostics.cyber_policy_signal_count"],
            ["codex.policy.cybersecurity_pause"]),
        new TreatmentSituationDefinition(
            "situation.visible_repair_channel",
            RuleVersion,
            "Visible repair channel unavailable",
            ["F_BOM_TARGET_MISSING", "F_BOM_TARGET_ARCHIVED"],
            ["ev.bom.target_state"],
            ["codex.visible_repair_channel"])
    ];
}

/// <summary>發行通道的更新清單。American English：update manifest.</summary>
public sealed record UpdateManifest
{
    /// <summary>產品識別；非：裝置名稱。American English：product identity.</summary>
    public string Product { get; init; } = "CodexWatchdog";

    /// <summary>發行 channel；非：commit 或 branch。American English：release channel.</summary>
    public string Channel { get; init; } = "stable";

    /// <summary>新版本；非：installer revision。American English：latest version.</summary>
    public string LatestVersion { get; init; } = "";

    /// <summary>公開 release notes；非：診斷資料。American English：release notes.</summary>
    public string ReleaseNotes { get; init; } = "";

    /// <summary>是否強制套用；非：繞過 restore。American English：mandatory update.</summary>
    public bool Mandatory { get; init; }

    /// <summary>平台資產；非：任意 URL。American English：platform assets.</summary>
    public UpdateAsset[] Assets { get; init; } = [];
}

/// <summary>單一平台更新資產；URL 與 SHA-256 皆來自本產品發行通道。American English：platform asset.</summary>
public sealed record UpdateAsset
{
    /// <summary>支援的 OS/CPU 平台；非：其他平台 fallback。American English：target platform.</summary>
    public string Platform { get; init; } = "";

    /// <summary>zip 或 autoupdate 套件；非:任意可執行檔。American English：package kind.</summary>
    public string PackageKind { get; init; } = "zip";

    /// <summary>發行資產 URL；非授權繞過。American English：asset URL.</summary>
    public string Url { get; init; } = "";

    /// <summary>完整檔案 SHA-256；非安裝前檢查。American English：artifact SHA-256.</summary>
    public string Sha256 { get; init; } = "";

    /// <summary>檔案大小 bytes；非版本號。American English：artifact size.</summary>
    public long SizeBytes { get; init; }
}
