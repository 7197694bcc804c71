using System.Security.Cryptography;
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

/// <summary>
/// Downloads (or copies, for a local feed) one update asset into the output folder and keeps it
/// only if its size and SHA-256 match the manifest; nothing is installed or run. A package that
/// does not match is deleted and the preparation throws.
/// </summary>
public static class UpdatePackagePreparer
{
    public static async Task<PreparedUpdatePackage> PrepareAsync(
        UpdateAsset asset,
        string version,
        string outputDirectory,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(asset.Url) || asset.Sha256.Length != 64 || !asset.Sha256.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException("The update asset has no URL or no valid SHA-256.");
        }

        Directory.CreateDirectory(outputDirectory);
        var fileName = Path.GetFileName(new Uri(new Uri("file:///"), asset.Url).LocalPath);
        var packagePath = Path.Combine(outputDirectory, string.IsNullOrWhiteSpace(fileName)
            ? $"CodexWatchdog-{version}-{asset.Platform}.{asset.PackageKind}"
            : fileName);
        await using (var source = await UpdateFeedClient.OpenReadAsync(asset.Url, cancellationToken))
        await using (var target = File.Create(packagePath))
        {
            await source.CopyToAsync(target, cancellationToken);
        }

        string sha256;
        long sizeBytes;
        await using (var stream = File.OpenRead(packagePath))
        {
            sizeBytes = stream.Length;
            sha256 = Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken)).ToLowerInvariant();
        }

        if ((asset.SizeBytes > 0 && asset.SizeBytes != sizeBytes) ||
            !string.Equals(sha256, asset.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(packagePath);
            throw new InvalidOperationException(
                $"Update package verification failed: expected {asset.Sha256} ({asset.SizeBytes} bytes), got {sha256} ({sizeBytes} bytes).");
        }

        var prepared = new PreparedUpdatePackage
        {
            Version = version,
            PackagePath = packagePath,
            MetadataPath = packagePath + ".prepared.json",
            Sha256 = sha256,
            SizeBytes = sizeBytes,
            Verified = true
        };
        await File.WriteAllTextAsync(prepared.MetadataPath, JsonSerializer.Serialize(prepared, WatchdogJson.Options), cancellationToken);
        return prepared;
    }
}
