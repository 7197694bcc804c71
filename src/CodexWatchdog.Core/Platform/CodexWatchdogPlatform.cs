/*
 * Describes the platform the watchdog runs on: its kind, how it can monitor the agent, what it may
 * do there, and the default paths of the agent's home, its sessions, its app data and the
 * program's own files. The resolver computes each OS's defaults from a probe of the environment.
 */
using System.Runtime.InteropServices;

namespace CodexWatchdog.Platform;

/// <summary>
/// Names that mean one platform share one value (Windows and WindowsNative, Linux and
/// LinuxDesktop, MacOS, Macos and MacOsNative, Wsl and WslHostBridge).
/// </summary>
public enum CodexWatchdogPlatformKind
{
    Unknown,
    WindowsNative,
    WindowsWithWslCompanion,
    MacOsNative,
    LinuxDesktop,
    WslHostBridge,
    FreeBSD,
    Windows = WindowsNative,
    MacOS = MacOsNative,
    Macos = MacOsNative,
    Linux = LinuxDesktop,
    Wsl = WslHostBridge,
}

public enum PlatformMonitoringMode
{
    Unknown,
    NativeHost,
    WslHostBridge,
}

public enum PlatformOsKind
{
    Windows,
    MacOs,
    Linux,
}

public sealed record PlatformProbeInput(
    PlatformOsKind OsKind,
    string UserProfilePath,
    string RoamingAppDataPath,
    string LocalAppDataPath,
    IReadOnlyDictionary<string, string> EnvironmentVariables);

public sealed record CodexWatchdogPlatformProfile(
    CodexWatchdogPlatformKind Kind,
    PlatformMonitoringMode MonitoringMode,
    string DisplayName,
    bool IsWsl,
    bool SupportsCodexDesktopHost,
    bool SupportsProcessEnumeration,
    bool SupportsRepairExecution,
    string OperatorGuidance,
    string CodexHomePath,
    string CodexSessionsPath,
    IReadOnlyList<string> CodexAppDataCandidates,
    string ConfigPath,
    string SnapshotHistoryPath,
    string ActionHistoryPath,
    string BomLightPath);

public static class CodexWatchdogPlatformResolver
{
    private const string DataRootName = "CodexWatchdog";

    /// <summary>
    /// Probes the running process: its OS, the user's folders and its environment. An OS other than
    /// Windows, macOS and Linux resolves as FreeBSD only when it is FreeBSD, else Unknown, with
    /// monitoring Unknown.
    /// </summary>
    public static CodexWatchdogPlatformProfile Resolve()
    {
        var environment = Environment.GetEnvironmentVariables()
            .Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(entry => entry.Key.ToString() ?? "", entry => entry.Value?.ToString() ?? "", StringComparer.Ordinal);
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        PlatformOsKind? os = OperatingSystem.IsWindows() ? PlatformOsKind.Windows
            : OperatingSystem.IsMacOS() ? PlatformOsKind.MacOs
            : OperatingSystem.IsLinux() ? PlatformOsKind.Linux
            : null;
        if (os is null)
        {
            var profile = Resolve(new PlatformProbeInput(PlatformOsKind.Linux, userProfile, roaming, local, environment));
            return profile with
            {
                Kind = OperatingSystem.IsFreeBSD() ? CodexWatchdogPlatformKind.FreeBSD : CodexWatchdogPlatformKind.Unknown,
                MonitoringMode = PlatformMonitoringMode.Unknown,
                DisplayName = RuntimeInformation.OSDescription,
                OperatorGuidance = "This operating system is not a supported platform; paths follow the Unix defaults.",
            };
        }

        return Resolve(new PlatformProbeInput(os.Value, userProfile, roaming, local, environment));
    }

