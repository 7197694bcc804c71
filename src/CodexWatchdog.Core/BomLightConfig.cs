/*
 * Connection settings for a companion service on the loopback address. The link, repair chat and
 * automatic sending of repair packages all start off and must each be enabled.
 */
namespace CodexWatchdog.Core;

public sealed record BomLightConfig
{
    public bool Enabled { get; init; }
    public string BaseUrl { get; init; } = "http://127.0.0.1:8765";
    public string BomLightPath { get; init; } = @"C:\BoM-light";
    public bool RepairChatEnabled { get; init; }
    public bool AutoSendRepairPackage { get; init; }
    public string TargetIdPattern { get; init; } = "CWd-{yyyyMMdd}";
    public string ProjectId { get; init; } = "codex-watchdog";

    public static BomLightConfig CreateDefault() => new();
}
