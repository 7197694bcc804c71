using CodexWatchdog.Core;
using CodexWatchdog.Storage;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Façade the UI calls to read tool state and to install or toggle tools; each call reloads the
/// registry and usage log from disk, so no state is cached between calls.
/// </summary>
public sealed class UiToolCenterService( string configPath, string toolsRootDirectory, string registryPath, string ledgerPath, Func<HttpClient> httpClientFactory ) : IUiToolCenterService
{
    private readonly string _configPath = configPath;
    private readonly string _toolsRootDirectory = toolsRootDirectory;
    private readonly string _registryPath = registryPath;
    private readonly string _ledgerPath = ledgerPath;
    private readonly Func<HttpClient> _httpClientFactory = httpClientFactory;

    /// <summary>
    /// A blank config path, or one with no directory part, yields the no-op service; otherwise the
    /// tools folder, registry and usage log all sit beside the config file.
    /// </summary>
    public static IUiToolCenterService CreateDefault( string configPath )
    {
        if ( string.IsNullOrWhiteSpace( configPath ) )
        {
            return NoopUiToolCenterService.Instance;
        }

        string? root = Path.GetDirectoryName( configPath );

        if ( string.IsNullOrWhiteSpace( root ) )
        {
            return NoopUiToolCenterService.Instance;
        }

        return new UiToolCenterService(
            configPath,
            Path.Combine( root, "tools" ),
            Path.Combine( root, "tools-registry.json" ),
            Path.Combine( root, "tool-usage.jsonl" ),
            static () => new HttpClient { Timeout = TimeSpan.FromMinutes( 5 ) } );
    }

    public IReadOnlyDictionary<string, ToolRuntimeStatus> LoadLocalStatuses(
        IReadOnlyDictionary<string, ToolRuntimeStatus> currentStatuses )
    {
        // Starts from the caller's statuses so tools absent from the registry keep their current
        // entry; only registered tools are overwritten.
        Dictionary<string, ToolRuntimeStatus> statuses = new( currentStatuses, StringComparer.OrdinalIgnoreCase );
        IReadOnlyList<ToolUsageEvent> latestUsage = ToolUsageLedgerStore.ReadLatest( _ledgerPath, 100 );
        // Keeps the first event per tool from the latest 100, so correctness depends on ReadLatest
        // returning newest first; a tool whose last event is older than those 100 gets no usage.
        Dictionary<string, ToolUsageEvent> usageByTool = latestUsage
            .GroupBy( static entry => entry.ToolId, StringComparer.OrdinalIgnoreCase )
            .ToDictionary( static group => group.Key, static group => group.First(), StringComparer.OrdinalIgnoreCase );

        ToolInstallRegistry registry = ToolRegistryStore.Load( _registryPath );

        foreach ( ToolInstallRecord record in registry.Tools )
        {
            // Status for a registered tool comes from the built-in catalog, not the online feed,
            // so this works offline.
            ToolStoreItem storeItem = ResolveStoreItem( record.Id );
            usageByTool.TryGetValue( record.Id, out ToolUsageEvent? latestToolUsage );
            statuses[record.Id] = ToolRuntimeStatus.From(
                storeItem,
                ResolveLocalInstallRecord( record ),
                latestToolUsage );
        }

        return statuses;
    }

    /// <summary>
    /// Not installed means install; disabled means enable; every other state, including ready or
    /// missing entry, means disable.
    /// </summary>
    public async Task<UiToolCenterActionResult> RunAsync(
        string toolId,
        ToolRuntimeStatus currentStatus,
        CancellationToken cancellationToken )
    {
        switch ( currentStatus.State )
        {
            case ToolAvailabilityState.NotInstalled:
                return await InstallAsync( toolId, currentStatus, cancellationToken ).ConfigureAwait( false );
            case ToolAvailabilityState.InstalledOff:
                return ToggleInstalledTool( toolId, enable: true, currentStatus );
            default:
                return ToggleInstalledTool( toolId, enable: false, currentStatus );
        }
    }

