/*
 * Writes a fixed set of skill files under a skills folder, and keeps a marked routing block
 * current in a global AGENTS.md and, when a project root is given, in a project AGENTS.md.
 * InstallOrUpdate resolves the home folder and passes each catalog definition to InstallSkill,
 * which compares any existing SKILL.md with freshly built markdown. AGENTS.md files go through
 * UpsertManagedAgentsBlock, which replaces the text between the start and end markers or appends
 * the block. A file is written only when its new text differs from the old.
 */
using System.Text;

namespace CodexWatchdog.Storage;

public sealed class FileSystemOptimizeSkillInstaller : IOptimizeSkillInstaller
{
    /// <summary>
    /// A SKILL.md counts as managed only if it holds this marker and its own name= tag, both of
    /// which BuildSkillMarkdown writes. Any other file is moved to a backup, not overwritten.
    /// </summary>
    private const string SkillMarker = "CWD_OPTIMIZE_SKILL";
    /// <summary>
    /// These markers bound the managed section of AGENTS.md, and text outside them survives every
    /// upsert. If either string changes, existing blocks are no longer found and a second block
    /// gets appended.
    /// </summary>
    private const string AgentsStart = "<!-- CWD_FREE_OPTIMIZE_SKILLS_START -->";
    private const string AgentsEnd = "<!-- CWD_FREE_OPTIMIZE_SKILLS_END -->";

    /// <summary>
    /// Skills are installed before either AGENTS.md is touched. One timestamp serves every backup
    /// in a run. For a null or whitespace project root, the project file is skipped, its path comes
    /// back empty and projectUpdated stays false.
    /// </summary>
    public OptimizeSkillInstallResult InstallOrUpdate(OptimizeSkillInstallRequest request)
    {
        var codexHome = ResolveCodexHome(request.CodexHomePath);
        var skillsRoot = Path.GetFullPath(request.SkillsRootPath ?? Path.Combine(codexHome, "skills"));
        var globalAgentsPath = Path.Combine(codexHome, "AGENTS.md");
        var timestamp = request.Timestamp ?? DateTimeOffset.Now;
        Directory.CreateDirectory(skillsRoot);

        var items = new List<OptimizeSkillInstallItem>();
        foreach (var definition in OptimizeSkillCatalog.Definitions)
        {
            items.Add(InstallSkill(skillsRoot, definition, timestamp));
        }

        var globalUpdated = UpsertManagedAgentsBlock(globalAgentsPath, BuildAgentsBlock(global: true));
        var projectUpdated = false;
        var projectAgentsPath = "";
        if (!string.IsNullOrWhiteSpace(request.ProjectRootPath))
        {
            projectAgentsPath = Path.Combine(Path.GetFullPath(request.ProjectRootPath), "AGENTS.md");
            projectUpdated = UpsertManagedAgentsBlock(projectAgentsPath, BuildAgentsBlock(global: false));
        }

        return new OptimizeSkillInstallResult(skillsRoot, globalAgentsPath, projectAgentsPath, items, globalUpdated, projectUpdated);
    }

    /// <summary>
    /// There are four outcomes. A missing folder is created (Installed). A managed file that is
    /// ordinally equal is left alone (AlreadyCurrent). A managed file that differs is overwritten
    /// (Updated). A folder without SKILL.md, or whose file lacks this skill's marker, falls through
    /// to the backup.
    /// </summary>
    private static OptimizeSkillInstallItem InstallSkill(string skillsRoot, OptimizeSkillDefinition definition, DateTimeOffset timestamp)
    {
        var skillDir = Path.Combine(skillsRoot, definition.Name);
        var skillPath = Path.Combine(skillDir, "SKILL.md");
        var nextMarkdown = BuildSkillMarkdown(definition);

        if (!Directory.Exists(skillDir))
        {
            Directory.CreateDirectory(skillDir);
            File.WriteAllText(skillPath, nextMarkdown, Encoding.UTF8);
            return new OptimizeSkillInstallItem(definition.Name, definition.Version, OptimizeSkillInstallState.Installed, skillDir);
        }

        if (File.Exists(skillPath))
        {
            var current = File.ReadAllText(skillPath, Encoding.UTF8);
            if (IsManagedSkill(current, definition.Name))
            {
                if (string.Equals(current, nextMarkdown, StringComparison.Ordinal))
                {
                    return new OptimizeSkillInstallItem(definition.Name, definition.Version, OptimizeSkillInstallState.AlreadyCurrent, skillDir);
                }

                File.WriteAllText(skillPath, nextMarkdown, Encoding.UTF8);
                return new OptimizeSkillInstallItem(definition.Name, definition.Version, OptimizeSkillInstallState.Updated, skillDir);
            }
        }

        // The whole folder, including any extra files, is moved aside before a fresh one is
        // created, so no existing content is deleted.
        var backupPath = BuildBackupPath(skillsRoot, definition.Name, timestamp);
        Directory.Move(skillDir, backupPath);
        Directory.CreateDirectory(skillDir);
        File.WriteAllText(skillPath, nextMarkdown, Encoding.UTF8);
        return new OptimizeSkillInstallItem(definition.Name, definition.Version, OptimizeSkillInstallState.ConflictBackedUp, skillDir, backupPath);
    }

