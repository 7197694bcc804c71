/*
 * Turns collected platform evidence into labelled display strings for the operator panel. Every
 * text property is recomputed on each read from the positional record values, so the record holds
 * no other state. Each string property falls back to a fixed placeholder when its source is null,
 * empty or whitespace, so a bound view never shows a blank cell. Each capability flag maps to a
 * fixed yes/no wording.
 */
namespace CodexWatchdog.App.ViewModels;

public sealed record PlatformEnvironmentSummaryViewModel(
    string Kind,
    string MonitoringMode,
    string DisplayName,
    bool IsWsl,
    bool SupportsCodexDesktopHost,
    bool SupportsProcessEnumeration,
    bool SupportsRepairExecution,
    string OperatorGuidance,
    string CodexHomePath,
    string CodexSessionsPath,
    int CodexAppDataCandidateCount,
    string ConfigPath,
    string SnapshotHistoryPath,
    string BomLightPath)
{
    /// <summary>
    /// Shared placeholder for use before any evidence exists; all flags are false, so every
    /// capability text shows its negative wording and the count renders as "0 app data candidates".
    /// </summary>
    public static PlatformEnvironmentSummaryViewModel Empty { get; } = new(
        "Unknown",
        "Unknown",
        "Unknown",
        false,
        false,
        false,
        false,
        "No platform evidence collected yet.",
        "",
        "",
        0,
        "",
        "",
        "");

    /// <summary>
    /// Falls back to Kind, which is not itself checked, so a blank Kind still yields a blank title.
    /// </summary>
    public string TitleText => string.IsNullOrWhiteSpace(DisplayName) ? Kind : DisplayName;

    public string ModeText => string.IsNullOrWhiteSpace(MonitoringMode) ? "Unknown" : MonitoringMode;

    public string DesktopHostText => SupportsCodexDesktopHost
        ? "Desktop Host: Yes"
        : "Desktop Host: No";

    public string ProcessText => SupportsProcessEnumeration
        ? "Process: Available"
        : "Process: No-op";

    public string RepairText => SupportsRepairExecution
        ? "Repair: Guarded"
        : "Repair: Disabled";

    public string CodexHomeText => string.IsNullOrWhiteSpace(CodexHomePath)
        ? "No Codex home path"
        : CodexHomePath;

    public string SessionsPathText => string.IsNullOrWhiteSpace(CodexSessionsPath)
        ? "No sessions path"
        : CodexSessionsPath;

    public string ConfigPathText => string.IsNullOrWhiteSpace(ConfigPath)
        ? "No config path"
        : ConfigPath;

    public string HistoryPathText => string.IsNullOrWhiteSpace(SnapshotHistoryPath)
        ? "No history path"
        : SnapshotHistoryPath;

    public string BomLightPathText => string.IsNullOrWhiteSpace(BomLightPath)
        ? "No BoM Light path"
        : BomLightPath;

    /// <summary>
    /// Only exactly 1 gets the singular; 0 gives "0 app data candidates" and 1234 gives "1,234 app
    /// data candidates" with N0 grouping from the current culture.
    /// </summary>
    public string AppDataCandidateText => CodexAppDataCandidateCount == 1
        ? "1 app data candidate"
        : $"{CodexAppDataCandidateCount:N0} app data candidates";

    public string GuidanceText => string.IsNullOrWhiteSpace(OperatorGuidance)
        ? "No platform guidance."
        : OperatorGuidance;

    /// <summary>
    /// When IsWsl is true the fixed bridge warning replaces the guidance entirely, so
    /// OperatorGuidance is not shown through this property.
    /// </summary>
    public string WarningText => IsWsl
        ? "WSL bridge: Windows host evidence required for Desktop state"
        : GuidanceText;
}
