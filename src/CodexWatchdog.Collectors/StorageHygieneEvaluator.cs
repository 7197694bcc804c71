/*
 * Emits one F_CACHE_PRESSURE warning, with confidence 0.8, when the app data cache exceeds 500
 * MiB, and nothing otherwise.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public static class StorageHygieneEvaluator
{
    private const long CacheWarnBytes = 500L * 1024 * 1024;

    public static Finding[] Evaluate(AppDataStorageEvidence evidence)
    {
        // Exactly 500 MiB (524,288,000 bytes) gives no finding, and missing storage never does.
        if (!evidence.Exists || evidence.CacheBytes <= CacheWarnBytes)
        {
            return Array.Empty<Finding>();
        }

        return new[]
        {
            new Finding(
                "F_CACHE_PRESSURE",
                "Codex cache is large",
                FindingSeverity.Warning,
                "storage_hygiene",
                0.8,
                "Large Electron cache directories can increase storage pressure and slow recovery after crashes.")
        };
    }
}
