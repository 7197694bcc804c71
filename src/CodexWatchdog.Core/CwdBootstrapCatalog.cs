/*
 * Builds the default bootstrap manifest envelope from a fixed list of ten components. Every field
 * of each component is derived from its id. The manifest is wrapped through
 * CwdBootstrapManifestPolicy.CreateEnvelope, so the envelope carries the manifest's SHA-256. The
 * list is ordered so each dependency appears before any component naming it, which is the order
 * TryValidate demands.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// Provides the pinned CWD 0.3.5 detection component graph. No installer, service, shell,
/// browser, recovery, or mutation path is included.
/// </summary>
public static class CwdBootstrapCatalog
{
    public static CwdBootstrapManifestEnvelope CreateDefault()
    {
        // Order matters: TryValidate rejects a component whose dependency has not appeared
        // earlier, so a new entry must go after every component it lists.
        var components = new List<CwdBootstrapComponent>
        {
            Component("runtime.dependencies", []),
            Component("metadata.probes", ["runtime.dependencies"]),
            Component("event.history.store", ["runtime.dependencies"]),
            Component("evidence.rule.catalog", ["runtime.dependencies"]),
            Component("diagnostic.box.state", ["event.history.store"]),
            Component("diagnostic.package.writer", ["evidence.rule.catalog"]),
            Component("conversation.gateway.config", ["diagnostic.box.state", "diagnostic.package.writer"]),
            Component("background.observation.settings", ["metadata.probes", "event.history.store"]),
            Component("component.health.checks", ["conversation.gateway.config", "background.observation.settings"]),
            Component("rollback.uninstall.metadata", ["component.health.checks"])
        };
        var manifest = new CwdBootstrapManifest(
            "cwd.bootstrap.0.3.5",
            "1.0.0",
            "0.3.5",
            new DateTimeOffset(2026, 7, 31, 0, 0, 0, TimeSpan.Zero),
            components);
        return CwdBootstrapManifestPolicy.CreateEnvelope(manifest);
    }

    private static CwdBootstrapComponent Component(string componentId, IReadOnlyList<string> dependencies)
    {
        // Example: "diagnostic.box.state" gives install path "components/diagnostic/box/state" and
        // install handler "install.diagnostic.box.state"; the path's segments keep only id
        // characters, as IsSafeRelativeInstallPath requires.
        var relative = $"components/{componentId.Replace('.', '/')}";
        var handler = $"install.{componentId}";
        const string separator = "|";
        var identity = string.Join(
            separator,
            "cwd.embedded.release",
            componentId,
            "0.3.5",
            relative,
            handler);
        // The payload hash is SHA-256 of the pipe-joined identity string, not of any payload
        // bytes, returned as 64 uppercase hex characters so it satisfies IsSha256.
        var payloadHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(identity)));
        return new CwdBootstrapComponent(
            componentId,
            "0.3.5",
            CwdBootstrapManifestPolicy.TrustedEmbeddedSourceId,
            $"cwd://embedded/{componentId}/0.3.5",
            payloadHash,
            relative,
            CwdBootstrapPermission.StandardUser,
            $"detect.{componentId}",
            handler,
            $"upgrade.{componentId}",
            $"rollback.{componentId}",
            $"uninstall.{componentId}",
            dependencies);
    }
}
