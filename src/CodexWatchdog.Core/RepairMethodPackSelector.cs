/*
 * Picks the manifest methods that match any given finding ID or dimension, with all matching
 * case-insensitive.
 */
namespace CodexWatchdog.Core;

public static class RepairMethodPackSelector
{
	public static IReadOnlyList<RepairMethodDefinition> Select(
		RepairMethodPackManifest manifest,
		IEnumerable<string> findingIds,
		IEnumerable<string> findingDimensions)
	{
		ArgumentNullException.ThrowIfNull(manifest);

		// Finding IDs that fail the correlation-ID check are dropped, while dimensions are only
		// trimmed and dropped when blank.
		HashSet<string> ids = findingIds
			.Where(CwdTreatmentBoxProtocol.IsValidCorrelationId)
			.ToHashSet(StringComparer.OrdinalIgnoreCase);
		HashSet<string> dimensions = findingDimensions
			.Where(value => !string.IsNullOrWhiteSpace(value))
			.Select(value => value.Trim())
			.ToHashSet(StringComparer.OrdinalIgnoreCase);

		// Duplicate method IDs keep the first in manifest order, and at most 32 methods are
		// returned.
		return manifest.Methods
			.Where(method => CwdTreatmentBoxProtocol.IsValidCorrelationId(method.MethodId))
			.Where(method =>
				method.AppliesToFindingIds.Any(ids.Contains) ||
				method.AppliesToDimensions.Any(dimensions.Contains))
			.GroupBy(method => method.MethodId, StringComparer.OrdinalIgnoreCase)
			.Select(group => group.First())
			.Take(32)
			.ToArray();
	}
}
