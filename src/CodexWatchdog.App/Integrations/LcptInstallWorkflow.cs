/*
 * Downloads, verifies, unpacks and installs an LCpt release bundle inside a cache directory.
 * InstallAsync asks the catalog for a release, validates its metadata, and downloads only after
 * the confirm callback agrees. It then checks the archive size and hash, extracts into a fresh
 * staging folder, requires three bundle files, checks the payload hash and passes the folder to
 * the installer. Expected failures come back as LcptInstallResult reasons rather than exceptions,
 * and the staging folder is removed afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CodexWatchdog.App.Integrations;

/// Immutable release record. The screen can disclose metadata before the user consents;
/// a download occurs only inside the confirmed install flow.
public sealed record LcptRelease(string Version, Uri ArchiveUrl, long ArchiveSize,
    string ArchiveSha256, string PayloadSha256);
public sealed record LcptInstallResult(bool Success, string Reason);

/// Verified, bounded install. A null release means installation stays unavailable.
public sealed class LcptInstallWorkflow
{
    /// <summary>
    /// Returning null gives release_unavailable without any download.
    /// </summary>
    private Func<LcptRelease?> catalog;
    private Func<LcptRelease, CancellationToken, Task<bool>> confirm;
    private ILcptBundleDownloader downloader;
    private ILcptBundleInstaller installer;
    /// <summary>
    /// Parent of the per-attempt staging folders, each named with a new GUID.
    /// </summary>
    private string cacheRoot;
    public LcptInstallWorkflow(Func<LcptRelease?> catalog,
        Func<LcptRelease, CancellationToken, Task<bool>> confirm, ILcptBundleDownloader downloader,
        ILcptBundleInstaller installer, string cacheRoot)
    { this.catalog = catalog; this.confirm = confirm; this.downloader = downloader; this.installer = installer; this.cacheRoot = cacheRoot; }

    /// Built-in release candidate.
    public static LcptRelease ApprovedRelease => new(
        "0.2.8",
        new Uri("https://releases.example/downloads/lcpt/0.2.8/LCopilot-0.2.8-windows-x64.zip"),
        29_043_790,
        "86d54dcbbd0ab2adeb62882b53565038356b02335afc0360a42cd9209510b065",
        "dbc4b9bdd9b8ed0cfe4f00ea50336bac043d50bfef71f46b3d0d290b4ba2adaf");

    /// The built-in release is offered for the panel only when it is 0.2.7 or later.
    public static LcptRelease? ApprovedPanelRelease =>
        System.Version.TryParse(ApprovedRelease.Version, out var version) && version >= new System.Version(0, 2, 7)
            ? ApprovedRelease : null;

    public async Task<LcptInstallResult> InstallAsync(CancellationToken ct)
    {
        // Cancellation, catalog lookup, metadata check and user consent all come before any file
        // or network work.
        ct.ThrowIfCancellationRequested();
        var release = catalog();
        if (release == null) return new(false, "release_unavailable");
        if (!ValidRelease(release)) return new(false, "release_invalid");
        if (!await confirm(release, ct)) return new(false, "install_cancelled");

            // Normalised so the prefix check on the stage path in the finally compares full paths.
            var root = Path.GetFullPath(cacheRoot);
            var stage = Path.Combine(root, "lcpt-" + Guid.NewGuid().ToString("N"));
        // A cancellation the caller did not request through ct becomes install_timeout; one
        // requested through ct propagates.
        try
        {
            // Throws InvalidDataException, reported as install_failed, if the cache root or any
            // ancestor is a reparse point.
            RejectExistingLinks(root);
            Directory.CreateDirectory(stage);
            var archive = Path.Combine(stage, "bundle.zip");
            await downloader.DownloadAsync(release, archive, ct);
            // Size is compared first, so a wrong-length download is rejected without being hashed.
            if (new FileInfo(archive).Length != release.ArchiveSize || !HashMatches(archive, release.ArchiveSha256))
                return new(false, "package_checksum_mismatch");
            var bundle = Path.Combine(stage, "bundle");
            await ExtractAsync(archive, bundle, ct);
            foreach (var name in new[] { "bootstrap/python.exe", "installer.py", "payload.lcpkg" })
                if (!File.Exists(Path.Combine(bundle, name))) return new(false, "package_invalid");
            if (!HashMatches(Path.Combine(bundle, "payload.lcpkg"), release.PayloadSha256))
                return new(false, "package_checksum_mismatch");
            // A false result from the installer becomes install_failed.
            return await installer.InstallAsync(bundle, release, ct) ? new(true, "installed") : new(false, "install_failed");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        { return new(false, "install_timeout"); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException
            or InvalidOperationException or HttpRequestException or Win32Exception
            or System.Text.Json.JsonException or KeyNotFoundException)
        { return new(false, "install_failed"); }
        finally
        {
            // Deletes only a stage lying under the root, re-checks it for reparse points before
            // the recursive delete, and swallows delete errors so they cannot replace the result.
            if (stage.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                try
                {
                    RejectExistingLinks(stage);
                    if (Directory.Exists(stage)) Directory.Delete(stage, true);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// Accepts only an absolute https URL on the fixed host and default port with no user info,
    /// query or fragment, a size of 1 to 180,000,000 bytes, two 64-digit hex hashes and a version
    /// of at least 0.2.6. Example: version "0.2.5" fails the last test, so InstallAsync returns
    /// release_invalid.
    /// </summary>
    internal static bool ValidRelease(LcptRelease release) =>
        release.ArchiveUrl.IsAbsoluteUri && release.ArchiveUrl.Scheme == "https" &&
        release.ArchiveUrl.Host == "releases.example" && release.ArchiveUrl.IsDefaultPort &&
        release.ArchiveUrl.UserInfo == "" && release.ArchiveUrl.Query == "" && release.ArchiveUrl.Fragment == "" &&
        release.ArchiveSize is > 0 and <= 180_000_000 &&
        release.ArchiveSha256.Length == 64 && release.ArchiveSha256.All(Uri.IsHexDigit) &&
        release.PayloadSha256.Length == 64 && release.PayloadSha256.All(Uri.IsHexDigit) &&
        Version.TryParse(release.Version, out var version) && version >= new Version(0, 2, 6);

    /// <summary>
    /// Case-insensitive, because Convert.ToHexString yields upper-case digits and the expected hash
    /// may be lower-case.
    /// </summary>
    private static bool HashMatches(string path, string expected)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks from the path up to its root and throws on any existing entry marked as a reparse
    /// point; relative and UNC paths are rejected outright.
    /// </summary>
    internal static void RejectExistingLinks(string path)
    {
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) throw new InvalidDataException();
        for (var current = Path.GetFullPath(path); current != null; current = Path.GetDirectoryName(current))
            if ((Directory.Exists(current) || File.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException();
    }

    /// <summary>
    /// Limits the archive to 4,000 entries, 32,000,000 declared bytes per entry and 300,000,000 in
    /// total. Example: ten 31,000,000-byte entries each pass the per-entry limit, but the running
    /// total reaches 310,000,000 on the tenth and extraction throws.
    /// </summary>
    private static async Task ExtractAsync(string archive, string output, CancellationToken ct)
    {
        using var zip = ZipFile.OpenRead(archive);
        if (zip.Entries.Count > 4_000) throw new InvalidDataException();
        long expanded = 0;
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            var raw = entry.FullName.TrimEnd('/');
            var parts = raw.Split('/');
            // The upper 16 bits of ExternalAttributes carry Unix mode bits; only the file-type
            // part is kept.
            var unixType = entry.ExternalAttributes >> 16 & 0xF000;
            // Rejects empty or overlong names, backslashes, colons, empty, dot or dot-dot
            // segments, segments ending in a dot or space, control characters, and entries that
            // match either attribute test.
            if (raw.Length > 220 || raw.Length == 0 || raw.Contains('\\') || raw.Contains(':') ||
                parts.Any(part => part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') || part.Any(c => c < 32)) ||
                unixType == 0xA000 || (entry.ExternalAttributes & 0x400) != 0 ||
                entry.Length is < 0 or > 32_000_000 || (expanded += entry.Length) > 300_000_000) throw new InvalidDataException();
            var dest = Path.GetFullPath(Path.Combine(output, raw.Replace('/', Path.DirectorySeparatorChar)));
            // Second containment check on the resolved path, independent of the name rules above.
            if (!dest.StartsWith(Path.GetFullPath(output) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
            // Directory entries are recognised by the untrimmed trailing slash.
            if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(dest); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            using var source = entry.Open();
            // CreateNew throws if the file exists, so a duplicate entry name fails extraction
            // instead of overwriting.
            await using var target = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[80 * 1024];
            long copied = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, ct)) > 0)
            {
                copied += read;
                // Stops once the stream yields more than the declared length, so the checked sizes
                // also cap what is written.
                if (copied > entry.Length) throw new InvalidDataException();
                await target.WriteAsync(buffer.AsMemory(0, read), ct);
            }
            // A stream shorter than declared is rejected as well.
            if (copied != entry.Length) throw new InvalidDataException();
        }
    }
}
