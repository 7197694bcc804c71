/*
 * Checks diagnostic evidence facts one at a time and rewrites unit and value into a canonical
 * form, then cuts a batch down to one fact per evidence id. TryNormalize is the only gate.
 * NormalizeConsistent runs every fact through it before grouping, so a rejected fact never reaches
 * the batch result.
 */
using System.Globalization;

namespace CodexWatchdog.Core;

/// <summary>
/// 判讀/Finding evidence 的單一 metadata-only 驗證／正規化邊界。候選：處置判讀所用的 Finding evidence；非：使用者 prompt、回答、原始 transcript。American English：treatment evidence policy。
/// </summary>
/// <remarks>展示、policy 與佈盒共用；禁止把各自 evidence 型別的 null/空白/未知語意默默不同解讀。</remarks>
public static class TreatmentEvidencePolicy
{
    /// <summary>
    /// The cap applies to the raw value before any parsing, so an over-long value fails even if it
    /// would normalize to something short.
    /// </summary>
    private const int MaxValueLength = 512;
    /// <summary>
    /// This limit is checked before duplicates are removed, so 33 entries fail even when few
    /// distinct ids remain.
    /// </summary>
    private const int MaxIdListCount = 32;

    /// <summary>若 evidence 合法，回傳單位與枚舉值 canonical 後的 immutable copy。候選：Finding evidence record；非：key/token/path/原始輸出。American English：valid Finding evidence。</summary>
    public static bool TryNormalize(FindingEvidenceFact fact, out FindingEvidenceFact normalized)
    {
        normalized = fact;
        if (fact is null ||
            !CwdTreatmentBoxProtocol.IsValidCorrelationId(fact.EvidenceId) ||
            !CwdTreatmentBoxProtocol.IsValidCorrelationId(fact.SourceId) ||
            !CwdTreatmentBoxProtocol.IsValidCorrelationId(fact.Field) ||
            fact.Quality is not (FindingEvidenceQuality.Exact or FindingEvidenceQuality.Observed) ||
            !string.Equals(fact.PrivacyBoundary, "metadata_only", StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(fact.Unit) ||
            string.IsNullOrWhiteSpace(fact.Value) ||
            fact.Value.Length > MaxValueLength)
        {
            return false;
        }

        var unit = fact.Unit.Trim().ToLowerInvariant();
        // The unit was trimmed and lowered first, so " Bytes " selects this case and is stored as
        // "bytes". NumberStyles.None accepts only digits: "-1" and " 5" fail, and "007" becomes
        // "7". Timestamps are reprinted in the round-trip "O" form with their offset. Units that
        // are not listed fail.
        var value = unit switch
        {
            "count" or "bytes" => long.TryParse(
                fact.Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var number) && number >= 0
                ? number.ToString(CultureInfo.InvariantCulture)
                : null,
            "timestamp" => DateTimeOffset.TryParse(
                fact.Value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var timestamp)
                ? timestamp.ToString("O", CultureInfo.InvariantCulture)
                : null,
            "state" => CwdTreatmentBoxProtocol.IsValidCorrelationId(fact.Value) ? fact.Value : null,
            "id_list" => NormalizeIdList(fact.Value),
            _ => null
        };
        if (value is null)
        {
            return false;
        }

        normalized = fact with { Value = value, Unit = unit };
        return true;
    }

    /// <summary>去重並剔除同 id 的矛盾 evidence；避免 denominator/UI 因前後 emit 不同而分歧。候選：一個或多個來源；非：false confidence change。American English：consistent evidence。</summary>
    public static IReadOnlyList<FindingEvidenceFact> NormalizeConsistent(IEnumerable<FindingEvidenceFact> facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Facts are grouped by id, ignoring case. A group survives only if all its members agree
        // exactly on source, field, value, unit, quality and boundary, so two different values for
        // one id drop that id entirely. In a surviving group the latest ObservedAt wins, and a
        // missing time ranks oldest.
        return facts
            .Select(fact => TryNormalize(fact, out var normalized) ? normalized : null)
            .OfType<FindingEvidenceFact>()
            .GroupBy(fact => fact.EvidenceId, StringComparer.OrdinalIgnoreCase)
            .Where(group => group.Select(fact => (
                fact.SourceId,
                fact.Field,
                fact.Value,
                fact.Unit,
                fact.Quality,
                fact.PrivacyBoundary)).Distinct().Count() == 1)
            .Select(group => group.OrderByDescending(fact => fact.ObservedAt ?? DateTimeOffset.MinValue).First())
            .OrderBy(fact => fact.EvidenceId, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>以逗號分隔的 correlation id 清單去重後回傳；任一 id 不合法或數量不符即回傳 null。American English：normalized id list。</summary>
    private static string? NormalizeIdList(string value)
    {
        // Empty pieces are dropped and the rest trimmed, so " a, ,b,a" yields a, b, a. If these
        // are valid ids, the result is "a,b" in first-seen order.
        var ids = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (ids.Length == 0 ||
            ids.Length > MaxIdListCount ||
            ids.Any(id => !CwdTreatmentBoxProtocol.IsValidCorrelationId(id)))
        {
            return null;
        }

        return string.Join(',', ids.Distinct(StringComparer.Ordinal));
    }
}
