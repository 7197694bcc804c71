/*
 * Root settings record with one section per feature area. Each section is filled by its
 * initializer when left unset, so an object initializer that omits sections still yields a
 * complete configuration.
 */
namespace CodexWatchdog.Core;

public sealed record WatchdogConfig
{
    public int SchemaVersion { get; init; } = 9;
    public string Language { get; init; } = "auto";
    public AccountConfig Account { get; init; } = AccountConfig.CreateDefault();
    public BomLightConfig BomLight { get; init; } = BomLightConfig.CreateDefault();
    public ToolStoreConfig ToolStore { get; init; } = ToolStoreConfig.CreateDefault();
    public UiPreferencesConfig Ui { get; init; } = UiPreferencesConfig.CreateDefault();
    public VoiceInputConfig VoiceInput { get; init; } = VoiceInputConfig.CreateDefault();
    /// <summary>
    /// Lcpt is the only section built with its parameterless constructor instead of a CreateDefault
    /// factory.
    /// </summary>
    public LcptConfig Lcpt { get; init; } = new();
    public UpdateConfig Update { get; init; } = UpdateConfig.CreateDefault();
    public RepairMethodPackConfig RepairMethods { get; init; } = RepairMethodPackConfig.CreateDefault();
    public FeedbackConfig Feedback { get; init; } = FeedbackConfig.CreateDefault();

    /// <summary>
    /// Same result as new(), with every property initializer applied.
    /// </summary>
    public static WatchdogConfig CreateDefault() => new();
}
