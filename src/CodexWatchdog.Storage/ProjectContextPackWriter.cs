/*
 * Builds a Markdown summary of a project directory from file paths, sizes and marker files,
 * without any file contents. WriteMarkdown resolves the root and walks the tree twice: once for
 * matching source files and once for skipped directory names. It then asks CodeGraphToolProbe
 * about the root and passes one shared StringBuilder through the section writers in a fixed order,
 * which is the order of headings in the output. Most writers append a heading, their lines and a
 * blank line. A missing root gives empty file and directory lists, so most sections print their
 * empty-case text.
 */
namespace CodexWatchdog.Storage;

public static class ProjectContextPackWriter
{
    /// <summary>
    /// Directory names pruned from both walks at any depth, compared case-insensitively so BIN and
    /// bin are both skipped.
    /// </summary>
    private static readonly HashSet<string> IgnoredDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git",
        ".vs",
        "bin",
        "obj",
        "node_modules",
        "dist",
        "build",
        "out",
        "target",
        "coverage",
        "packages",
    };

    /// <summary>
    /// Extensions include the leading dot, as FileInfo.Extension returns them, and decide which
    /// files enter the pack; a file with no extension has an empty Extension and is never included.
    /// </summary>
    private static readonly HashSet<string> SourceExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".cs",
        ".csproj",
        ".sln",
        ".slnx",
        ".axaml",
        ".md",
        ".json",
        ".toml",
        ".yml",
        ".yaml",
        ".ps1",
        ".ts",
        ".tsx",
        ".js",
        ".jsx",
        ".css",
        ".html",
    };

    public static string WriteMarkdown(string projectPath, string? pathEnvironment = null)
    {
        // Resolving to a full path makes the Project line absolute and gives RelativePath and
        // RankFile a fixed base.
        var root = Path.GetFullPath(projectPath);
        // Materialized once so every section below reads the same snapshot instead of walking the
        // tree again.
        var files = Directory.Exists(root)
            ? EnumerateProjectFiles(root).ToArray()
            : [];
        var ignored = Directory.Exists(root)
            ? EnumerateIgnoredDirectories(root).ToArray()
            : [];
        // The probe runs even when the root does not exist, and pathEnvironment is passed through
        // unchanged.
        var codeGraph = CodeGraphToolProbe.Probe(root, pathEnvironment);
        var builder = new System.Text.StringBuilder();
        builder.AppendLine("# Low-Token Project Pack");
        builder.AppendLine();
        builder.AppendLine($"- Project: {root}");
        builder.AppendLine($"- Generated At: {DateTimeOffset.Now:O}");
        builder.AppendLine("- Safety: No raw source file contents are included.");
        builder.AppendLine("- Goal: let Codex continue construction from maps, ledgers, and targeted reads instead of rescanning the whole project.");
        builder.AppendLine();
        WriteMemoryFiles(builder, root);
        WriteProjectSignals(builder, root, files);
        WriteIgnoredDirectories(builder, ignored);
        WriteCodeGraphIntegration(builder, codeGraph);
        WriteRecommendedReadingOrder(builder, root, files);
        WriteCandidateFiles(builder, root, files);
        WriteSuggestedCommands(builder, root);
        WriteOperatingPrompt(builder);
        return builder.ToString();
    }

    private static void WriteCodeGraphIntegration(System.Text.StringBuilder builder, CodeGraphToolStatus status)
    {
        builder.AppendLine("## CodeGraph Integration");
        // With no tool available the section points to the rg fallback and returns before printing
        // any path or index lines.
        if (!status.IsAvailable)
        {
            builder.AppendLine("- Detected: none");
            builder.AppendLine("- Fallback: rg + .codex/context-map.md + targeted file reads.");
            builder.AppendLine();
            return;
        }

        builder.AppendLine($"- Detected: {status.ToolName}");
        builder.AppendLine($"- Source: {status.Source}");
        // ToolPath may be blank even when a tool is detected, so the Path line is optional.
        if (!string.IsNullOrWhiteSpace(status.ToolPath))
        {
            builder.AppendLine($"- Path: {status.ToolPath}");
        }

        builder.AppendLine(status.HasProjectIndex ? "- Project index: present" : "- Project index: not detected yet");
        builder.AppendLine("- Prefer codegraph queries before broad file reads.");
        builder.AppendLine("- Use graph answers to choose focused files, then verify with rg and targeted reads.");
        builder.AppendLine();
    }

    /// <summary>
    /// Depth-first walk with an explicit stack instead of recursion. A directory whose listing
    /// throws IOException or UnauthorizedAccessException is skipped whole, including its own files,
    /// and the walk continues with the rest. Results come in stack order, not alphabetical order.
    /// </summary>
    private static IEnumerable<FileInfo> EnumerateProjectFiles(string root)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var directory = stack.Pop();
            IEnumerable<string>? children;
            try
            {
                children = Directory.EnumerateDirectories(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var child in children)
            {
                var name = Path.GetFileName(child);
                // Pruning happens before the push, so nothing under an ignored directory is ever
                // visited.
                if (!IgnoredDirectoryNames.Contains(name))
                {
                    stack.Push(child);
                }
            }

            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var path in files)
            {
                var file = new FileInfo(path);
                if (SourceExtensions.Contains(file.Extension))
                {
                    yield return file;
                }
            }
        }
    }

    /// <summary>
    /// Reports which ignored names occur anywhere in the tree, each only once: with bin under two
    /// projects, found.Add returns false the second time and a single bin is yielded. It never
    /// descends into an ignored directory, so an ignored name nested inside another one is not
    /// reported.
    /// </summary>
    private static IEnumerable<string> EnumerateIgnoredDirectories(string root)
    {
        var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var directory = stack.Pop();
            IEnumerable<string> children;
            try
            {
                children = Directory.EnumerateDirectories(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var child in children)
            {
                var name = Path.GetFileName(child);
                if (!IgnoredDirectoryNames.Contains(name))
                {
                    stack.Push(child);
                }
                else if (found.Add(name))
                {
                    yield return name;
                }
            }
        }
    }

    private static void WriteMemoryFiles(System.Text.StringBuilder builder, string root)
    {
        builder.AppendLine("## Project Memory");
        string[] files =
        [
            ".codex/context-map.md",
            ".codex/read-ledger.md",
            ".codex/decision-log.md",
            ".codex/command-notes.md",
            "AGENTS.md"
        ];
        foreach (var relativePath in files)
        {
            // Paths keep forward slashes for the output and are converted to the platform
            // separator only for the existence check.
            var path = Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
            builder.AppendLine(File.Exists(path) ? $"- present: {relativePath}" : $"- missing: {relativePath}");
        }

        builder.AppendLine();
    }

    private static void WriteProjectSignals(System.Text.StringBuilder builder, string root, IReadOnlyList<FileInfo> files)
    {
        builder.AppendLine("## Project Signals");
        // Signals are sorted by full path and capped at 20 entries.
        var signals = files
            .Where(file => IsProjectSignal(file.Name))
            .OrderBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
            .Take(20)
            .ToArray();
        if (signals.Length == 0)
        {
            builder.AppendLine("- none detected");
        }
        else
        {
            foreach (var file in signals)
            {
                builder.AppendLine($"- {RelativePath(root, file.FullName)}");
            }
        }

        builder.AppendLine();
    }

    private static void WriteIgnoredDirectories(System.Text.StringBuilder builder, IReadOnlyList<string> ignored)
    {
        builder.AppendLine("## Ignored Heavy Directories");
        if (ignored.Count == 0)
        {
            builder.AppendLine("- none detected");
        }
        else
        {
            // Sorted here because the walk yields names in stack order.
            foreach (var name in ignored.Order(StringComparer.OrdinalIgnoreCase))
            {
                builder.AppendLine($"- {name}");
            }
        }

        builder.AppendLine();
    }

    private static void WriteRecommendedReadingOrder(System.Text.StringBuilder builder, string root, IReadOnlyList<FileInfo> files)
    {
        builder.AppendLine("## Recommended Reading Order");
        // Memory files appear only when present, since ExistingRelativePath returns an empty
        // string otherwise. The Where below drops those empty entries along with a missing
        // solution. The solution is the first .sln or .slnx in walk order, while src/ and tests/
        // are listed without checking that they exist.
        string[] entryPoints =
        [
            ExistingRelativePath(root, ".codex/context-map.md"),
            ExistingRelativePath(root, ".codex/read-ledger.md"),
            ExistingRelativePath(root, ".codex/decision-log.md"),
            ExistingRelativePath(root, "AGENTS.md"),
            files.FirstOrDefault(file => file.Extension is ".sln" or ".slnx") is { } solution ? RelativePath(root, solution.FullName) : "",
            "src/",
            "tests/"
        ];
        foreach (var entry in entryPoints.Where(value => !string.IsNullOrWhiteSpace(value)))
        {
            builder.AppendLine($"- {entry}");
        }

        builder.AppendLine();
    }

    private static void WriteCandidateFiles(System.Text.StringBuilder builder, string root, IReadOnlyList<FileInfo> files)
    {
        builder.AppendLine("## Candidate Files");
        // Files are ordered by RankFile bucket, then by full path, and the first 60 are listed
        // with their size in bytes. For example, a .csproj (rank 0) precedes any .codex note (rank
        // 1), which precedes files under src (rank 2).
        var candidates = files
            .OrderBy(file => RankFile(file))
            .ThenBy(file => file.FullName, StringComparer.OrdinalIgnoreCase)
            .Take(60)
            .ToArray();
        if (candidates.Length == 0)
        {
            builder.AppendLine("- none detected");
        }
        else
        {
            foreach (var file in candidates)
            {
                builder.AppendLine($"- {RelativePath(root, file.FullName)} ({file.Length} bytes)");
            }
        }

        builder.AppendLine();
    }

    private static void WriteSuggestedCommands(System.Text.StringBuilder builder, string root)
    {
        builder.AppendLine("## Suggested Commands");
        // Only the root's top level is searched for .sln or .slnx here, unlike the recursive walk
        // behind the reading order, so a solution in a subdirectory yields the rg commands.
        if (Directory.Exists(root) && (Directory.EnumerateFiles(root, "*.slnx").Any() || Directory.EnumerateFiles(root, "*.sln").Any()))
        {
            builder.AppendLine("- dotnet test <solution> --nologo");
            builder.AppendLine("- dotnet build <solution> --nologo");
        }
        else
        {
            builder.AppendLine("- rg --files");
            builder.AppendLine("- rg \"<symbol>\" <focused-path>");
        }

        builder.AppendLine();
    }

    private static void WriteOperatingPrompt(System.Text.StringBuilder builder)
    {
        // This is the last section, so it ends without the trailing blank line the others add.
        builder.AppendLine("## Low-Token Operating Prompt");
        builder.AppendLine("- Start from the project memory files before reading source files.");
        builder.AppendLine("- Search with rg before opening files.");
        builder.AppendLine("- Read only the files needed for the current change.");
        builder.AppendLine("- Keep a short read ledger when a finding prevents rediscovery.");
        builder.AppendLine("- Do not paste raw generated logs or session JSONL into chat.");
    }

    /// <summary>
    /// Suffix checks are case-insensitive, so App.SLN counts, while package.json and AGENTS.md must
    /// match the whole name.
    /// </summary>
    private static bool IsProjectSignal(string fileName)
    {
        return fileName.EndsWith(".sln", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".slnx", StringComparison.OrdinalIgnoreCase)
            || fileName.EndsWith(".csproj", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "package.json", StringComparison.OrdinalIgnoreCase)
            || string.Equals(fileName, "AGENTS.md", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Lower rank sorts first. Backslashes become slashes so the substring tests work on Windows
    /// paths: C:\repo\src\App\Foo.cs becomes C:/repo/src/App/Foo.cs, contains /src/, and ranks 2.
    /// The tests scan the full path, so a segment above the root also counts; a root at
    /// /work/src/app puts every non-signal, non-.codex file in rank 2.
    /// </summary>
    private static int RankFile(FileInfo file)
    {
        if (IsProjectSignal(file.Name))
        {
            return 0;
        }

        var path = file.FullName.Replace('\\', '/');
        if (path.Contains("/.codex/", StringComparison.OrdinalIgnoreCase))
        {
            return 1;
        }

        if (path.Contains("/src/", StringComparison.OrdinalIgnoreCase))
        {
            return 2;
        }

        if (path.Contains("/tests/", StringComparison.OrdinalIgnoreCase))
        {
            return 3;
        }

        return 4;
    }

    private static string RelativePath(string root, string path)
    {
        // Forward slashes keep the output the same across platforms.
        return Path.GetRelativePath(root, path).Replace('\\', '/');
    }

    private static string ExistingRelativePath(string root, string relativePath)
    {
        // Returns relativePath unchanged, with its forward slashes, when the file exists, and an
        // empty string as the missing marker otherwise.
        var path = Path.Combine(root, relativePath.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(path) ? relativePath : "";
    }
}
