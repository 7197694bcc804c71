using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed record ToolPackageInstallResult(
    bool Succeeded,
    string Status,
    string Message,
    string InstallPath = "");

/// <summary>
/// Installs a store package as disabled. Every outcome, success or handled failure, appends one
/// ledger event; cancellation is rethrown and is not logged.
/// </summary>
public sealed class ToolPackageInstaller
{
    private readonly string _toolsRootDirectory;
    private readonly string _registryPath;
    private readonly string _ledgerPath;
    private readonly IToolPackageDownloader _downloader;

    public ToolPackageInstaller(
        string toolsRootDirectory,
        string registryPath,
        string ledgerPath,
        IToolPackageDownloader downloader)
    {
        _toolsRootDirectory = toolsRootDirectory;
        _registryPath = registryPath;
        _ledgerPath = ledgerPath;
        _downloader = downloader;
    }

    public async Task<ToolPackageInstallResult> InstallAsync(
        ToolStoreItem item,
        CancellationToken cancellationToken)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            // Id and version become folder names, so they are checked before any network or disk
            // work.
            if (!TryValidateItem(item, out var packageUri, out var validationMessage))
            {
                return WriteFailure(item, "invalid_store_item", validationMessage, stopwatch.ElapsedMilliseconds);
            }

            var packageBytes = await _downloader
                .DownloadAsync(packageUri!, cancellationToken)
                .ConfigureAwait(false);
            var actualSha = ComputeSha256(packageBytes);
            // Ordinal ignore-case because the computed hash is lowercase hex while the manifest
            // may use either case.
            if (!string.Equals(actualSha, item.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return WriteFailure(
                    item,
                    "sha_mismatch",
                    $"Package SHA256 mismatch. Expected {item.Sha256}, got {actualSha}.",
                    stopwatch.ElapsedMilliseconds);
            }

            var installDirectory = ResolveToolInstallDirectory(item);
            // Extract to a unique sibling folder first so a corrupt or unsafe archive never
            // touches the existing install.
            var stagingDirectory = installDirectory + ".staging-" + Guid.NewGuid().ToString("N");
            try
            {
                ExtractZipPackage(packageBytes, stagingDirectory);
                // The old version folder is deleted only after extraction succeeded; the move then
                // swaps the new one in.
                if (Directory.Exists(installDirectory))
                {
                    Directory.Delete(installDirectory, recursive: true);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(installDirectory)!);
                Directory.Move(stagingDirectory, installDirectory);
            }
            catch (InvalidDataException ex)
            {
                SafeDeleteDirectory(stagingDirectory);
                return WriteFailure(item, "invalid_zip", ex.Message, stopwatch.ElapsedMilliseconds);
            }
            catch (UnauthorizedAccessException ex)
            {
                SafeDeleteDirectory(stagingDirectory);
                return WriteFailure(item, "extract_failed", ex.Message, stopwatch.ElapsedMilliseconds);
            }
            catch (IOException ex) when (ex.Message.Contains("unsafe", StringComparison.OrdinalIgnoreCase))
            {
                SafeDeleteDirectory(stagingDirectory);
                return WriteFailure(item, "unsafe_zip_entry", ex.Message, stopwatch.ElapsedMilliseconds);
            }

            var record = new ToolInstallRecord(
                item.Id,
                item.Name,
                item.Version,
                item.Platform,
                installDirectory,
                item.Entry,
                Enabled: false,
                Verified: true,
                HealthStatus: "installed",
                InstalledAt: DateTimeOffset.Now);
            SaveInstallRecord(record);

            ToolUsageLedgerStore.Append(_ledgerPath, new ToolUsageEvent(
                DateTimeOffset.Now,
                item.Id,
                Action: "install",
                Result: "success",
                DurationMs: (int)Math.Min(int.MaxValue, stopwatch.ElapsedMilliseconds),
                EffectSummary: $"Installed {item.Name} {item.Version}; not enabled yet."));

            return new ToolPackageInstallResult(
                true,
                "installed",
                $"Installed {item.Name} {item.Version}.",
                installDirectory);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException)
        {
            return WriteFailure(item, "install_failed", ex.Message, stopwatch.ElapsedMilliseconds);
        }
    }

    private static bool TryValidateItem(
        ToolStoreItem item,
        out Uri? packageUri,
        out string message)
    {
        packageUri = null;
        if (!IsSafePathSegment(item.Id))
        {
            message = "Tool id is invalid.";
            return false;
        }

        if (!IsSafePathSegment(item.Version))
        {
            message = "Tool version is invalid.";
            return false;
        }

        // Only HTTPS on the one store host is accepted, matching the manifest client's rule.
        if (!Uri.TryCreate(item.PackageUrl, UriKind.Absolute, out var parsed) ||
            !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(parsed.Host, "tools.store.example", StringComparison.OrdinalIgnoreCase))
        {
            message = "Package URL must use the CWd verified Store host.";
            return false;
        }

        packageUri = parsed;
        // SHA-256 hex is exactly 64 characters (32 bytes).
        if (item.Sha256.Length != 64 || item.Sha256.Any(ch => !Uri.IsHexDigit(ch)))
        {
            message = "Package SHA256 is invalid.";
            return false;
        }

        message = "";
        return true;
    }

    /// <summary>
    /// Rejects empty, "." and "..", and any separator, so Path.Combine cannot climb out of the
    /// tools root.
    /// </summary>
    private static bool IsSafePathSegment(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               value is not "." and not ".." &&
               value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
               !value.Contains(Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
               !value.Contains(Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    private string ResolveToolInstallDirectory(ToolStoreItem item)
    {
        // Layout is root/id/version, so each version gets its own folder.
        return Path.GetFullPath(Path.Combine(_toolsRootDirectory, item.Id, item.Version));
    }

    private static void ExtractZipPackage(byte[] packageBytes, string destinationDirectory)
    {
        Directory.CreateDirectory(destinationDirectory);
        using var packageStream = new MemoryStream(packageBytes);
        using var archive = new ZipArchive(packageStream, ZipArchiveMode.Read);
        var destinationRoot = Path.GetFullPath(destinationDirectory);
        // Trailing separator stops a sibling such as "dest-other" from passing the prefix check.
        if (!destinationRoot.EndsWith(Path.DirectorySeparatorChar))
        {
            destinationRoot += Path.DirectorySeparatorChar;
        }

        foreach (var entry in archive.Entries)
        {
            var outputPath = Path.GetFullPath(Path.Combine(destinationDirectory, entry.FullName));
            // Entries like "../x" or absolute paths resolve outside the root and abort the whole
            // extraction.
            if (!outputPath.StartsWith(destinationRoot, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("unsafe zip entry: " + entry.FullName);
            }

            // An empty entry name marks a directory entry.
            if (string.IsNullOrWhiteSpace(entry.Name))
            {
                Directory.CreateDirectory(outputPath);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
            entry.ExtractToFile(outputPath, overwrite: true);
        }
    }

    /// <summary>
    /// Replaces any record with the same id (case-insensitive), so only one version per tool is
    /// kept, and keeps the list sorted by id.
    /// </summary>
    private void SaveInstallRecord(ToolInstallRecord record)
    {
        var registry = ToolRegistryStore.Load(_registryPath);
        var next = registry.Tools
            .Where(tool => !string.Equals(tool.Id, record.Id, StringComparison.OrdinalIgnoreCase))
            .Append(record)
            .OrderBy(tool => tool.Id, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        ToolRegistryStore.Save(_registryPath, new ToolInstallRegistry(next));
    }

    private ToolPackageInstallResult WriteFailure(
        ToolStoreItem item,
        string status,
        string message,
        long elapsedMs)
    {
        ToolUsageLedgerStore.Append(_ledgerPath, new ToolUsageEvent(
            DateTimeOffset.Now,
            item.Id,
            Action: "install",
            Result: "failed",
            DurationMs: (int)Math.Min(int.MaxValue, elapsedMs),
            EffectSummary: $"{status}: {message}"));
        return new ToolPackageInstallResult(false, status, message);
    }

    /// <summary>
    /// Lowercase hex, e.g. 64 chars such as "e3b0…".
    /// </summary>
    private static string ComputeSha256(byte[] bytes)
    {
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Best-effort cleanup; a leftover staging folder must not mask the original failure.
    /// </summary>
    private static void SafeDeleteDirectory(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
