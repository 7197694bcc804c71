/*
 * Builds two markdown documents as plain strings for the owner to read. Neither method takes
 * input, writes a file or edits an AGENTS.md. The first is guidance meant to be pasted in by hand,
 * and the second lists proposed metadata counters while declaring itself unapproved and unapplied.
 * Both use StringBuilder.AppendLine, so line endings follow Environment.NewLine on the running
 * platform.
 */
using System.Text;

namespace CodexWatchdog.Storage;

/// <summary>
/// The class has no fields, so its methods can be called in any order and always return the same
/// text.
/// </summary>
public static class ProbePlanWriter
{
    /// <summary>
    /// The text is a title followed by Purpose, Suggested Guidance and Acceptance sections. Two
    /// back-to-back blank AppendLine calls leave two empty lines under the Suggested Guidance
    /// heading. The text carries neither of the installer's start and end markers. If it is pasted
    /// into an AGENTS.md, that upsert treats it as outside text and keeps it unchanged.
    /// </summary>
    public static string WriteAgentsGuidanceMarkdown()
    {
        var builder = new StringBuilder();
        builder.AppendLine("# CodexWatchdog AGENTS.md Probe Guidance");
        builder.AppendLine();
        builder.AppendLine("Owner installs this manually. LCwd does not edit any AGENTS.md file automatically.");
        builder.AppendLine();
        builder.AppendLine("## Purpose");
        builder.AppendLine();
        builder.AppendLine("Add lightweight, metadata only markers that help LCwd cross-check context pressure, configuration anomaly, resume risk, and repair-readiness signals.");
        builder.AppendLine();
        builder.AppendLine("## Suggested Guidance");
        builder.AppendLine();
        builder.AppendLine();
        builder.AppendLine("- Report context pressure as counts, thresholds, and warning categories only.");
        builder.AppendLine("- Report configuration anomaly as provider/profile/mode mismatch categories only.");
        builder.AppendLine("- Report repair-relevant blockers as tool names, status codes, and owner-approval state only.");
        builder.AppendLine("- Do not record prompts, responses, source bodies, secrets, credentials, authentication artifacts, or raw logs.");
        builder.AppendLine("- Prefer cross-checkable metadata: timestamps, collector ids, confidence levels, counts, and safe status labels.");
        builder.AppendLine();
        builder.AppendLine("## Acceptance");
        builder.AppendLine();
        builder.AppendLine("- The owner reviews the text before placing it into a global or project AGENTS.md.");
        builder.AppendLine("- The guidance may be removed without breaking LCwd collection.");
        builder.AppendLine("- Any future stronger probe must be represented as an owner-approved manifest first.");
        return builder.ToString();
    }

    /// <summary>
    /// The owner_approved and applies_patch lines are written as literal false values in key: value
    /// form, whatever the table proposes. The counters form a markdown table with a header row and
    /// a separator row, and each row's third cell states the collection limit for that counter. A
    /// new counter needs one more pipe-delimited row with exactly three cells to keep the table
    /// intact.
    /// </summary>
    public static string WriteSourceProbeManifestMarkdown()
    {
        var builder = new StringBuilder();
        builder.AppendLine("# CodexWatchdog Source Probe Manifest");
        builder.AppendLine();
        builder.AppendLine("owner_approved: false");
        builder.AppendLine("applies_patch: false");
        builder.AppendLine("No patch is applied automatically. This manifest is an owner-reviewed plan for future source-level metadata probes.");
        builder.AppendLine();
        builder.AppendLine("## Privacy Boundary");
        builder.AppendLine();
        builder.AppendLine("- Metadata only.");
        builder.AppendLine("- No prompt or response bodies.");
        builder.AppendLine("- No raw log lines, source bodies, credentials, authentication material, or secret-bearing fields.");
        builder.AppendLine("- Values are aggregate counts, booleans, timestamps, status labels, and mismatch categories.");
        builder.AppendLine();
        builder.AppendLine("## Proposed Counters");
        builder.AppendLine();
        builder.AppendLine("| Probe | Signal | Collection Boundary |");
        builder.AppendLine("| --- | --- | --- |");
        builder.AppendLine("| account_switch_count | Frequent account/profile changes that correlate with degraded continuity. | Count only; no identity value. |");
        builder.AppendLine("| thread_resume_failure_count | Resume failures, including provider/config mismatch loops. | Count and status category only. |");
        builder.AppendLine("| model_provider_drift_count | SQLite/JSONL/config provider mismatch, such as stale provider indexes. | Count and provider category only. |");
        builder.AppendLine("| conversation_missing_index_count | Thread listed in one layer but unavailable in another layer. | Count and layer names only. |");
        builder.AppendLine("| repair_bootstrap_blocked_count | Owner gate, visible-window, or target validation blocks. | Count and block reason category only. |");
        builder.AppendLine("| conversation_liveness_state | Unknown, Observing, Active, ResultAvailable, or Stalled for one exact registered treatment target. | Status, bounded age buckets, and SHA-256 target/thread fingerprints only. Unknown must remain Unknown. |");
        builder.AppendLine("| conversation_stalled_recovery_count | Verified exact-target stop/continue outcomes for stalled treatment rounds. | Count, stable result code, timestamps, and target/thread fingerprints only; no conversation text. |");
        builder.AppendLine("| context_pressure_warning_count | High context or project-size pressure signals. | Count and threshold bucket only. |");
        builder.AppendLine();
        builder.AppendLine("## Owner Review Steps");
        builder.AppendLine();
        builder.AppendLine("1. Review this manifest and choose which probes are acceptable.");
        builder.AppendLine("2. Back up the target source tree before any patch.");
        builder.AppendLine("3. Apply only the selected metadata counters.");
        builder.AppendLine("4. Verify that exported evidence contains no raw user content or secret-bearing material.");
        return builder.ToString();
    }
}
