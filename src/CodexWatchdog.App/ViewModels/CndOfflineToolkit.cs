/*
 * Verifies an offline tool bundle under a root directory and, for one action only, starts its
 * Explorer executable through a launcher. RunAsync first calls VerifyAsync, which rejects reparse
 * points, caps the manifest size, compares the manifest's SHA-256 with a constant, and checks
 * exact JSON key sets and fixed identity fields. It then hashes every listed component and maps
 * each id to a full path. LaunchExplorerAsync locks that path, verifies the bundle again and
 * requires the same path before calling the launcher. Most failures come back as a state with a
 * reason, but I/O, JSON parse and cancellation exceptions are not caught here.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels;

public sealed class CndOfflineToolkit : ICndOfflineToolkit
{
    public const string RelativeBundlePath = "ExternalTools/CND/0.4.0";
    /// <summary>
    /// Upper bound of 32 KiB, applied both to the file's reported length and to the bytes actually
    /// read; an empty manifest is rejected too.
    /// </summary>
    private const int MaxManifestBytes = 32768;
    // Digest of the exact manifest bytes, so a caller-provided manifest can neither choose
    // executables nor replace this policy.
    private const string ManifestSha256 = "E07AAE144E6AFB0F9938585DCE9BF358236DC3F5F374B55377EF97165A00D59B";
    /// <summary>
    /// The root is stored as a full path; the prefix adds exactly one trailing separator, so for
    /// root C:\b the prefix is C:\b\ and a sibling such as C:\bx\tool.exe fails every StartsWith
    /// check.
    /// </summary>
    private readonly string _root;
    private readonly string _rootPrefix;
    private readonly ICndProcessLauncher _launcher;
    /// <summary>
    /// Exact top-level key set of seven names, compared ordinally, so case variants or extra keys
    /// fail HasExactProperties.
    /// </summary>
    private static readonly IReadOnlySet<string> ManifestProperties = new HashSet<string>(
        [
            "schema_version", "toolkit_id", "version", "source_repository", "source_tag", "source_commit", "components"
        ], StringComparer.Ordinal);
    // Every component object must carry exactly these members.
    private static readonly IReadOnlySet<string> ComponentProperties = new HashSet<string>(
        [
            "id", "path", "size_bytes", "sha256", "purpose"
        ], StringComparer.Ordinal);

    /// <summary>
    /// A relative root is resolved against the current directory once, here; without a launcher the
    /// shell-execute launcher below is used.
    /// </summary>
    public CndOfflineToolkit(string root, ICndProcessLauncher? launcher = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        _root = Path.GetFullPath(root);
        _rootPrefix = Path.TrimEndingDirectorySeparator(_root) + Path.DirectorySeparatorChar;
        _launcher = launcher ?? new ShellCndProcessLauncher();
    }

    /// <summary>
    /// Verification runs for every action, even ones that end up blocked. Switch arms are tried in
    /// order, so an unconfirmed OpenExplorer is Blocked even when the bundle is invalid, while a
    /// confirmed one on an invalid bundle is Failed. A confirmed OpenFileSystemExpert, like any
    /// other unlisted action, reaches the final Blocked arm.
    /// </summary>
    public async Task<CndOfflineToolkitResult> RunAsync(CndOfflineAction action, bool userConfirmed, CancellationToken cancellationToken)
    {
        var package = await VerifyAsync(cancellationToken).ConfigureAwait(false);
        return action switch
        {
            CndOfflineAction.VerifyBundle => package.Valid
                ? Result(CndOfflineToolkitState.Verified, "", action)
                : Result(CndOfflineToolkitState.Blocked, package.Reason, action),
            CndOfflineAction.OpenExplorer or CndOfflineAction.OpenFileSystemExpert when !userConfirmed =>
                Result(CndOfflineToolkitState.Blocked, "A clear confirmation is required before opening this CND offline expert tool.", action),
            CndOfflineAction.OpenExplorer when !package.Valid =>
                Result(CndOfflineToolkitState.Failed, package.Reason, action),
            CndOfflineAction.OpenExplorer => await LaunchExplorerAsync(
                package.Paths[CndOfflineAction.OpenExplorer.ToString()], action, cancellationToken).ConfigureAwait(false),
            _ => Result(CndOfflineToolkitState.Blocked,
                "This action is documented by CND offline 0.4.0 but deliberately has no launch or evidence-generation path in v36.", action)
        };
    }

    private async Task<CndOfflineToolkitResult> LaunchExplorerAsync(string path, CndOfflineAction action,
        CancellationToken cancellationToken)
    {
        // This handle denies writes, deletion and renaming of the executable while the bundle is
        // verified again and the launcher starts it.
        await using var guard = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // Verifying again after the handle is open ties the hashed bytes to the ones the handle
        // protects; files could have changed between the first verification and opening the
        // handle.
        var package = await VerifyAsync(cancellationToken).ConfigureAwait(false);
        if (!package.Valid)
            return Result(CndOfflineToolkitState.Failed, package.Reason, action);
        // The re-verified manifest must still map Explorer to the same full path that is locked; a
        // manifest pointing elsewhere is treated as a failure.
        if (!package.Paths.TryGetValue(action.ToString(), out var verifiedPath) || !verifiedPath.Equals(path, PathComparison))
            return Result(CndOfflineToolkitState.Failed, "CND offline Explorer could not be started.", action);
        // The launcher gets no arguments, and started is true only when it reports success.
        return await _launcher.StartAsync(path, Array.Empty<string>(), cancellationToken).ConfigureAwait(false)
            ? Result(CndOfflineToolkitState.Launched, "", action, true)
            : Result(CndOfflineToolkitState.Failed, "CND offline Explorer could not be started.", action);
    }

    /// <summary>
    /// Checks run from cheap to costly: directory state, manifest file, size, digest, JSON shape,
    /// fixed identity fields, then component hashing. The first failing check returns an invalid
    /// package with an empty path map and a reason.
    /// </summary>
    private async Task<VerifiedPackage> VerifyAsync(CancellationToken cancellationToken)
    {
        var bundle = new DirectoryInfo(_root);
        // The root must be a real directory: LinkTarget and the reparse attribute together reject
        // symbolic links and other reparse points.
        if (!bundle.Exists || bundle.LinkTarget is not null || ((bundle.Attributes &
                FileAttributes.ReparsePoint) != 0))
            return Invalid("The signed CND offline 0.4.0 toolkit is missing.");
        var manifestPath = Path.Combine(bundle.FullName, "cnd-manifest.json");
        if (!IsSafeExistingFile(manifestPath))
            return Invalid("The CND offline manifest is missing or unsafe.");
        var manifestInfo = new FileInfo(manifestPath);
        if (manifestInfo.Length <= 0 || manifestInfo.Length > MaxManifestBytes)
            return Invalid("The CND offline manifest size is invalid.");
        var manifestBytes = await File.ReadAllBytesAsync(manifestPath, cancellationToken).ConfigureAwait(false);
        // A failed read or a file that grew between the metadata and bounded reads is invalid;
        // silently parsing a shortened prefix would make manifest authenticity depend on luck.
        if (manifestInfo.Length <= 0 || manifestInfo.Length > MaxManifestBytes || manifestBytes.Length != manifestInfo.Length)
            return Invalid("The CND offline manifest size is invalid.");
        // The digest is rendered as uppercase hex, and the comparison ignores case, so either case
        // in the constant matches.
        var actualThumbprint = Convert.ToHexString(SHA256.HashData(manifestBytes));
        if (!actualThumbprint.Equals(ManifestSha256, StringComparison.OrdinalIgnoreCase))
            return Invalid("The CND offline manifest failed authenticity verification.");
        using var document = JsonDocument.Parse(manifestBytes);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            // JsonElement's property accessors require an object root; reject valid non-object JSON.
            return Invalid("The CND offline manifest root is invalid.");
        // Reject duplicate keys and unexpected members; GetProperty otherwise uses the first
        // occurrence and silently ignores a later contradictory source policy.
        if (!HasExactProperties(document.RootElement, ManifestProperties) ||
            document.RootElement.GetProperty("components").ValueKind != JsonValueKind.Array ||
            document.RootElement.GetProperty("components").EnumerateArray()
                .Any(static element => !HasExactProperties(element, ComponentProperties)))
            return Invalid("The CND offline manifest has invalid fields.");
        // Only the identity fields are compared with fixed values; the component list is checked
        // next.
        var manifest = document.RootElement.Deserialize<Manifest>();
        if (manifest?.ToolkitId != "CND.Offline" || manifest.Version != "0.4.0" ||
            manifest.SourceRepository != "https://github.com/CERTCC/cnd" ||
            manifest.SourceTag != "v0.4.0" || manifest.SourceCommit != "2f94ec3db5cda275ab21d24240752581b7db9441")
            return Invalid("The CND offline manifest is not the expected signed source.");
        // Prove every required component before returning a selective action path; a partial
        // or tampered bundle must never be considered ready merely because Explorer exists.
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Components must be non-null with ordinally unique ids, found by comparing the set size
        // with the array length: ids "a" and "a" give a set of 1 against a length of 2 and fail.
        // Every component is validated here, so none is hashed unless all of them pass.
        if (manifest.Components is null || manifest.Components.Any(static component => component is null) ||
            manifest.Components.Select(static component => component.Id).ToHashSet(StringComparer.Ordinal).Count !=
            manifest.Components.Length || manifest.Components.Any(component => !ValidComponent(component, out _)))
            return Invalid("A CND offline source manifest component is invalid.");
        foreach (var component in manifest.Components)
        {
            // Validation is repeated to obtain this component's resolved full path.
            if (!ValidComponent(component, out var path))
                return Invalid("The CND offline manifest is incomplete or unsafe.");
            // The share flags deny writers and deletion while the file is hashed.
            // Length and hash both come from this one stream.
            await using var file = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.Read);
            // Size is compared first, and the short-circuit skips hashing when the length is
            // already wrong.
            if (file.Length != component.SizeBytes ||
                !Convert.ToHexString(await SHA256.HashDataAsync(file, cancellationToken)).Equals(
                    component.Sha256, StringComparison.OrdinalIgnoreCase))
                return Invalid($"The {component.Id} artifact failed integrity verification.");
            paths[component.Id] = path;
        }
        // Even with every component valid, the bundle is invalid unless one id equals the Explorer
        // action name, ignoring case.
        if (!paths.ContainsKey(CndOfflineAction.OpenExplorer.ToString()))
            return Invalid("The CND offline manifest is incomplete or unsafe.");
        return new VerifiedPackage(true, "", paths);
    }

    /// <summary>
    /// The relative path must be non-empty, not fully qualified and free of ':', and split on both
    /// slash kinds it may hold no blank, "." or ".." segment. Sha256 must be exactly 64 uppercase
    /// hex characters, so a lowercase digest fails here even though the later hash comparison
    /// ignores case.
    /// </summary>
    private bool ValidComponent(Component component, out string path)
    {
        path = "";
        // Records with omitted or null fields can still deserialize and pass ToHashSet; reject those
        // before dereferencing component.Id/component.Sha256 or relying on null-safe validation.
        if (string.IsNullOrWhiteSpace(component.Id) || string.IsNullOrWhiteSpace(component.Path) ||
            Path.IsPathFullyQualified(component.Path) || component.Path.Contains(':', StringComparison.Ordinal) ||
            component.SizeBytes <= 0 || component.Sha256?.Length != 64 ||
            component.Sha256.Any(character => character is not ((>= '0' and <= '9') or (>= 'A' and <= 'F'))) ||
            string.IsNullOrWhiteSpace(component.Purpose) || component.Path.Split(['/', '\\']).Any(static segment =>
                string.IsNullOrWhiteSpace(segment) || segment is "." or ".."))
            return false;
        // Even after the segment checks, the combined full path must start with the root prefix
        // and pass IsSafeExistingFile; for root /opt/b, "tools/x" resolves to /opt/b/tools/x.
        path = Path.GetFullPath(Path.Combine(_root, component.Path));
        return path.StartsWith(_rootPrefix, PathComparison) && IsSafeExistingFile(path);
    }

    /// <summary>
    /// Walks from the root down through each directory of the path and fails if any of them, the
    /// root included, is missing or a reparse point; then the file itself is checked. For root /r
    /// and file /r/a/b/f it checks /r, /r/a, /r/a/b, then f.
    /// </summary>
    private bool IsSafeExistingFile(string path)
    {
        if (!File.Exists(path) || !Path.GetFullPath(path).StartsWith(_rootPrefix, PathComparison)) return false;
        var directory = new DirectoryInfo(_root);
        if (!directory.Exists || directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        // For a file directly in the root the relative path is ".", which only re-checks the root.
        foreach (var part in Path.GetRelativePath(_root, Path.GetDirectoryName(path)!).Split(
            Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            directory = new DirectoryInfo(Path.Combine(directory.FullName, part));
            if (!directory.Exists || directory.Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        }
        return !File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
    }

    private sealed record Manifest(
        [property: JsonPropertyName("schema_version")] int SchemaVersion,
        [property: JsonPropertyName("toolkit_id")] string ToolkitId,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("source_repository")] string SourceRepository,
        [property: JsonPropertyName("source_tag")] string SourceTag,
        [property: JsonPropertyName("source_commit")] string SourceCommit,
        [property: JsonPropertyName("components")] Component[] Components);

    // Deserialized metadata may contain explicit nulls. Every downstream access depends on this
    // record being non-null and carrying a valid integrity hash before any action path can be used.
    private sealed record Component(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("path")] string Path,
        [property: JsonPropertyName("size_bytes")] long SizeBytes,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("purpose")] string Purpose);

    /// <summary>
    /// Paths maps component ids to full paths and is empty whenever Valid is false.
    /// </summary>
    private sealed record VerifiedPackage(bool Valid, string Reason, IReadOnlyDictionary<string, string> Paths);

    /// <summary>
    /// Non-objects return false, so a component given as a string fails. With keys id, path, id,
    /// sha256, purpose the name count of five equals the expected count, but only four names are
    /// distinct, so it fails.
    /// </summary>
    private static bool HasExactProperties(JsonElement element, IReadOnlySet<string> expected)
    {
        if (element.ValueKind != JsonValueKind.Object) return false;
        // Require both the unique names and the exact key set. A duplicate property such as a
        // second "sha256" would otherwise let Deserialize silently use the first integrity hash.
        var names = element.EnumerateObject().Select(static property => property.Name).ToArray();
        return names.Length == expected.Count && names.Distinct(StringComparer.Ordinal).Count() == names.Length &&
            names.All(expected.Contains);
    }

    private static CndOfflineToolkitResult Result(CndOfflineToolkitState state, string reason,
        CndOfflineAction action, bool started = false) => new(state, reason, action, started);

    private static VerifiedPackage Invalid(string reason) => new(false, reason,
        new Dictionary<string, string>());

    /// <summary>
    /// Prefix and equality checks on paths ignore case only on Windows.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>
    /// Starts the executable through the operating system shell, with the executable's own
    /// directory as working directory. Success means only that Process.Start returned a process
    /// object; that object is disposed at once without waiting for the process.
    /// </summary>
    private sealed class ShellCndProcessLauncher : ICndProcessLauncher
    {
        public Task<bool> StartAsync(string executablePath, IReadOnlyList<string> arguments, CancellationToken cancellationToken)
        {
            // Cancellation is checked only before starting, because the start itself is
            // synchronous.
            cancellationToken.ThrowIfCancellationRequested();
            var startInfo = new ProcessStartInfo(executablePath) { UseShellExecute = true,
                WorkingDirectory = Path.GetDirectoryName(executablePath)! };
            foreach (var argument in arguments) startInfo.ArgumentList.Add(argument);
            using var process = Process.Start(startInfo);
            return Task.FromResult(process is not null);
        }
    }
}
