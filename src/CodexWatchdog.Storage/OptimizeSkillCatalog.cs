/*
 * Holds the fixed list of eight procedural skill definitions that the installer turns into
 * SKILL.md files, one folder per Name. Every definition shares the catalog Version and carries a
 * description, a title and a markdown body of numbered steps. The bodies are instructions for a
 * reader and contain nothing that is executed. The installer walks Definitions in list order. The
 * routing block it writes into AGENTS.md names these same eight skills by their Name values, but
 * that list is separate text, so adding, renaming or removing a skill here needs the matching line
 * changed there.
 */
namespace CodexWatchdog.Storage;

/// <summary>
/// The class is static and holds no mutable state. The list is built once when the type is first
/// used and is exposed read-only, so every caller sees the same instances in the same order.
/// </summary>
public static class OptimizeSkillCatalog
{
    /// <summary>
    /// This single version is shared by all entries and is embedded in each generated marker
    /// comment. Raising it changes the markdown of every managed skill, so the next install reports
    /// each one as Updated. The installer never compares versions directly, only whole file text,
    /// so an edit to a body or description without a version change is still picked up and
    /// rewritten.
    /// </summary>
    public const string Version = "0.3.5";

    /// <summary>
    /// Each Name becomes a folder under the skills root and also the name= tag that marks its file
    /// as managed. Names must therefore be unique and usable as path segments. With a duplicate,
    /// both entries would write the same file in turn and report Updated on every run. Bodies are
    /// raw string literals, so indentation up to the closing quotes is removed and embedded
    /// backticks or quotes need no escaping. Each body ends without a trailing newline, which
    /// carries through to the end of the generated file.
    /// </summary>
    public static IReadOnlyList<OptimizeSkillDefinition> Definitions { get; } =
    [
        new OptimizeSkillDefinition(
            Name: "cwd-root-cause-debugging",
            Version: Version,
            Description: "CodexWatchdog root-cause debugging flow. Use when diagnosing ChatGPT Desktop/CWd failures, disappeared project conversations, chats that exist but do not load, flashing content panels, repeated errors, stalled work, or any request to reduce risk before repair. Pure Free Optimize procedure with no paid dependency.",
            Title: "Root-Cause Debugging",
            Body:
"""
Use a cause-first sequence.

1. Name the visible symptom in one sentence.
2. Separate evidence layers: UI symptom, app log, SQLite/index state, JSONL/session file state, configuration/provider state, and recent user action.
3. Decide which layer actually explains the symptom before proposing a fix.
4. Prefer the narrowest reversible repair plan.
5. State what must be backed up before any mutation.
6. State what would prove the fix worked.

Do not execute repairs from this skill. If evidence is missing, ask for or point to the missing evidence instead of inventing it.
"""),
        new OptimizeSkillDefinition(
            Name: "cwd-verification-before-completion",
            Version: Version,
            Description: "CodexWatchdog verification-before-completion flow. Use before claiming a repair, optimization, release, upgrade, UI fix, login fix, token fix, or risk reduction is complete. Pure Free Optimize procedure with no paid dependency.",
            Title: "Verification Before Completion",
            Body:
"""
Before saying work is complete, produce a verification note.

1. List the exact claim being made.
2. List the evidence that directly supports it.
3. List what was not verified.
4. If risk was reduced, say which observed condition changed. If no condition changed, say it is only a mitigation.
5. Keep the final answer honest: complete, mitigated, blocked, or needs owner test.

Do not mark a high-risk state as fixed only because guidance was installed. Guidance can reduce operating risk; only fresh evidence can clear the underlying health finding.
"""),
        new OptimizeSkillDefinition(
            Name: "cwd-tdd-lite",
            Version: Version,
            Description: "CodexWatchdog lightweight TDD discipline. Use when changing CWd/Codex-related code, configuration behavior, update behavior, login behavior, token accounting, or repair logic. Pure Free Optimize procedure with no paid dependency.",
            Title: "TDD Lite",
            Body:
"""
Use a small test-first loop.

1. Write down the expected behavior in one testable sentence.
2. Identify the smallest test or check that would fail without the change.
3. Implement only enough to satisfy that behavior.
4. Add one edge check for the most likely regression.
5. Report the behavior covered and the remaining gap.

If there is no test harness available, write a manual verification checklist instead of pretending coverage exists.
"""),
        new OptimizeSkillDefinition(
            Name: "cwd-coding-guardrails",
            Version: Version,
            Description: "CodexWatchdog coding guardrails for safe compact edits. Use when editing code, prompts, AGENTS.md rules, release manifests, installers, or UI text in CWd/Codex maintenance. Pure Free Optimize procedure with no paid dependency.",
            Title: "Coding Guardrails",
            Body:
"""
Keep changes small and explainable.

1. Preserve user data, identity, login state, and entitlement state.
2. Preserve legacy account and plan fields without granting different capabilities.
3. All product capabilities are free; external tools still require verified packages and explicit installation.
4. Prefer additive compatibility over destructive cleanup.
5. Avoid broad refactors while fixing a narrow bug.
6. When changing UI text, keep it concrete and owner-facing.

If a requested change could mutate Codex sessions, SQLite, JSONL, credentials, tokens, or profiles, stop and require explicit owner approval for that mutation.
"""),
        new OptimizeSkillDefinition(
            Name: "cwd-project-memory-lite",
            Version: Version,
            Description: "CodexWatchdog project memory lite. Use when a CWd/Codex project has repeated decisions, known bugs, owner preferences, release boundaries, or prior repair facts that should not be rediscovered. Pure Free Optimize procedure with no paid dependency.",
            Title: "Project Memory Lite",
            Body:
"""
Maintain durable memory as short facts.

1. Capture only facts that prevent future rediscovery: owner decision, release boundary, known root cause, verified workaround, or forbidden action.
2. Keep each fact dated and one line when possible.
3. Separate verified facts from assumptions.
4. Do not store secrets, raw prompts, private content, cookies, tokens, or personal data.
5. When resuming work, check the memory facts before proposing a new route.

Memory should make the next repair safer and shorter, not become a hidden second spec.
"""),
        new OptimizeSkillDefinition(
            Name: "cwd-context-handoff",
            Version: Version,
            Description: "CodexWatchdog context handoff flow. Use when a Codex conversation is long, token pressure is high, a repair chat needs a concise package, or work must continue in another chat without losing state. Pure Free Optimize procedure with no paid dependency.",
            Title: "Context Handoff",
            Body:
"""
Build a concise handoff.

1. State the current goal.
2. State the latest verified status.
3. List changed files or affected surfaces.
4. List decisions and constraints the next chat must preserve.
5. List exact next actions.
6. List what must not be touched.

Keep handoff content sanitized. Do not include secrets, cookies, tokens, private raw logs, or unrelated source dumps.
"""),
        new OptimizeSkillDefinition(
            Name: "cwd-planning-with-files-lite",
            Version: Version,
            Description: "CodexWatchdog planning-with-files lite. Use for multi-step CWd/Codex work, release preparation, upgrade preparation, UI overhaul, platform support, or owner-visible phased construction. Pure Free Optimize procedure with no paid dependency.",
            Title: "Planning With Files Lite",
            Body:
"""
Use a visible plan for multi-step work.

1. Define the phase objective in one sentence.
2. Split work into small checkable steps.
3. Mark only one step as active.
4. Record blockers and owner-test requirements.
5. Close the phase only when verification evidence exists.

A plan is not completion evidence. Completion requires a verified state or an explicit owner deferral.
"""),
        new OptimizeSkillDefinition(
            Name: "cwd-large-project-token-slimming",
            Version: Version,
            Description: "CodexWatchdog large-project token slimming flow. Use when a project is large, Codex is slow or stuck, token usage is high, source files are numerous, or the owner asks to reduce Codex pressure without paid capabilities. Pure Free Optimize procedure with no paid dependency.",
            Title: "Large-Project Token Slimming",
            Body:
"""
Reduce context pressure without external tools.

1. Work from summaries, ledgers, and narrow file lists before reading broad source.
2. Prefer one focused slice over many unrelated fixes.
3. Keep active context to the current failing behavior, the smallest relevant code path, and the verification command or manual check.
4. Move long conclusions into a handoff or memory fact.
5. Treat archiving as a last resort because it can stop ongoing construction.

This skill reduces operating pressure. It does not delete user data, archive chats, clean sessions, or run repair tools.
""")
    ];
}

/// <summary>
/// An immutable positional record whose value equality compares all five strings. Name and Version
/// are also copied into each install result item. Title becomes the level-one heading placed right
/// after the marker comment, while Description goes into the front matter.
/// </summary>
public sealed record OptimizeSkillDefinition(
    string Name,
    string Version,
    string Description,
    string Title,
    string Body);
