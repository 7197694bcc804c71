/*
 * Checks bootstrap manifest envelopes without acting on them. CreateEnvelope hashes a manifest,
 * and TryValidate stops at the first failed rule and reports a fixed reason code. Checks run in
 * order: manifest fields and component count, then the recomputed hash, then for each component
 * its fields, embedded source URI, install path, duplicate id and dependencies.
 */
using System.Security.Cryptography;

namespace CodexWatchdog.Core;

/// <summary>
/// Validates content-addressed installation metadata without installing, executing, publishing,
/// or reading user data.
/// </summary>
public static class CwdBootstrapManifestPolicy
{
    public const string TrustedEmbeddedSourceId = "cwd.embedded.release";
    public const int MaxComponents = 32;
    /// <summary>
    /// An install path with a segment matching any of these names, in any letter case, makes
    /// IsSafeRelativeInstallPath fail.
    /// </summary>
    private static readonly HashSet<string> ProtectedPathSegments = new(StringComparer.OrdinalIgnoreCase)
    {
        ".codex", "chatgpt", "openai", "packages", "sessions", "profiles", "cookies", "credentials"
    };

    /// <summary>Creates the envelope with its SHA-256 identity.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="manifest"/> is null.</exception> 
    public static CwdBootstrapManifestEnvelope CreateEnvelope(CwdBootstrapManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return new CwdBootstrapManifestEnvelope(manifest, ComputeManifestSha256(manifest));
    }

    /// <summary>Validates all Manifest, Component, and bounded dependency contracts.</summary>
    public static bool TryValidate(CwdBootstrapManifestEnvelope? envelope, out string reason)
    {
        reason = "";
        if (envelope?.Manifest is not { } manifest) { reason = "cwd_bootstrap_manifest_missing"; return false; }
        // A default CreatedAt, a null or empty component list, or more than 32 components is
        // reported as invalid.
        if (!IsSafeId(manifest.ManifestId) || !IsVersion(manifest.ManifestVersion) ||
            !IsVersion(manifest.ProductVersion) || manifest.CreatedAt == default ||
            manifest.Components is not { Count: > 0 } || manifest.Components.Count > MaxComponents)
        { reason = "cwd_bootstrap_manifest_invalid"; return false; }
        // The stored hash must equal the recomputed one under ordinal comparison;
        // ComputeManifestSha256 returns uppercase hex, so a lowercase copy of the right hash still
        // mismatches.
        if (!IsSha256(envelope.ManifestSha256) ||
            !string.Equals(envelope.ManifestSha256, ComputeManifestSha256(manifest), StringComparison.Ordinal))
        { reason = "cwd_bootstrap_manifest_hash_mismatch"; return false; }

        // Ids of components already checked; a dependency counts only if it is here, so a
        // self-dependency fails because a component is added only after its own dependencies pass.
        var settled = new HashSet<string>(StringComparer.Ordinal);
        foreach (var component in manifest.Components)
        {
            if (!ValidateComponent(component, out reason)) { return false; }
            if (settled.Contains(component.ComponentId))
            { reason = "cwd_bootstrap_component_duplicate"; return false; }
            var declared = new HashSet<string>(StringComparer.Ordinal);
            foreach (var dependencyId in component.DependencyIds)
            {
                if (!IsSafeId(dependencyId) || !declared.Add(dependencyId))
                { reason = "cwd_bootstrap_dependency_invalid"; return false; }
                if (!manifest.Components.Any(candidate => string.Equals(candidate.ComponentId, dependencyId, StringComparison.Ordinal)))
                { reason = "cwd_bootstrap_dependency_invalid"; return false; }
                // Dependencies must appear before dependents; this rejects cycles and missing graph edges.
                if (!settled.Contains(dependencyId))
                { reason = "cwd_bootstrap_dependency_order_invalid"; return false; }
            }
            settled.Add(component.ComponentId);
        }
        return true;
    }

    /// <summary>
    /// Allows 1 to 128 ASCII letters, digits, '-', '.' or '_'; null and whitespace-only values are
    /// rejected.
    /// </summary>
    public static bool IsSafeId(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 128 &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

    public static bool IsSha256(string? value) => value is { Length: 64 } && value.All(Uri.IsHexDigit);
    /// <summary>
    /// Version.TryParse needs at least two parts and leaves Build at -1 when only two are given, so
    /// "1.0" fails while "1.0.0" and four-part versions pass.
    /// </summary>
    public static bool IsVersion(string? value) => Version.TryParse(value, out var version) &&
        version.Major >= 0 && version.Minor >= 0 && version.Build >= 0;

    /// <summary>
    /// The hash covers the JSON text produced with WatchdogJson.Options, so it depends on those
    /// options and on the order of components and dependency ids.
    /// </summary>
    public static string ComputeManifestSha256(CwdBootstrapManifest manifest)
    {
        var canonical = System.Text.Json.JsonSerializer.Serialize(manifest, WatchdogJson.Options);
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(canonical)));
    }

    private static bool ValidateComponent(CwdBootstrapComponent component, out string reason)
    {
        reason = "";
        if (!IsSafeId(component.ComponentId) || !IsVersion(component.Version) || !IsSha256(component.PayloadSha256) ||
            !Enum.IsDefined(component.Permission) || !IsSafeId(component.DetectionHandlerId) ||
            !IsSafeId(component.InstallHandlerId) || !IsSafeId(component.UpgradeHandlerId) ||
            !IsSafeId(component.RollbackHandlerId) || !IsSafeId(component.UninstallHandlerId) ||
            component.DependencyIds is null || component.DependencyIds.Count > MaxComponents)
        { reason = "cwd_bootstrap_component_invalid"; return false; }
        if (!string.Equals(component.TrustedSourceId, TrustedEmbeddedSourceId, StringComparison.Ordinal) ||
            !Uri.TryCreate(component.SourceUri, UriKind.Absolute, out var source) ||
            !string.Equals(source.Scheme, "cwd", StringComparison.Ordinal) ||
            !string.Equals(source.Host, "embedded", StringComparison.Ordinal) ||
            !string.Equals(source.AbsolutePath, $"/{component.ComponentId}/{component.Version}", StringComparison.Ordinal))
        { reason = "cwd_bootstrap_source_invalid"; return false; }

        // A component without a safe relative install path is rejected.
        if (!IsSafeRelativeInstallPath(component.InstallRelativePath))
        { reason = "cwd_bootstrap_install_path_invalid"; return false; }
        return true;
    }

    private static bool IsSafeRelativeInstallPath(string? value)
    {
        // Fully qualified paths and any colon are rejected before the segment checks, so "C:tmp"
        // fails although it is not fully qualified.
        if (string.IsNullOrWhiteSpace(value) || Path.IsPathFullyQualified(value) || value.Contains(':', StringComparison.Ordinal))
        { return false; }
        // Both slash kinds split segments, and a leading, trailing or doubled slash gives an empty
        // segment that fails; "components/runtime/dependencies" passes, while "a//b", "x/../y" and
        // "data/Sessions" fail.
        return value.Split(['/', '\\'], StringSplitOptions.None) is { Length: > 0 } segments && segments.All(segment =>
            !string.IsNullOrWhiteSpace(segment) && segment is not "." and not ".." &&
            !ProtectedPathSegments.Contains(segment) && segment.All(character =>
                char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_'));
    }
}
