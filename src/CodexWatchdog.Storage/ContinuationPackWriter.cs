using CodexWatchdog.Core;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace CodexWatchdog.Storage;

public static class ContinuationPackWriter
{
    public static string WriteMarkdown(EvidenceSnapshot snapshot, string overallStatus)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# Codex Continuation Pack");
        builder.AppendLine();
        builder.AppendLine($"- Overall Status: {overallStatus}");
        builder.AppendLine($"- Snapshot: {snapshot.SnapshotId}");
        builder.AppendLine($"- Collect Mode: {snapshot.CollectMode}");
        builder.AppendLine("- Safety: No raw session text is included.");
        builder.AppendLine();
        builder.AppendLine("## Carry Forward");
        builder.AppendLine("Use this pack to start a smaller Codex thread with the current health context and explicit safety boundaries.");
        builder.AppendLine();
        builder.AppendLine("## Findings To Preserve");

        if (snapshot.Findings.Length == 0)
        {
            builder.AppendLine("- none");
        }
        else
        {
            foreach (var finding in snapshot.Findings)
            {
                builder.AppendLine($"- {finding.FindingId}: {finding.Title} [{finding.Severity}]");
                builder.AppendLine($"  - Impact: {finding.Impact}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("## Boundaries");
        builder.AppendLine("- Do not copy raw JSONL session contents into the new thread.");
        builder.AppendLine("- Do not modify active Codex state files from this pack.");
        builder.AppendLine("- Ask Codex to continue from summarized findings, not hidden state.");
        AppendSessionResumeSafety(builder, snapshot.SessionResume);

        return builder.ToString();
    }

    private static void AppendSessionResumeSafety(StringBuilder builder, CodexSessionResumeEvidence? evidence)
    {
        if (evidence is null)
        {
            return;
        }

        builder.AppendLine();
        builder.AppendLine("## Session Resume Evidence");
        builder.AppendLine($"- SQLite State DB: {(evidence.HasStateDatabase ? "present" : "missing")}");
        builder.AppendLine($"- SQLite Providers: {FormatProviderCounts(evidence.SqliteProviderCounts)}");
        builder.AppendLine($"- JSONL Meta Providers: {FormatProviderCounts(evidence.JsonlProviderCounts)}");
        builder.AppendLine("- Repair rule: back up SQLite, repair only proven threads.model_provider drift, and do not edit JSONL body or mtime.");
    }

    private static string FormatProviderCounts(IReadOnlyList<ProviderIndexCount> providers)
    {
        if (providers.Count == 0)
        {
            return "none";
        }

        return string.Join(", ", providers.Select(provider => $"{provider.Provider}:{provider.ThreadCount}"));
    }
}
