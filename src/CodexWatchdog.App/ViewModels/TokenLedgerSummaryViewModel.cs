/*
 * The token ledger as the widget and console show it: session coverage, the summed usage, the top
 * session, per-model usage, and the compact and grouped number formats every token text uses.
 */
using CodexWatchdog.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CodexWatchdog.App.ViewModels;

public sealed class TokenLedgerSummaryViewModel
{
    private const int ModelShareSnapshotSize = 3;

    public TokenLedgerSummaryViewModel(
        int sessionCount,
        int sessionWithTokenCount,
        TokenUsage totalUsage,
        string topSessionId,
        long topSessionTokens,
        string tokenCoverageText,
        IReadOnlyList<TokenModelUsageViewModel> modelUsages)
    {
        SessionCount = sessionCount;
        SessionsWithUsageCount = sessionWithTokenCount;
        Usage = totalUsage;
        TopSessionId = topSessionId;
        TopSessionTokens = topSessionTokens;
        TokenCoverageText = tokenCoverageText;
        ModelUsages = modelUsages;
    }

    public static TokenLedgerSummaryViewModel Empty { get; } = new(
        0, 0, TokenUsage.Zero, "", 0, "Source: no token_count events yet", Array.Empty<TokenModelUsageViewModel>());

    public int SessionCount { get; }
    public int SessionsWithUsageCount { get; }
    public TokenUsage Usage { get; }
    public string TopSessionId { get; }
    public long TopSessionTokens { get; }
    public string TokenCoverageText { get; }
    public IReadOnlyList<TokenModelUsageViewModel> ModelUsages { get; }
    public string CompactTotalText => FormatCompact(Usage.TotalTokens);
    public string TotalText => FormatNumber(Usage.TotalTokens);
    public string CoverageText => $"{SessionsWithUsageCount:N0}/{SessionCount:N0} sessions with token_count";

    /// <summary>
    /// The largest models by total tokens, each with its share of all model usage; the rest are
    /// folded into one row under otherLabel.
    /// </summary>
    public IReadOnlyList<TokenModelShareViewModel> CreateModelShareSnapshot(string otherLabel)
    {
        var total = ModelUsages.Sum(model => model.Usage.TotalTokens);
        if (total <= 0)
        {
            return Array.Empty<TokenModelShareViewModel>();
        }

        var ordered = ModelUsages.OrderByDescending(model => model.Usage.TotalTokens).ToArray();
        var shares = ordered
            .Take(ModelShareSnapshotSize)
            .Select(model => new TokenModelShareViewModel(model.ModelText, model.Usage, model.Usage.TotalTokens * 100d / total))
            .ToList();
        if (ordered.Length > ModelShareSnapshotSize)
        {
            var other = ordered.Skip(ModelShareSnapshotSize).Select(model => model.Usage).Aggregate(TokenUsage.Zero, TokenUsage.Add);
            shares.Add(new TokenModelShareViewModel(otherLabel, other, other.TotalTokens * 100d / total));
        }

        return shares;
    }

    /// <summary>1,234 becomes "1.2K", 2,500,000 "2.5M"; values under 1,000 stay whole.</summary>
    public static string FormatCompact(long value)
    {
        var magnitude = Math.Abs((double)value);
        return magnitude switch
        {
            >= 1_000_000_000d => (value / 1_000_000_000d).ToString("0.#", CultureInfo.InvariantCulture) + "B",
            >= 1_000_000d => (value / 1_000_000d).ToString("0.#", CultureInfo.InvariantCulture) + "M",
            >= 1_000d => (value / 1_000d).ToString("0.#", CultureInfo.InvariantCulture) + "K",
            _ => value.ToString(CultureInfo.InvariantCulture)
        };
    }

    public static string FormatNumber(long value) => value.ToString("N0", CultureInfo.InvariantCulture);
}
