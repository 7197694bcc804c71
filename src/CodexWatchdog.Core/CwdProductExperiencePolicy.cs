/*
 * Converts a problem adjudication result into display text and flags, refusing to show a verdict
 * once it is stale, and supplies the fixed brand, navigation and first-run defaults for the
 * product shell. Present normalises the state, reason, evidence ids and evidence quality in one
 * pass. Unknown feeds a synthetic result back through Present, so both paths share the same
 * formatting.
 */
namespace CodexWatchdog.Core;
public static class CwdProductExperiencePolicy
{
  public const string BrandName = "LCwd";
  public const string BrandExpansion = "Desktop Agent Toolkit";
  /// <summary>
  /// This order is the order PrimaryNavigation exposes; each item pairs a page with an English and
  /// a Chinese label, except LCopilot, which uses the same text for both.
  /// </summary>
  private static readonly IReadOnlyList<CwdNavigationItem> Navigation = new[] { new CwdNavigationItem(CwdPrimaryPage.Overview, "Overview", "概览"), new CwdNavigationItem(CwdPrimaryPage.Performance, "Performance", "性能"), new CwdNavigationItem(CwdPrimaryPage.Diagnostics, "Diagnostics", "诊断"), new CwdNavigationItem(CwdPrimaryPage.History, "History", "历史"), new CwdNavigationItem(CwdPrimaryPage.Settings, "Settings", "设置"), new CwdNavigationItem(CwdPrimaryPage.Lcopilot, "LCopilot", "LCopilot") };
  public static IReadOnlyList<CwdNavigationItem> PrimaryNavigation => Navigation;
  public static CwdProductAccessPresentation Access { get; } = new(true, false, true, true, true);
  public static CwdFirstRunPreferences DefaultFirstRunPreferences { get; } = new(true, true);
  public static CwdProblemPresentation Present(ProblemAdjudicationResult? result, DateTimeOffset evaluatedAt, IReadOnlyDictionary<string, ProblemEvidenceTier>? evidenceTiers = null)
  {
    if (result is null) return Unknown("adjudication_unavailable", evaluatedAt);
    // A result is stale when it has no timestamp, is more than five minutes older than
    // evaluatedAt, or lies more than five seconds ahead of it; e.g. evaluated at 10:00 and checked
    // at 10:06 gives six minutes, so it is stale and reported as Unknown with reason
    // adjudication_stale.
    var stale = result.EvaluatedAt == default || evaluatedAt - result.EvaluatedAt > TimeSpan.FromMinutes(5) || result.EvaluatedAt - evaluatedAt > TimeSpan.FromSeconds(5);
    // An undefined numeric state is replaced by Unknown so the returned state and its text agree.
    var state = stale || !Enum.IsDefined(result.State) ? ProblemAdjudicationState.Unknown : result.State;
    var reason = stale ? "adjudication_stale" : Blank(result.ReasonCode, "reason_unavailable");
    // Only the exact code baseline_insufficient, in any case, switches the text to Baseline
    // learning and sets the insufficient flag; stale results never match because their reason is
    // replaced first.
    var insufficient = string.Equals(reason, "baseline_insufficient", StringComparison.OrdinalIgnoreCase);
    var limitation = HasEvidenceLimitation(reason);
    var stateText = insufficient ? "Baseline learning" : StateText(state);
    // Age is null only for an untimestamped result; a result timed ahead of evaluatedAt reports
    // zero rather than a negative span.
    TimeSpan? age = result.EvaluatedAt == default ? null : evaluatedAt >= result.EvaluatedAt ? evaluatedAt - result.EvaluatedAt : TimeSpan.Zero;
    // Ids are trimmed before de-duplication, so " E1" and "e1" collapse to one entry, keeping the
    // first spelling met, then the list is sorted case-insensitively; a null list yields an empty
    // array.
    var evidenceIds = result.EvidenceIds?.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id, StringComparer.OrdinalIgnoreCase).ToArray() ?? [];
    var quality = ResolveEvidenceQuality(evidenceIds, evidenceTiers);
    return new(state, stateText, $"{reason}. Classification is evidence-bound and remains preliminary until independently verified.", Blank(result.ProblemId, "problem.unknown"), Blank(result.RuleVersion, "unknown"), reason, evidenceIds, age, quality.QualityText, quality.QualityDetail, insufficient, state == ProblemAdjudicationState.Confirmed, limitation);
  }
  /// <summary>
  /// The synthetic result's timestamp equals evaluatedAt, so it is never stale unless evaluatedAt
  /// itself is default, in which case the reason becomes adjudication_stale.
  /// </summary>
  public static CwdProblemPresentation Unknown(string reasonCode, DateTimeOffset evaluatedAt) => Present(new("problem.unknown", "unknown", ProblemAdjudicationState.Unknown, Blank(reasonCode, "adjudication_unavailable"), [], evaluatedAt), evaluatedAt, null);
  private static string StateText(ProblemAdjudicationState state) => state switch { ProblemAdjudicationState.NotDetected => "Not detected", ProblemAdjudicationState.Observed => "Observed", ProblemAdjudicationState.Pending => "Pending", ProblemAdjudicationState.Suspected => "Suspected", ProblemAdjudicationState.Confirmed => "Confirmed", ProblemAdjudicationState.Diagnosing => "Diagnosing", ProblemAdjudicationState.Verifying => "Verifying", ProblemAdjudicationState.Resolved => "Resolved", ProblemAdjudicationState.Unresolved => "Unresolved", _ => "Unknown" };
  private static readonly HashSet<string> EvidenceLimitationTerms = new(["conflict", "contradict", "excluded", "unavailable", "missing", "stale", "unsupported", "insufficient"], StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Splits the reason on underscores, hyphens and dots and flags it when any segment begins with a
  /// listed term; e.g. source_unavailable matches via unavailable, while data-notstale does not,
  /// because notstale only contains stale.
  /// </summary>
  private static bool HasEvidenceLimitation(string reasonCode) => reasonCode.Split(new[] { '_', '-', '.' }, StringSplitOptions.RemoveEmptyEntries).Any(term => EvidenceLimitationTerms.Any(limitation => term.StartsWith(limitation, StringComparison.OrdinalIgnoreCase)));
  private static (string QualityText, string QualityDetail) ResolveEvidenceQuality(IReadOnlyList<string> evidenceIds, IReadOnlyDictionary<string, ProblemEvidenceTier>? evidenceTiers)
  {
    const string unavailableText = "Unavailable";
    const string unavailableDetail = "Evidence quality was not retained by this snapshot; LCwd does not infer it.";
    if (evidenceTiers is null || evidenceIds.Count == 0) return (unavailableText, unavailableDetail);
    // Lookups use the dictionary's own key comparer against the trimmed ids; ids with no retained
    // tier are dropped, and tiers are de-duplicated and listed highest enum value first, so two
    // ids at one tier give a single name.
    var tiers = evidenceIds.Where(evidenceTiers.ContainsKey).Select(id => evidenceTiers[id]).Distinct().OrderByDescending(tier => tier).ToArray();
    return tiers.Length == 0 ? (unavailableText, unavailableDetail) : (string.Join(" + ", tiers), "Quality is shown only from retained evidence-tier metadata.");
  }
  private static string Blank(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
}
