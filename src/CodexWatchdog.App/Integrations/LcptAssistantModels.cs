/*
 * Records for the owner choices read by the assistant client, each option labelled as account /
 * instance.
 */
namespace CodexWatchdog.App.Integrations;

public sealed record LcptOwnerOption(
    string AccountId,
    string InstanceId,
    string WorkId,
    bool PadConfigured)
{
    public string Label => $"{AccountId} / {InstanceId}";
}

public sealed record LcptOwnerOptions(
    string State,
    IReadOnlyList<LcptOwnerOption> Items);
