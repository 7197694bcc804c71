/*
 * Immutable record for one routing target; thread and conversation fields may be null.
 */
namespace CodexWatchdog.Core;

public sealed record CodexDiagnosticRouteTarget(
    string TargetId,
    string TargetKind,
    string? ThreadId,
    string? ConversationName,
    string DesktopUri,
    string DiagnosticBoxId,
    DateTimeOffset ObservedAt,
    bool MetadataOnly);