    public static CodexWatchdogPlatformProfile Resolve(PlatformProbeInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        var env = input.EnvironmentVariables ?? new Dictionary<string, string>();
        var home = input.UserProfilePath ?? "";
        var codexHome = Read(env, "CODEX_HOME") ?? Path.Combine(home, ".codex");
        var sessions = Path.Combine(codexHome, "sessions");

        switch (input.OsKind)
        {
            case PlatformOsKind.Windows:
            {
                var roaming = Blank(input.RoamingAppDataPath) ? Path.Combine(home, "AppData", "Roaming") : input.RoamingAppDataPath;
                var local = Blank(input.LocalAppDataPath) ? Path.Combine(home, "AppData", "Local") : input.LocalAppDataPath;
                var dataRoot = Path.Combine(roaming, DataRootName);
                return Create(
                    CodexWatchdogPlatformKind.WindowsNative,
                    PlatformMonitoringMode.NativeHost,
                    "Windows",
                    isWsl: false,
                    supportsDesktopHost: true,
                    guidance: "",
                    codexHome,
                    sessions,
                    [
                        Path.Combine(local, "Packages", "OpenAI.Codex_2p2nqsd0c76g0", "LocalCache", "Roaming", "Codex"),
                        Path.Combine(roaming, "Codex"),
                        Path.Combine(local, "Codex"),
                    ],
                    dataRoot,
                    @"C:\BoM-light");
            }
            case PlatformOsKind.MacOs:
            {
                var support = Path.Combine(home, "Library", "Application Support");
                return Create(
                    CodexWatchdogPlatformKind.MacOsNative,
                    PlatformMonitoringMode.NativeHost,
                    "macOS",
                    isWsl: false,
                    supportsDesktopHost: false,
                    guidance: "The Windows desktop host checks do not apply on macOS; files and processes are monitored locally.",
                    codexHome,
                    sessions,
                    [Path.Combine(support, "Codex")],
                    Path.Combine(support, DataRootName),
                    Path.Combine(home, "BoM-light"));
            }
            default:
            {
                var configHome = Read(env, "XDG_CONFIG_HOME") ?? Path.Combine(home, ".config");
                var dataRoot = Path.Combine(configHome, DataRootName);
                if (Read(env, "WSL_DISTRO_NAME") is { } distro)
                {
                    return Create(
                        CodexWatchdogPlatformKind.WslHostBridge,
                        PlatformMonitoringMode.WslHostBridge,
                        $"WSL ({distro})",
                        isWsl: true,
                        supportsDesktopHost: false,
                        guidance: "Running inside WSL: Windows host processes and the desktop app are not visible here; read them through the host bridge.",
                        codexHome,
                        sessions,
                        [Path.Combine(configHome, "Codex")],
                        dataRoot,
                        Path.Combine(home, "BoM-light"));
                }

                return Create(
                    CodexWatchdogPlatformKind.LinuxDesktop,
                    PlatformMonitoringMode.NativeHost,
                    "Linux",
                    isWsl: false,
                    supportsDesktopHost: false,
                    guidance: "The Windows desktop host checks do not apply on Linux; files and processes are monitored locally.",
                    codexHome,
                    sessions,
                    [Path.Combine(configHome, "Codex")],
                    dataRoot,
                    Path.Combine(home, "BoM-light"));
            }
        }
    }

    private static CodexWatchdogPlatformProfile Create(
        CodexWatchdogPlatformKind kind,
        PlatformMonitoringMode mode,
        string displayName,
        bool isWsl,
        bool supportsDesktopHost,
        string guidance,
        string codexHome,
        string sessions,
        IReadOnlyList<string> appDataCandidates,
        string dataRoot,
        string bomLightPath)
    {
        return new CodexWatchdogPlatformProfile(
            kind,
            mode,
            displayName,
            isWsl,
            SupportsCodexDesktopHost: supportsDesktopHost,
            SupportsProcessEnumeration: true,
            SupportsRepairExecution: !isWsl,
            guidance,
            codexHome,
            sessions,
            appDataCandidates,
            ConfigPath: Path.Combine(dataRoot, "config.json"),
            SnapshotHistoryPath: Path.Combine(dataRoot, "snapshot-history.jsonl"),
            ActionHistoryPath: Path.Combine(dataRoot, "action-history.jsonl"),
            bomLightPath);
    }

    private static string? Read(IReadOnlyDictionary<string, string> env, string name)
        => env.TryGetValue(name, out var value) && !Blank(value) ? value : null;

    private static bool Blank(string? value) => string.IsNullOrWhiteSpace(value);
}
