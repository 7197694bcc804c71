using System.Text;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// Builds the repair package handed to the BomLight repair lane: the target, the findings and the
/// repair methods from the method pack that apply to them, with their steps and limits. It holds
/// ids, titles and counts only, never session text.
/// </summary>
public static class RepairPackageWriter
{
    public static string WriteMarkdown(
        EvidenceSnapshot snapshot,
        string overallStatus,
        string targetId,
        RepairMethodPackManifest methodPack)
    {
        var methods = RepairMethodPackSelector.Select(
            methodPack,
            snapshot.Findings.Select(finding => finding.FindingId),
            snapshot.Findings.Select(finding => finding.Dimension));
        var builder = new StringBuilder();
        builder.AppendLine("# LCwd Repair Package");
        builder.AppendLine();
        builder.AppendLine($"- Target: {targetId}");
        builder.AppendLine($"- Overall Status: {overallStatus}");
        builder.AppendLine($"- Snapshot: {snapshot.SnapshotId}");
        builder.AppendLine($"- Created: {snapshot.CreatedAt:O}");
        builder.AppendLine($"- Method Pack: {methodPack.LatestVersion}");
        builder.AppendLine("- Safety: metadata only; no raw session text is included.");
        builder.AppendLine();
        builder.AppendLine("## Findings");
        if (snapshot.Findings.Length == 0)
        {
            builder.AppendLine("- none");
        }

        foreach (var finding in snapshot.Findings)
        {
            builder.AppendLine($"- {finding.FindingId}: {finding.Title} [{finding.Severity}, {finding.Dimension}]");
            builder.AppendLine($"  - Impact: {finding.Impact}");
        }

        builder.AppendLine();
        builder.AppendLine("## Recommended Methods");
        if (methods.Count == 0)
        {
            builder.AppendLine("- none");
        }

        foreach (var method in methods)
        {
            builder.AppendLine();
            builder.AppendLine($"### {method.MethodId}: {method.Title}");
            builder.AppendLine($"- Safety Level: {method.SafetyLevel}");
            builder.AppendLine($"- Owner Confirmation: {(method.RequiresOwnerConfirmation ? "required" : "not required")}");
            builder.AppendLine($"- Trigger: {method.Trigger}");
            builder.AppendLine($"- Handling: {method.Handling}");
            foreach (var step in method.Steps)
            {
                builder.AppendLine($"  1. {step}");
            }

            foreach (var item in method.DoNotDo)
            {
                builder.AppendLine($"- Do not: {item}");
            }
        }

        builder.AppendLine();
        builder.AppendLine("## Boundaries");
        builder.AppendLine("- Dry run first; report what would change before changing anything.");
        builder.AppendLine("- Do not run A3/A4/A5 actions or methods not listed here without the owner's confirmation.");
        builder.AppendLine("- Do not edit Codex session JSONL files or active state databases.");
        return builder.ToString();
    }
}
