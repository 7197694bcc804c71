/*
 * Immutable records for product presentation: navigation entries with English and Chinese labels,
 * plus flags for access and feedback availability.
 */
namespace CodexWatchdog.Core;

public sealed record CwdNavigationItem(
    CwdPrimaryPage Page,
    string Label,
    string ChineseLabel);

public sealed record CwdProductAccessPresentation(
    bool AllCoreCapabilitiesFree,
    bool RegistrationRequired,
    bool OptionalAccountAvailable,
    bool AnonymousFeedbackAvailable,
    bool SignedInFeedbackAvailable);
