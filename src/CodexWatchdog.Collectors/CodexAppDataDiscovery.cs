/*
 * Checks candidates in list order with Directory.Exists, so earlier entries win when several
 * folders exist.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public static class CodexAppDataDiscovery
{
    public static DiscoveryResult Discover(IReadOnlyList<string> candidates)
    {
        if (candidates.Count == 0)
        {
            // An empty list returns string.Empty and an empty array, because there is no
            // candidates[0] to fall back on.
            return new DiscoveryResult(string.Empty, false, Array.Empty<string>());
        }

        foreach (var candidate in candidates)
        {
            if (Directory.Exists(candidate))
            {
                return new DiscoveryResult(candidate, true, candidates);
            }
        }

        return new DiscoveryResult(candidates[0], false, candidates);
    }
}
