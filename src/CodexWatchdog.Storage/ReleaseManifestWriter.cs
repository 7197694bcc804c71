using System.Security.Cryptography;
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed record ReleaseManifestWriteRequest
{
    public string Product { get; init; } = "CodexWatchdog";
    public string CurrentVersion { get; init; } = "";
    public string CandidateVersion { get; init; } = "";
    public string Channel { get; init; } = "stable";
    public string Platform { get; init; } = "windows";
    public string PackagePath { get; init; } = "";
    public string ManifestPath { get; init; } = "";
    public string LedgerPath { get; init; } = "";
    public string ReleaseNotes { get; init; } = "";
    public bool OwnerConfirmed { get; init; }
    public bool MajorChange { get; init; }
    public string OptimizeSkillLibraryVersion { get; init; } = "";
    public bool OptimizeSkillLibraryReviewed { get; init; }
}

/// <summary>
/// Publishes one release candidate: hashes the package, writes the update manifest that names it
/// (the asset URL is the package file name, resolved beside the manifest by the feed client; a
/// major change is marked mandatory) and appends a line to the release ledger. Nothing is written
/// without the owner's confirmation.
/// </summary>
public static class ReleaseManifestWriter
{
    public static ReleaseManifestWriteResult Write(ReleaseManifestWriteRequest request)
    {
        if (!request.OwnerConfirmed)
        {
            throw new UnauthorizedAccessException("Owner confirmation is required before writing a release manifest.");
        }

        if (!File.Exists(request.PackagePath))
        {
            throw new FileNotFoundException("Release package was not found.", request.PackagePath);
        }

        string sha256;
        long sizeBytes;
        using (var stream = File.OpenRead(request.PackagePath))
        {
            sizeBytes = stream.Length;
            sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }

        var manifest = new UpdateManifest
        {
            Product = request.Product,
            Channel = request.Channel,
            LatestVersion = request.CandidateVersion,
            ReleaseNotes = request.ReleaseNotes,
            Mandatory = request.MajorChange,
            Assets =
            [
                new UpdateAsset
                {
                    Platform = request.Platform,
                    PackageKind = Path.GetExtension(request.PackagePath).TrimStart('.').ToLowerInvariant() is { Length: > 0 } kind ? kind : "zip",
                    Url = Path.GetFileName(request.PackagePath),
                    Sha256 = sha256,
                    SizeBytes = sizeBytes
                }
            ]
        };
        CreateParent(request.ManifestPath);
        File.WriteAllText(request.ManifestPath, JsonSerializer.Serialize(manifest, WatchdogJson.Options));

        var entry = new ReleaseLedgerEntry
        {
            Product = request.Product,
            CurrentVersion = request.CurrentVersion,
            CandidateVersion = request.CandidateVersion,
            Channel = request.Channel,
            Platform = request.Platform,
            PackagePath = Path.GetFullPath(request.PackagePath),
            ManifestPath = Path.GetFullPath(request.ManifestPath),
            Sha256 = sha256,
            SizeBytes = sizeBytes,
            OptimizeSkillLibraryVersion = request.OptimizeSkillLibraryVersion,
            OptimizeSkillLibraryReviewed = request.OptimizeSkillLibraryReviewed,
            OwnerConfirmed = true
        };
        CreateParent(request.LedgerPath);
        File.AppendAllText(request.LedgerPath, JsonSerializer.Serialize(entry, WatchdogJson.Options) + Environment.NewLine);

        return new ReleaseManifestWriteResult
        {
            CurrentVersion = entry.CurrentVersion,
            CandidateVersion = entry.CandidateVersion,
            ManifestPath = entry.ManifestPath,
            LedgerPath = Path.GetFullPath(request.LedgerPath),
            Sha256 = sha256,
            SizeBytes = sizeBytes,
            OptimizeSkillLibraryVersion = entry.OptimizeSkillLibraryVersion,
            OptimizeSkillLibraryReviewed = entry.OptimizeSkillLibraryReviewed
        };
    }

    private static void CreateParent(string path)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
    }
}
