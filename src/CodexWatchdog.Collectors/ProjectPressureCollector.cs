/*
 * Scans one project directory tree on disk and packages what it finds as a single
 * ProjectPressureEvidence record inside a CollectorOutput. CollectAsync drives a depth-first walk
 * from EnumerateFiles, tallying files with listed source extensions and their total size. It then
 * checks AGENTS.md, .codex/context-map.md and that map's age, and runs a code-graph tool probe.
 * Directories named in the ignore set are never entered; their names are recorded instead. Scan
 * errors become warnings rather than exceptions, and any warning turns the status from Ok to
 * Partial, with all work done synchronously before the returned task completes.
 */
using CodexWatchdog.Core;
using CodexWatchdog.Platform;
using CodexWatchdog.Storage;

namespace CodexWatchdog.Collectors;

public sealed class ProjectPressureCollector
{
    /// <summary>
    /// Directory names are matched case-insensitively at any depth. A match is not descended into,
    /// and its name is reported as a heavy directory, so a node_modules folder inside a subfolder
    /// still shows up.
    /// </summary>
    private static readonly HashSet<string> IgnoredHeavyDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git",
        ".vs",
        "bin",
        "obj",
        "node_modules",
        "dist",
        "build",
        "out",
        "output",
        "artifacts",
        "target",
        "coverage",
        "packages",
        ".wrangler"
    };

    /// <summary>
    /// Compared case-insensitively against FileInfo.Extension, which includes the leading dot, so
    /// Foo.CS counts and a file with no extension never does.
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
        ".html"
    };

    /// <summary>
    /// Inclusive age limit for the context map to count as fresh.
    /// </summary>
    private static readonly TimeSpan FreshContextMapWindow = TimeSpan.FromHours(24);

    private readonly string _projectPath;
    /// <summary>
    /// Passed unchanged to CodeGraphToolProbe.Probe; null is allowed.
    /// </summary>
    private readonly string? _pathEnvironment;

    public ProjectPressureCollector(string projectPath, string? pathEnvironment = null)
    {
        _projectPath = projectPath;
        _pathEnvironment = pathEnvironment;
    }

    public Task<CollectorOutput<ProjectPressureEvidence>> CollectAsync(CancellationToken cancellationToken)
    {
        var started = DateTimeOffset.Now;
        cancellationToken.ThrowIfCancellationRequested();

        // A missing project yields all-zero evidence with Missing status rather than an
        // exception.
        if (!Directory.Exists(_projectPath))
        {
            var emptyEvidence = new ProjectPressureEvidence(
                _projectPath,
                false,
                0,
                0,
                0,
                false,
                0,
                false,
                0,
                null,
                false,
                Array.Empty<ProjectHeavyDirectoryEvidence>(),
                new ProjectCodeGraphEvidence(false, string.Empty, string.Empty, false),
                Array.Empty<string>());
            return Task.FromResult(new CollectorOutput<ProjectPressureEvidence>(
                BuildResult(CollectorStatus.Missing, started, 0, Array.Empty<string>()),
                emptyEvidence));
        }

        // Existence is checked on the path as given, but from here on the full path is used, so a
        // relative path resolves against the current directory and the evidence reports the
        // absolute root.
        var projectRoot = Path.GetFullPath(_projectPath);
        var warnings = new List<string>();
        // The sorted set ignores case when deduplicating, so the output list is alphabetical and
        // each heavy name appears once however often it occurs in the tree.
        var heavyDirectories = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var directoryCount = 0;
        var sourceFileCount = 0;
        long sourceBytes = 0;

        // EnumerateFiles is lazy and fills warnings and heavyDirectories as it yields, so both are
        // complete only once this loop ends; the status check below depends on that order.
        foreach (var file in EnumerateFiles(projectRoot, heavyDirectories, warnings, cancellationToken))
        {
            directoryCount++;
            if (SourceExtensions.Contains(file.Extension))
            {
                sourceFileCount++;
                // Sizes are summed as a long, and a file whose length cannot be read adds 0 rather
                // than failing the scan.
                sourceBytes += SafeFileLength(file);
            }
        }

        var agentsPath = Path.Combine(projectRoot, "AGENTS.md");
        var contextMapPath = Path.Combine(projectRoot, ".codex", "context-map.md");
        var contextMapLastWriteTime = SafeLastWriteTime(contextMapPath);
        // Fresh means written no more than 24 hours ago: a map written 23 hours ago is fresh, one
        // written 25 hours ago is not, and a missing or unreadable map is never fresh.
        var hasFreshContextMap = contextMapLastWriteTime.HasValue &&
            DateTimeOffset.Now - contextMapLastWriteTime.Value <= FreshContextMapWindow;
        var codeGraphProbe = CodeGraphToolProbe.Probe(projectRoot, _pathEnvironment);
        var evidence = new ProjectPressureEvidence(
            projectRoot,
            true,
            directoryCount,
            sourceFileCount,
            sourceBytes,
            File.Exists(agentsPath),
            SafeFileLength(agentsPath),
            File.Exists(contextMapPath),
            SafeFileLength(contextMapPath),
            contextMapLastWriteTime,
            hasFreshContextMap,
            heavyDirectories.Select(static name => new ProjectHeavyDirectoryEvidence(name)).ToArray(),
            new ProjectCodeGraphEvidence(
                codeGraphProbe.IsAvailable,
                codeGraphProbe.ToolName,
                codeGraphProbe.Source,
                codeGraphProbe.HasProjectIndex),
            warnings);
        // Evidence is still returned when warnings exist; they only downgrade the status to
        // Partial, and the evidence count stays 1.
        var status = warnings.Count == 0 ? CollectorStatus.Ok : CollectorStatus.Partial;
        var evidenceCount = 1;
        return Task.FromResult(new CollectorOutput<ProjectPressureEvidence>(
            BuildResult(status, started, evidenceCount, warnings),
            evidence));
    }

    /// <summary>
    /// Iterative depth-first walk over an explicit stack, so deep trees do not grow the call stack;
    /// cancellation is checked before each directory is processed.
    /// </summary>
    private static IEnumerable<FileInfo> EnumerateFiles(
        string root,
        ISet<string> heavyDirectories,
        List<string> warnings,
        CancellationToken cancellationToken)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = pending.Pop();

            IEnumerable<string> childDirectories;
            try
            {
                childDirectories = Directory.EnumerateDirectories(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Because of this continue, a directory whose subfolders cannot be listed also
                // contributes none of its own files, and the warning names only the last path
                // segment.
                warnings.Add($"{Path.GetFileName(directory)}: directory scan skipped ({exception.GetType().Name})");
                continue;
            }

            foreach (var childDirectory in childDirectories)
            {
                var name = Path.GetFileName(childDirectory);
                if (IgnoredHeavyDirectoryNames.Contains(name))
                {
                    heavyDirectories.Add(name);
                    continue;
                }

                pending.Push(childDirectory);
            }

            IEnumerable<string> files;
            try
            {
                files = Directory.EnumerateFiles(directory);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                warnings.Add($"{Path.GetFileName(directory)}: file scan skipped ({exception.GetType().Name})");
                continue;
            }

            foreach (var file in files)
            {
                // Yields FileInfo objects without reading anything further; the size is read
                // later, and only for source files.
                yield return new FileInfo(file);
            }
        }
    }

    private static long SafeFileLength(string path)
    {
        return SafeFileLength(new FileInfo(path));
    }

    /// <summary>
    /// Both overloads return 0 for a missing file or for any exception raised while reading the
    /// length.
    /// </summary>
    private static long SafeFileLength(FileInfo file)
    {
        try
        {
            return file.Exists ? file.Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    private static DateTimeOffset? SafeLastWriteTime(string path)
    {
        try
        {
            // The last write time is read as local time and wrapped with the local offset; a
            // missing file or any error gives null.
            return File.Exists(path)
                ? new DateTimeOffset(File.GetLastWriteTime(path))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static CollectorResult BuildResult(
        CollectorStatus status,
        DateTimeOffset started,
        int evidenceCount,
        IReadOnlyList<string> warnings)
    {
        // The end time is taken here, so the reported span covers the whole scan; the collector id
        // is fixed.
        return new CollectorResult("project.pressure", status, started, DateTimeOffset.Now, evidenceCount, warnings);
    }
}