    private async Task<UiToolCenterActionResult> InstallAsync(
        string toolId,
        ToolRuntimeStatus currentStatus,
        CancellationToken cancellationToken )
    {
        // Config is reread on each install so Store setting changes apply without restarting.
        WatchdogConfig config = ConfigStore.LoadOrCreate( _configPath );

        if ( !config.ToolStore.Enabled )
        {
            return new UiToolCenterActionResult( false, "Tool Store is disabled.", currentStatus );
        }

        if ( !Uri.TryCreate( config.ToolStore.FeedUrl, UriKind.Absolute, out Uri? feedUri ) )
        {
            return new UiToolCenterActionResult( false, "Tool Store feed URL is invalid.", currentStatus );
        }

        using HttpClient manifestHttp = _httpClientFactory();
        ToolStoreManifestClient client = new( manifestHttp );
        ToolStoreManifest manifest = await client.FetchAsync( feedUri, cancellationToken ).ConfigureAwait( false );
        // Only an entry matching id, configured channel and the win-x64 platform is installable;
        // the first such match wins if the feed repeats one.
        ToolStoreItem? item = manifest.Tools.FirstOrDefault( tool =>
            string.Equals( tool.Id, toolId, StringComparison.OrdinalIgnoreCase ) &&
            string.Equals( tool.Channel, config.ToolStore.Channel, StringComparison.OrdinalIgnoreCase ) &&
            string.Equals( tool.Platform, "win-x64", StringComparison.OrdinalIgnoreCase ) );

        if ( item is null )
        {
            return new UiToolCenterActionResult( false, "Tool is not available in the verified Store feed.", currentStatus );
        }

        using HttpClient packageHttp = _httpClientFactory();
        ToolPackageInstaller installer = new(
            _toolsRootDirectory,
            _registryPath,
            _ledgerPath,
            new HttpToolPackageDownloader( packageHttp ) );

        ToolPackageInstallResult result = await installer.InstallAsync( item, cancellationToken ).ConfigureAwait( false );

        if ( !result.Succeeded )
        {
            return new UiToolCenterActionResult( false, result.Message, currentStatus );
        }

        // Reloaded after install to pick up the record the installer wrote; First throws if the
        // installer succeeded without registering this id.
        ToolInstallRecord installed = ToolRegistryStore.Load( _registryPath ).Tools.First( tool =>
            string.Equals( tool.Id, toolId, StringComparison.OrdinalIgnoreCase ) );
        ToolUsageEvent? usage = ToolUsageLedgerStore.ReadLatest( _ledgerPath, 20 )
            .FirstOrDefault( entry => string.Equals( entry.ToolId, toolId, StringComparison.OrdinalIgnoreCase ) );

        return new UiToolCenterActionResult(
            true,
            result.Message,
            ToolRuntimeStatus.From( item, installed, usage ) );
    }

    private UiToolCenterActionResult ToggleInstalledTool(
        string toolId,
        bool enable,
        ToolRuntimeStatus currentStatus )
    {
        ToolInstallRegistry registry = ToolRegistryStore.Load( _registryPath );
        ToolInstallRecord? installed = registry.Tools.FirstOrDefault( tool =>
            string.Equals( tool.Id, toolId, StringComparison.OrdinalIgnoreCase ) );

        if ( installed is null )
        {
            return new UiToolCenterActionResult( false, "Tool is not installed.", currentStatus );
        }

        // Entry presence is checked once and reused for both the health status and the log message
        // so they agree.
        bool entryPresent = File.Exists( Path.GetFullPath( Path.Combine( installed.InstallPath, installed.EntryPath ) ) );
        ToolInstallRecord updated = installed with
        {
            Enabled = enable,
            HealthStatus = enable
                ? ( entryPresent ? "ready" : "missing_entry" )
                : "installed"
        };

        // Replaces every record with this id, case-insensitively, by the single updated one, and
        // keeps the registry sorted by id.
        ToolInstallRecord[] tools = registry.Tools
            .Where( tool => !string.Equals( tool.Id, toolId, StringComparison.OrdinalIgnoreCase ) )
            .Append( updated )
            .OrderBy( tool => tool.Id, StringComparer.OrdinalIgnoreCase )
            .ToArray();

        // Registry is saved before the log entry, so a failed append still leaves the toggle
        // applied.
        ToolRegistryStore.Save( _registryPath, new ToolInstallRegistry( tools ) );
        string action = enable ? "enabled" : "disabled";
        // Toggles log a zero value, as no tool process runs.
        ToolUsageLedgerStore.Append(
            _ledgerPath,
            new ToolUsageEvent(
                DateTimeOffset.Now,
                toolId,
                enable ? "enable" : "disable",
                action,
                0,
                enable ? ( entryPresent
                    ? "Enabled; entry file is present."
                    : "Enabled but entry file is missing." ) : "Disabled by owner." ) );

        // Reads back the event just appended so the returned status shows it.
        ToolUsageEvent? latest = ToolUsageLedgerStore.ReadLatest( _ledgerPath, 20 )
            .FirstOrDefault( entry => string.Equals( entry.ToolId, toolId, StringComparison.OrdinalIgnoreCase ) );

        return new UiToolCenterActionResult(
            true,
            enable ? $"Enabled {updated.Name}." : $"Disabled {updated.Name}.",
            ToolRuntimeStatus.From( ResolveStoreItem( toolId ), updated, latest ) );
    }

    /// <summary>
    /// Unknown ids get a placeholder with version "unknown", stable channel and win-x64, so status
    /// building never sees null.
    /// </summary>
    private static ToolStoreItem ResolveStoreItem( string toolId )
    {
        return ToolStoreCatalog.DefaultItems.FirstOrDefault( item =>
                   string.Equals( item.Id, toolId, StringComparison.OrdinalIgnoreCase ) )
               ?? new ToolStoreItem(
                   toolId,
                   toolId,
                   "unknown",
                   "stable",
                   "win-x64",
                   false,
                   $"https://store.example/tools/{toolId}/unknown/win-x64.zip",
                   new string( '0', 64 ),
                   string.Empty,
                   string.Empty,
                   string.Empty,
                   string.Empty );
    }

    /// <summary>
    /// Marks the record "missing_entry" when its entry file is gone; the saved registry is left
    /// unchanged.
    /// </summary>
    private static ToolInstallRecord ResolveLocalInstallRecord( ToolInstallRecord record )
    {
        string entryPath = Path.Combine( record.InstallPath, record.EntryPath );
        return File.Exists( Path.GetFullPath( entryPath ) )
            ? record
            : record with { HealthStatus = "missing_entry" };
    }
}
