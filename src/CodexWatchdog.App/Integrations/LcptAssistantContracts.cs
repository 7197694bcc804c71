/*
 * Immutable records that describe one assistant work item: its IDs, a target-verified flag, nine
 * linked work records, one permission flag per stage, and whether a provider is available.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.Integrations;

public sealed record LcptWorkRecords(
    LcptWorkTurn Turn,
    LcptWorkContext Context,
    LcptWorkGeneration Generation,
    LcptWorkDraft Draft,
    LcptWorkReview Review,
    LcptWorkAction Action,
    LcptWorkReceipt Receipt,
    LcptWorkTarget Target,
    LcptWorkDevice Device);

/// <summary>
/// The flags are independent booleans, so none of them implies another.
/// </summary>
public sealed record LcptWorkPermissions(
    bool View,
    bool Analyze,
    bool Generate,
    bool Review,
    bool Prepare,
    bool Send,
    bool Readback,
    bool Edit);

public sealed record LcptWorkMetadata(
    string WorkId,
    string TargetId,
    string SnapshotId,
    bool TargetVerified,
    LcptWorkRecords Records,
    LcptWorkPermissions Permissions,
    bool ProviderAvailable);

/// <summary>
/// A plain label and value pair.
/// </summary>
public sealed record LcptAssistantFact(string Label, string Value);
