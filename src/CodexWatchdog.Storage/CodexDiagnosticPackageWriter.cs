using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// Renders a diagnostic package as markdown: a short readable header, the evidence facts as a
/// table, and the whole package as JSON for the receiver to parse. The SHA-256 (lowercase hex) is
/// taken over the markdown's UTF-8 bytes.
/// </summary>
public static class CodexDiagnosticPackageWriter
{
    public static CodexDiagnosticPackageDocument Write(CodexDiagnosticPackage package)
    {
        var builder = new StringBuilder();
        builder.AppendLine("# LCwd Codex Diagnostic Package");
        builder.AppendLine();
        builder.AppendLine($"- Package: {package.PackageId}");
        builder.AppendLine($"- Protocol: {package.ProtocolVersion}");
        builder.AppendLine($"- Target: {package.TargetId}");
        builder.AppendLine($"- Attempt: {package.Attempt}");
        builder.AppendLine($"- Problem: {package.ProblemId} (rule {package.RuleVersion})");
        builder.AppendLine($"- Preliminary state: {package.PreliminaryState} ({package.ReasonCode})");
        builder.AppendLine($"- Classification: {package.ClassificationAuthority}");
        builder.AppendLine($"- Privacy: {package.PrivacyBoundary}");
        builder.AppendLine();
        builder.AppendLine("## Evidence");
        builder.AppendLine();
        builder.AppendLine("| Evidence | Source | Field | Value | Tier | Role | Observed |");
        builder.AppendLine("|---|---|---|---|---|---|---|");
        foreach (var fact in package.Evidence)
        {
            builder.AppendLine($"| {fact.EvidenceId} | {fact.SourceId} | {fact.FieldId} | {fact.Value} {fact.Unit} | {fact.Tier} | {fact.Role} | {fact.ObservedAt:O} |");
        }

        builder.AppendLine();
        builder.AppendLine("## Package");
        builder.AppendLine();
        builder.AppendLine("```json");
        builder.AppendLine(JsonSerializer.Serialize(package, WatchdogJson.Options));
        builder.AppendLine("```");
        var markdown = builder.ToString();
        var sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(markdown))).ToLowerInvariant();
        return new CodexDiagnosticPackageDocument(markdown, sha256);
    }
}
