/*
 * Immutable record of a path, a found flag and candidate paths.
 */
namespace CodexWatchdog.Collectors;

public sealed record DiscoveryResult(string Path, bool Found, IReadOnlyList<string> Candidates);