    /// <summary>
    /// Both checks are ordinal substring tests anywhere in the text. Version is not checked here,
    /// so a version change shows up in the caller's full-text comparison instead.
    /// </summary>
    private static bool IsManagedSkill(string markdown, string name)
    {
        return markdown.Contains(SkillMarker, StringComparison.Ordinal) &&
               markdown.Contains($"name={name}", StringComparison.Ordinal);
    }

    /// <summary>
    /// The result is &lt;name&gt;.cwd-backup-&lt;yyyyMMdd-HHmmss&gt;. If that folder exists, -1, -2
    /// and so on are appended until a free name turns up.
    /// </summary>
    private static string BuildBackupPath(string skillsRoot, string name, DateTimeOffset timestamp)
    {
        var suffix = timestamp.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var baseBackup = Path.Combine(skillsRoot, $"{name}.cwd-backup-{suffix}");
        var candidate = baseBackup;
        var index = 1;
        while (Directory.Exists(candidate))
        {
            candidate = $"{baseBackup}-{index.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            index++;
        }

        return candidate;
    }

    /// <summary>
    /// The configured path wins, then CODEX_HOME, then .codex under the user profile.
    /// Whitespace-only values are skipped like null.
    /// </summary>
    private static string ResolveCodexHome(string? configured)
    {
        if (!string.IsNullOrWhiteSpace(configured)) return Path.GetFullPath(configured);
        var environment = Environment.GetEnvironmentVariable("CODEX_HOME");
        if (!string.IsNullOrWhiteSpace(environment)) return Path.GetFullPath(environment);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");
    }

    /// <summary>
    /// Any change to this template alters every generated file, so each managed skill reports
    /// Updated on the next run.
    /// </summary>
    private static string BuildSkillMarkdown(OptimizeSkillDefinition definition)
    {
        return
$@"---
name: {definition.Name}
description: {definition.Description}
---

<!-- {SkillMarker} name={definition.Name} version={definition.Version} -->

# {definition.Title}

{definition.Body}";
    }

    private static string BuildAgentsBlock(bool global)
    {
        var scope = global ? "global" : "project";
        var builder = new StringBuilder();
        builder.AppendLine(AgentsStart);
        builder.AppendLine($"# CodexWatchdog Free Optimize Skill Routing ({scope})");
        builder.AppendLine();
        builder.AppendLine("These rules install procedural skills only. They must not invoke BoM, CodeGraph, MCP servers, browser automation, external APIs, shell repair tools, or paid tool routes.");
        builder.AppendLine();
        builder.AppendLine("- Use `cwd-root-cause-debugging` for Codex/CWd failures, flashing chats, missing project conversations, repeated errors, or stalled work.");
        builder.AppendLine("- Use `cwd-verification-before-completion` before saying a repair, optimization, or risk reduction is complete.");
        builder.AppendLine("- Use `cwd-tdd-lite` when changing code, configuration logic, updater logic, login logic, or repair behavior.");
        builder.AppendLine("- Use `cwd-coding-guardrails` for compact, safe code edits and prompt/rule hygiene.");
        builder.AppendLine("- Use `cwd-project-memory-lite` when a project has recurring decisions, fixes, known traps, or handoff facts.");
        builder.AppendLine("- Use `cwd-context-handoff` when context is long, token pressure is high, or a repair chat needs a concise package.");
        builder.AppendLine("- Use `cwd-planning-with-files-lite` for multi-step work that needs a visible plan and progress ledger.");
        builder.AppendLine("- Use `cwd-large-project-token-slimming` for large repositories, slow Codex runs, or tasks that keep getting stuck.");
        builder.AppendLine(AgentsEnd);
        return builder.ToString();
    }

    private static bool UpsertManagedAgentsBlock(string path, string block)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var current = File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : "";
        var next = UpsertBlock(current, block);
        if (string.Equals(current, next, StringComparison.Ordinal)) return false;
        File.WriteAllText(path, next, Encoding.UTF8);
        return true;
    }

    /// <summary>
    /// Only the first occurrence of each marker is used. If just one marker exists, or the end
    /// marker comes before the start marker, the old text is kept and a new block is appended.
    /// </summary>
    private static string UpsertBlock(string current, string block)
    {
        var start = current.IndexOf(AgentsStart, StringComparison.Ordinal);
        var end = current.IndexOf(AgentsEnd, StringComparison.Ordinal);
        if (start >= 0 && end > start)
        {
            end += AgentsEnd.Length;
            var before = current[..start].TrimEnd();
            var after = current[end..].TrimStart();
            return JoinSections(before, block.TrimEnd(), after);
        }

        return JoinSections(current.TrimEnd(), block.TrimEnd());
    }

    /// <summary>
    /// Whitespace-only sections are dropped, and the remaining ones are joined by one blank line
    /// with a single trailing newline. Because of this, rerunning on unchanged input gives
    /// identical text and no write.
    /// </summary>
    private static string JoinSections(params string[] sections)
    {
        return string.Join(Environment.NewLine + Environment.NewLine, sections.Where(section => !string.IsNullOrWhiteSpace(section))) + Environment.NewLine;
    }
}
