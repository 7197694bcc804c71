/*
 * Keeps one JSON descriptor file per bootstrap component under a fixed root directory, and uses it
 * to detect, install, upgrade, verify, roll back and uninstall that component. Each public
 * operation first runs TryResolve, which checks the component's identity fields against fixed
 * values and a SHA-256 of its key fields, and confines the descriptor path to the root with no
 * reparse points. File reads and writes then run under a semaphore shared by every instance in the
 * process that uses the same root. An install or upgrade first saves the prior descriptor bytes to
 * a rollback record under ".rollback" and returns that record's token, which RollbackAsync later
 * uses to restore or delete the descriptor. Files are written to a temporary file and then moved
 * into place.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.Storage;

public sealed class FileSystemCwdBootstrapRuntime : ICwdBootstrapRuntime
{
    /// <summary>
    /// A descriptor file larger than this loads as Invalid without parsing. RollbackAsync applies
    /// the same cap to the prior descriptor bytes before restoring them.
    /// </summary>
    private const int MaxDescriptorBytes = 16 * 1024;
    /// <summary>
    /// Caps the serialized rollback record before it is written and again when it is read.
    /// LoadRollbackAsync also uses it as the upper bound on the length of the base64
    /// prior-descriptor string.
    /// </summary>
    private const int MaxRollbackBytes = 64 * 1024;
    private const string DescriptorFileName = "component.json";
    private const string RollbackDirectoryName = ".rollback";
    /// <summary>
    /// Static, and keyed by the trimmed full root path, so separate instances for the same root in
    /// one process share one semaphore and serialize their file access; entries are never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(PathComparer);
    /// <summary>
    /// HasExactProperties requires a descriptor object to have exactly these names, each once, so
    /// an extra, missing or repeated property makes the descriptor Invalid.
    /// </summary>
    private static readonly HashSet<string> DescriptorProperties = new(StringComparer.Ordinal)
    {
        "component_id", "version", "trusted_source_id", "source_uri", "payload_sha256", "install_handler_id", "installed_at"
    };
    /// <summary>
    /// Exact property set for rollback records, enforced the same way as for descriptors.
    /// </summary>
    private static readonly HashSet<string> RollbackProperties = new(StringComparer.Ordinal)
    {
        "component_id", "install_relative_path", "prior_descriptor_base64"
    };

    private readonly string _root;
    /// <summary>
    /// The trailing separator stops a sibling such as "/data/root2" from passing a prefix test
    /// against "/data/root". It also means the root itself never counts as under the root.
    /// </summary>
    private readonly string _rootPrefix;
    private readonly SemaphoreSlim _gate;
    private readonly TimeProvider _timeProvider;

    public FileSystemCwdBootstrapRuntime(string root, TimeProvider? timeProvider = null)
    {
        if (string.IsNullOrWhiteSpace(root)) throw new ArgumentException("Bootstrap root is required.", nameof(root));
        _root = Path.GetFullPath(root);
        _rootPrefix = Path.TrimEndingDirectorySeparator(_root) + Path.DirectorySeparatorChar;
        // Only checks a root that already exists. HasReparsePointOnExistingPath re-checks the root
        // on every path check.
        if (Directory.Exists(_root) && new DirectoryInfo(_root).Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new ArgumentException("Bootstrap root cannot be a reparse point.", nameof(root));
        // The separator is trimmed so that "root/" and "root" map to the same semaphore.
        _gate = Gates.GetOrAdd(Path.TrimEndingDirectorySeparator(_root), static _ => new SemaphoreSlim(1, 1));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    /// <summary>
    /// Validation only: it writes nothing and takes no gate, though TryResolve does read file
    /// attributes. On success it returns the component's payload hash.
    /// </summary>
    public Task<CwdBootstrapPreparation> PrepareAsync(CwdBootstrapComponent component, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(TryResolve(component, out _, out var reason)
            ? new CwdBootstrapPreparation(true, component.PayloadSha256, "prepared")
            : new CwdBootstrapPreparation(false, "", reason));
    }

    /// <summary>
    /// Validation runs outside the gate and only the read runs inside it. A cancellation while
    /// waiting for the gate throws before the gate is held, so the finally block never releases a
    /// gate that was not taken.
    /// </summary>
    public async Task<CwdBootstrapDetection> DetectAsync(CwdBootstrapComponent component, CancellationToken cancellationToken)
    {
        if (!TryResolve(component, out var descriptorPath, out var reason))
            return new CwdBootstrapDetection(false, "", "", reason);
        await _gate.WaitAsync(cancellationToken);
        try { return await DetectCoreAsync(component, descriptorPath, cancellationToken); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The order of checks matters: unreadable state fails, a different component at the same path
    /// fails, and an exact match succeeds with changed false and no token. After that, isUpgrade
    /// must agree with whether a descriptor exists: an existing descriptor needs isUpgrade, and a
    /// missing one forbids it.
    /// </summary>
    public async Task<CwdBootstrapMutation> InstallOrUpgradeAsync(CwdBootstrapComponent component, bool isUpgrade, CancellationToken cancellationToken)
    {
        if (!TryResolve(component, out var descriptorPath, out var reason)) return Failed(reason);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var existing = await LoadDescriptorAsync(descriptorPath, cancellationToken);
            if (existing.State is DescriptorState.Invalid) return Failed("component_state_invalid");
            if (existing.Descriptor is not null && !string.Equals(existing.Descriptor.ComponentId, component.ComponentId, StringComparison.Ordinal))
                return Failed("component_state_mismatch");
            if (existing.Descriptor is not null && Matches(existing.Descriptor, component))
                return new CwdBootstrapMutation(true, false, "", "already_exact");
            if (existing.Descriptor is not null && !isUpgrade) return Failed("upgrade_confirmation_required");
            if (existing.Descriptor is null && isUpgrade) return Failed("install_state_changed");
            if (!TryEnsureWritablePath(descriptorPath, out reason)) return Failed(reason);

            // "rb-" followed by the 32 lowercase hex digits of the "N" GUID format gives 35
            // characters, which is the form IsRollbackToken accepts.
            var rollbackToken = "rb-" + Guid.NewGuid().ToString("N");
            // An empty base64 string marks a fresh install, so a later rollback deletes the
            // descriptor. Here Bytes is null only in the Missing state, because Invalid has
            // already returned.
            var rollback = new RollbackDescriptor(component.ComponentId, component.InstallRelativePath, existing.Bytes is null ? "" : Convert.ToBase64String(existing.Bytes));
            var rollbackPath = RollbackPath(rollbackToken);
            // Also creates the ".rollback" directory if needed and rejects it if it is a reparse
            // point.
            if (!TryEnsureWritablePath(rollbackPath, out reason)) return Failed(reason);
            var rollbackBytes = Serialize(rollback);
            if (rollbackBytes.Length > MaxRollbackBytes) return Failed("rollback_state_too_large");
            // The rollback record is durable before the descriptor changes, so any descriptor
            // replaced by this call has a record to restore from.
            await WriteAtomicAsync(rollbackPath, rollbackBytes, cancellationToken);

            try
            {
                var descriptor = new ComponentDescriptor(component.ComponentId, component.Version, component.TrustedSourceId,
                    component.SourceUri, component.PayloadSha256, component.InstallHandlerId, _timeProvider.GetUtcNow());
                await WriteAtomicAsync(descriptorPath, Serialize(descriptor), cancellationToken);
            }
            catch
            {
                // The record is removed so the caller receives no token for a write that did not
                // finish. The rethrow reaches the outer catches: I/O or access errors become
                // component_write_failed, and cancellation propagates.
                TryDeleteFile(rollbackPath);
                throw;
            }
            return new CwdBootstrapMutation(true, true, rollbackToken, existing.Descriptor is null ? "installed" : "upgraded");
        }
        catch (OperationCanceledException) { throw; }
        catch (IOException) { return Failed("component_write_failed"); }
        catch (UnauthorizedAccessException) { return Failed("component_write_failed"); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs through DetectAsync and so takes the gate. Passing requires an installed descriptor
    /// whose reason is "installed", so an Invalid or mismatched descriptor fails even if its
    /// version and hash match.
    /// </summary>
    public async Task<CwdBootstrapVerification> VerifyAsync(CwdBootstrapComponent component, CancellationToken cancellationToken)
    {
        var detection = await DetectAsync(component, cancellationToken);
        return detection.Installed
            && string.Equals(detection.Version, component.Version, StringComparison.Ordinal)
            && string.Equals(detection.PayloadSha256, component.PayloadSha256, StringComparison.Ordinal)
            && string.Equals(detection.Reason, "installed", StringComparison.Ordinal)
            ? new CwdBootstrapVerification(true, "verified")
            : new CwdBootstrapVerification(false, "verification_failed");
    }

    /// <summary>
    /// A malformed token is reported as rollback_token_invalid even when resolution also failed.
    /// With a well-formed token and a failed resolution, TryResolve's own reason is returned.
    /// </summary>
    public async Task<CwdBootstrapMutation> RollbackAsync(CwdBootstrapComponent component, string rollbackToken, CancellationToken cancellationToken)
    {
        if (!TryResolve(component, out var descriptorPath, out var reason) || !IsRollbackToken(rollbackToken))
            return Failed(IsRollbackToken(rollbackToken) ? reason : "rollback_token_invalid");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var rollbackPath = RollbackPath(rollbackToken);
            var rollbackLoad = await LoadRollbackAsync(rollbackPath, cancellationToken);
            // The record must name this component and install path, so a token issued for another
            // component cannot overwrite this descriptor.
            if (rollbackLoad is null || !string.Equals(rollbackLoad.ComponentId, component.ComponentId, StringComparison.Ordinal)
                || !string.Equals(rollbackLoad.InstallRelativePath, component.InstallRelativePath, StringComparison.Ordinal))
                return Failed("rollback_state_invalid");
            // Checked even on the delete branch. It may create the install directory as a side
            // effect.
            if (!TryEnsureWritablePath(descriptorPath, out reason)) return Failed(reason);
            // An empty prior string means the token came from a fresh install, so rolling back
            // removes the descriptor.
            if (string.IsNullOrEmpty(rollbackLoad.PriorDescriptorBase64))
            {
                if (File.Exists(descriptorPath)) File.Delete(descriptorPath);
            }
            else
            {
                byte[] priorBytes;
                try { priorBytes = Convert.FromBase64String(rollbackLoad.PriorDescriptorBase64); }
                catch (FormatException) { return Failed("rollback_state_invalid"); }
                // The restored bytes must pass the same size and parse checks as a live
                // descriptor, so a rollback can never write a descriptor that later loads as
                // Invalid.
                if (priorBytes.Length > MaxDescriptorBytes || ParseDescriptor(priorBytes).State is not DescriptorState.Valid)
                    return Failed("rollback_state_invalid");
                await WriteAtomicAsync(descriptorPath, priorBytes, cancellationToken);
            }
            // Deleting the record makes a token single-use. TryDeleteFile swallows errors, so the
            // rollback still reports success if this delete fails.
            TryDeleteFile(rollbackPath);
            return new CwdBootstrapMutation(true, true, "", "rolled_back");
        }
        catch (OperationCanceledException) { throw; }
        catch (IOException) { return Failed("rollback_failed"); }
        catch (UnauthorizedAccessException) { return Failed("rollback_failed"); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// A missing descriptor counts as success with changed false. Rollback records in ".rollback"
    /// are left in place.
    /// </summary>
    public async Task<CwdBootstrapMutation> UninstallAsync(CwdBootstrapComponent component, CancellationToken cancellationToken)
    {
        if (!TryResolve(component, out var descriptorPath, out var reason)) return Failed(reason);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            var existing = await LoadDescriptorAsync(descriptorPath, cancellationToken);
            if (existing.State is DescriptorState.Missing) return new CwdBootstrapMutation(true, false, "", "already_uninstalled");
            if (existing.State is DescriptorState.Invalid) return Failed("component_state_invalid");
            // Descriptor is non-null here because only the Valid state reaches this point.
            if (!string.Equals(existing.Descriptor!.ComponentId, component.ComponentId, StringComparison.Ordinal))
                return Failed("component_state_mismatch");
            if (!TryEnsureWritablePath(descriptorPath, out reason)) return Failed(reason);
            File.Delete(descriptorPath);
            return new CwdBootstrapMutation(true, true, "", "uninstalled");
        }
        catch (OperationCanceledException) { throw; }
        catch (IOException) { return Failed("uninstall_failed"); }
        catch (UnauthorizedAccessException) { return Failed("uninstall_failed"); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// An Invalid descriptor still reports Installed true with empty version and hash, so callers
    /// see that something occupies the path. Read errors report not installed with
    /// component_read_failed, while cancellation propagates.
    /// </summary>
    private async Task<CwdBootstrapDetection> DetectCoreAsync(
        CwdBootstrapComponent component,
        string descriptorPath,
        CancellationToken cancellationToken)
    {
        try
        {
            var load = await LoadDescriptorAsync(descriptorPath, cancellationToken);
            if (load.State is DescriptorState.Missing) return new CwdBootstrapDetection(false, "", "", "not_installed");
            if (load.State is DescriptorState.Invalid) return new CwdBootstrapDetection(true, "", "", "component_state_invalid");
            var descriptor = load.Descriptor!;
            return new CwdBootstrapDetection(true, descriptor.Version, descriptor.PayloadSha256,
                string.Equals(descriptor.ComponentId, component.ComponentId, StringComparison.Ordinal) ? "installed" : "component_state_mismatch");
        }
        catch (IOException) { return new CwdBootstrapDetection(false, "", "", "component_read_failed"); }
        catch (UnauthorizedAccessException) { return new CwdBootstrapDetection(false, "", "", "component_read_failed"); }
    }

    /// <summary>
    /// Bytes are attached to every non-missing result, Invalid included, so InstallOrUpgradeAsync
    /// can store them for rollback.
    /// </summary>
    private async Task<DescriptorLoad> LoadDescriptorAsync(string descriptorPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(descriptorPath)) return new DescriptorLoad(DescriptorState.Missing, null, null);
        var bytes = await File.ReadAllBytesAsync(descriptorPath, cancellationToken);
        if (bytes.Length > MaxDescriptorBytes) return new DescriptorLoad(DescriptorState.Invalid, null, bytes);
        return ParseDescriptor(bytes) with { Bytes = bytes };
    }

    /// <summary>
    /// Parsing has two stages: JsonDocument first enforces the exact property set, then typed
    /// deserialization with WatchdogJson.Options is checked field by field by ValidDescriptor.
    /// Malformed JSON becomes Invalid instead of throwing.
    /// </summary>
    private static DescriptorLoad ParseDescriptor(byte[] bytes)
    {
        try
        {
            using var document = JsonDocument.Parse(bytes);
            if (!HasExactProperties(document.RootElement, DescriptorProperties))
                return new DescriptorLoad(DescriptorState.Invalid, null, bytes);
            var descriptor = JsonSerializer.Deserialize<ComponentDescriptor>(bytes, WatchdogJson.Options);
            return ValidDescriptor(descriptor)
                ? new DescriptorLoad(DescriptorState.Valid, descriptor, bytes)
                : new DescriptorLoad(DescriptorState.Invalid, null, bytes);
        }
        catch (JsonException) { return new DescriptorLoad(DescriptorState.Invalid, null, bytes); }
    }

    /// <summary>
    /// Any problem, whether a missing file, oversize data, wrong properties, bad JSON or an unsafe
    /// id or path, gives null, which RollbackAsync reports as rollback_state_invalid.
    /// </summary>
    private async Task<RollbackDescriptor?> LoadRollbackAsync(string rollbackPath, CancellationToken cancellationToken)
    {
        if (!File.Exists(rollbackPath)) return null;
        var bytes = await File.ReadAllBytesAsync(rollbackPath, cancellationToken);
        if (bytes.Length > MaxRollbackBytes) return null;
        try
        {
            using var document = JsonDocument.Parse(bytes);
            if (!HasExactProperties(document.RootElement, RollbackProperties)) return null;
            var descriptor = JsonSerializer.Deserialize<RollbackDescriptor>(bytes, WatchdogJson.Options);
            return descriptor is not null && CwdBootstrapManifestPolicy.IsSafeId(descriptor.ComponentId)
                && IsSafeInstallPathValue(descriptor.InstallRelativePath) && descriptor.PriorDescriptorBase64.Length <= MaxRollbackBytes
                ? descriptor
                : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The descriptor path is root/InstallRelativePath/component.json. On any failure
    /// descriptorPath is left as "", so a rejected component never yields a usable path.
    /// </summary>
    private bool TryResolve(CwdBootstrapComponent component, out string descriptorPath, out string reason)
    {
        descriptorPath = "";
        if (!TrustedComponent(component)) { reason = "component_source_invalid"; return false; }
        // GetFullPath normalizes the combined path before the containment check. This check still
        // runs even though IsSafeInstallPathValue already rejected ".." segments.
        var installDirectory = Path.GetFullPath(Path.Combine(_root, component.InstallRelativePath));
        if (!IsUnderRoot(installDirectory)) { reason = "component_path_invalid"; return false; }
        descriptorPath = Path.Combine(installDirectory, DescriptorFileName);
        if (!IsUnderRoot(descriptorPath) || HasReparsePointOnExistingPath(descriptorPath))
        { reason = "component_path_invalid"; descriptorPath = ""; return false; }
        reason = "";
        return true;
    }

    /// <summary>
    /// Every field must equal a value derived from the component id and version, and PayloadSha256
    /// must be the uppercase hex SHA-256 of the joined fields. For id "tool", version "1.0.0" and
    /// path "tools/tool", the hashed string is
    /// "cwd.embedded.release|tool|1.0.0|tools/tool|install.tool". Changing any of those five fields
    /// changes the required hash.
    /// </summary>
    private static bool TrustedComponent(CwdBootstrapComponent component)
    {
        if (!CwdBootstrapManifestPolicy.IsSafeId(component.ComponentId)
            || !CwdBootstrapManifestPolicy.IsVersion(component.Version)
            || !IsSafeInstallPathValue(component.InstallRelativePath)
            || !string.Equals(component.TrustedSourceId, "cwd.embedded.release", StringComparison.Ordinal)
            || !string.Equals(component.SourceUri, "cwd://embedded/" + component.ComponentId + "/" + component.Version, StringComparison.Ordinal)
            || !HandlerMatches(component.DetectionHandlerId, "detect", component.ComponentId)
            || !HandlerMatches(component.InstallHandlerId, "install", component.ComponentId)
            || !HandlerMatches(component.UpgradeHandlerId, "upgrade", component.ComponentId)
            || !HandlerMatches(component.RollbackHandlerId, "rollback", component.ComponentId)
            || !HandlerMatches(component.UninstallHandlerId, "uninstall", component.ComponentId))
        {
            return false;
        }
        const string separator = "|";
        var fields = new[] { component.TrustedSourceId, component.ComponentId, component.Version, component.InstallRelativePath, component.InstallHandlerId };
        var canonical = string.Join(separator, fields);
        var expected = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical)));
        return string.Equals(component.PayloadSha256, expected, StringComparison.Ordinal);
    }

    /// <summary>
    /// For operation "detect" and id "tool", the only accepted value is "detect.tool".
    /// </summary>
    private static bool HandlerMatches(string value, string operation, string componentId)
        => string.Equals(value, $"{operation}.{componentId}", StringComparison.Ordinal);

    /// <summary>
    /// Splitting keeps empty entries, so a leading, trailing or doubled separator fails.
    /// "tools/my-tool" passes, while "/tools", "a//b", "tools/../x" and "C:x" fail. Only ASCII
    /// letters, digits, '-', '.' and '_' are allowed in a segment.
    /// </summary>
    private static bool IsSafeInstallPathValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || Path.IsPathFullyQualified(value) || value.Contains(':', StringComparison.Ordinal))
            return false;
        var segments = value.Split(['/', '\\'], StringSplitOptions.None);
        return segments.Length > 0 && segments.All(segment =>
            !string.IsNullOrWhiteSpace(segment) && segment is not "." and not ".." &&
            segment.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'));
    }

    /// <summary>
    /// Checks before and after creating the parent directories. The second check catches a reparse
    /// point that appears in the directory chain during creation. The parent directories are
    /// created even when the caller only goes on to delete.
    /// </summary>
    private bool TryEnsureWritablePath(string path, out string reason)
    {
        if (!IsUnderRoot(path) || HasReparsePointOnExistingPath(path))
        { reason = "component_path_invalid"; return false; }
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (HasReparsePointOnExistingPath(path)) { reason = "component_path_invalid"; return false; }
        reason = "";
        return true;
    }

    /// <summary>
    /// Compares case-insensitively on Windows and case-sensitively elsewhere, matching how the gate
    /// keys are compared.
    /// </summary>
    private bool IsUnderRoot(string path)
        => Path.GetFullPath(path).StartsWith(_rootPrefix, PathComparison);

    /// <summary>
    /// Walks from the root through each existing directory down to the file's parent and flags the
    /// first reparse point. Segments that do not exist yet are skipped. The file itself is checked
    /// last.
    /// </summary>
    private bool HasReparsePointOnExistingPath(string path)
    {
        var root = new DirectoryInfo(_root);
        if (root.Exists && root.Attributes.HasFlag(FileAttributes.ReparsePoint)) return true;
        var containing = Path.GetDirectoryName(path)!;
        var relative = Path.GetRelativePath(_root, containing);
        var current = root;
        foreach (var segment in relative.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
        {
            current = new DirectoryInfo(Path.Combine(current.FullName, segment));
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint)) return true;
        }
        return File.Exists(path) && File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint);
    }

    /// <summary>
    /// Only called with freshly generated tokens or tokens that passed IsRollbackToken, so the file
    /// name cannot leave ".rollback".
    /// </summary>
    private string RollbackPath(string rollbackToken) => Path.Combine(_root, RollbackDirectoryName, $"{rollbackToken}.json");
    /// <summary>
    /// The token must be 3 + 32 characters, with lowercase hex only; uppercase digits are rejected.
    /// </summary>
    private static bool IsRollbackToken(string? value)
        => value is not null && value.Length == 35 && value.StartsWith("rb-", StringComparison.Ordinal)
            && value.AsSpan(3).ToArray().All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// InstalledAt is left out of the comparison, so repeating an install of identical component
    /// data returns already_exact instead of rewriting the file.
    /// </summary>
    private static bool Matches(ComponentDescriptor descriptor, CwdBootstrapComponent component)
        => string.Equals(descriptor.ComponentId, component.ComponentId, StringComparison.Ordinal)
            && string.Equals(descriptor.Version, component.Version, StringComparison.Ordinal)
            && string.Equals(descriptor.TrustedSourceId, component.TrustedSourceId, StringComparison.Ordinal)
            && string.Equals(descriptor.SourceUri, component.SourceUri, StringComparison.Ordinal)
            && string.Equals(descriptor.PayloadSha256, component.PayloadSha256, StringComparison.Ordinal)
            && string.Equals(descriptor.InstallHandlerId, component.InstallHandlerId, StringComparison.Ordinal);

    /// <summary>
    /// Only the source URI's scheme and host are checked here. The exact-URI rule in
    /// TrustedComponent applies to incoming components, not to stored descriptors. A default
    /// InstalledAt is treated as a missing timestamp.
    /// </summary>
    private static bool ValidDescriptor(ComponentDescriptor? descriptor)
        => descriptor is not null && CwdBootstrapManifestPolicy.IsSafeId(descriptor.ComponentId)
            && CwdBootstrapManifestPolicy.IsVersion(descriptor.Version)
            && string.Equals(descriptor.TrustedSourceId, "cwd.embedded.release", StringComparison.Ordinal)
            && Uri.TryCreate(descriptor.SourceUri, UriKind.Absolute, out var source)
            && string.Equals(source.Scheme, "cwd", StringComparison.Ordinal)
            && string.Equals(source.Host, "embedded", StringComparison.Ordinal)
            && CwdBootstrapManifestPolicy.IsSha256(descriptor.PayloadSha256)
            && CwdBootstrapManifestPolicy.IsSafeId(descriptor.InstallHandlerId)
            && descriptor.InstalledAt != default;

    /// <summary>
    /// Equal counts, no duplicate names and every name in the expected set together mean the names
    /// are exactly that set. For example, seven properties with one name repeated fail the Distinct
    /// test.
    /// </summary>
    private static bool HasExactProperties(JsonElement element, IReadOnlySet<string> expected)
    {
        if (element.ValueKind is not JsonValueKind.Object) return false;
        var actual = element.EnumerateObject().Select(property => property.Name).ToArray();
        return actual.Length == expected.Count && actual.Distinct(StringComparer.Ordinal).Count() == actual.Length &&
            actual.All(expected.Contains);
    }

    private static byte[] Serialize<T>(T value) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, WatchdogJson.Options));
    /// <summary>
    /// The temporary file sits beside the target, so the move stays inside the same directory. The
    /// finally block removes the temporary file only if the move did not happen, because after a
    /// successful move it no longer exists.
    /// </summary>
    private static async Task WriteAtomicAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        var temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllBytesAsync(temporaryPath, bytes, cancellationToken);
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally { TryDeleteFile(temporaryPath); }
    }
    /// <summary>
    /// Best effort: I/O and access errors are swallowed so cleanup never replaces the original
    /// outcome or exception.
    /// </summary>
    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    /// <summary>
    /// A failed mutation never reports changed and never carries a rollback token.
    /// </summary>
    private static CwdBootstrapMutation Failed(string reason) => new(false, false, "", reason);
    private static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    private static StringComparer PathComparer => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
    private sealed record ComponentDescriptor(string ComponentId, string Version, string TrustedSourceId, string SourceUri,
        string PayloadSha256, string InstallHandlerId, DateTimeOffset InstalledAt);
    private sealed record RollbackDescriptor(string ComponentId, string InstallRelativePath, string PriorDescriptorBase64);
    private enum DescriptorState { Missing, Valid, Invalid }
    /// <summary>
    /// Bytes holds the raw file content for both Valid and Invalid loads, and is null only when the
    /// file is Missing.
    /// </summary>
    private sealed record DescriptorLoad(DescriptorState State, ComponentDescriptor? Descriptor, byte[]? Bytes);
}
