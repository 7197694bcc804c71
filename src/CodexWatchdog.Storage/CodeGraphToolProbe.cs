/*
 * Reports whether a code-graph tool can be used for a project. A command found on the search path
 * takes precedence. Otherwise a recognized index folder or file under the project root gives a
 * project-local status. With neither, the status is unavailable and its strings are empty.
 * HasProjectIndex is reported whichever way the tool was found.
 */
namespace CodexWatchdog.Storage;

public sealed record CodeGraphToolStatus(
    bool IsAvailable,
    string ToolName,
    string ToolPath,
    string Source,
    bool HasProjectIndex);

public static class CodeGraphToolProbe
{
    private static readonly string[] CommandNames = ["codegraph", "cgc", "ops-codegraph-tool"];
    private static readonly string[] WindowsExtensions = [".exe", ".cmd", ".bat"];

    public static CodeGraphToolStatus Probe(string projectPath, string? pathEnvironment = null)
    {
        var root = Path.GetFullPath(projectPath);
        var hasProjectIndex = HasProjectIndex(root);
        // A null argument falls back to the process PATH, and an unset PATH becomes empty, which
        // FindCommand treats as no match.
        var command = FindCommand(pathEnvironment ?? Environment.GetEnvironmentVariable("PATH") ?? "");
        if (command is not null)
            return new CodeGraphToolStatus(true, command.Value.Name, command.Value.Path, "PATH", hasProjectIndex);

        if (!hasProjectIndex)
            return new CodeGraphToolStatus(false, "", "", "", false);

        return new CodeGraphToolStatus(true, "project-local-index", "", "project", true);
    }

    private static bool HasProjectIndex(string root)
    {
        return Directory.Exists(Path.Combine(root, ".codegraph")) ||
               Directory.Exists(Path.Combine(root, ".cgc")) ||
               File.Exists(Path.Combine(root, "codegraph.json")) ||
               File.Exists(Path.Combine(root, ".codegraph.json")) ||
               File.Exists(Path.Combine(root, "cgc.toml"));
    }

    private static (string Name, string Path)? FindCommand(string pathEnvironment)
    {
        if (string.IsNullOrWhiteSpace(pathEnvironment))
            return null;

        // Directories are tried in path order and, within each directory, names in CommandNames
        // order. An earlier directory therefore wins even with a name listed later, such as cgc
        // over a codegraph further along the path.
        foreach (var directory in pathEnvironment.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            foreach (var command in CommandNames)
            {
                foreach (var candidate in CandidatePaths(directory, command))
                {
                    if (File.Exists(candidate))
                        return (command, candidate);
                }
            }
        }

        return null;
    }

    private static IEnumerable<string> CandidatePaths(string directory, string command)
    {
        // The bare name is tried first, and the Windows extensions are probed on every platform,
        // for example codegraph, then codegraph.exe, codegraph.cmd and codegraph.bat.
        yield return Path.Combine(directory, command);
        foreach (var extension in WindowsExtensions)
            yield return Path.Combine(directory, command + extension);
    }
}
