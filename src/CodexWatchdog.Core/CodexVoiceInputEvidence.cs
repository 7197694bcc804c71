/*
 * Holds the result of a voice input diagnostic as an immutable record covering microphone access,
 * capture device counts, package details and dictation key bindings. Most of its string fields
 * default to "Unknown". The Unsupported factory builds the result for platforms where the
 * diagnostic cannot run, filling fields with marker values instead of real readings.
 */
namespace CodexWatchdog.Core;

/// <summary>
/// Only the first seven values are required. The rest default to "Unknown", so a caller that
/// gathers partial evidence can leave them out. The device counts are plain ints, and Unsupported
/// sets them to -1 to show they were not measured.
/// </summary>
public sealed record CodexVoiceInputEvidence(
    bool IsSupportedPlatform,
    string GlobalMicrophoneAccess,
    string DesktopAppMicrophoneAccess,
    int CaptureDeviceCount,
    int ActiveCaptureDeviceCount,
    string SuggestedCause,
    string PrivacyBoundary,
    string CodexAppMicrophoneAccess = "Unknown",
    string CodexAppLastMicrophoneUsedAt = "Unknown",
    string CodexPackageName = "Unknown",
    string CodexPackageVersion = "Unknown",
    string CodexPackageInstalledAt = "Unknown",
    string CodexPackageMicrophoneCapability = "Unknown",
    string CodexPackageCapabilitySummary = "Unknown",
    string RecommendedFix = "Unknown",
    string LegacyDictationBinding = "Unknown",
    string GlobalDictationHoldBinding = "Unknown",
    string GlobalDictationToggleBinding = "Unknown",
    string GlobalDictationConfiguredHotkey = "Unknown",
    string GlobalDictationConfiguredToggleHotkey = "Unknown",
    string GlobalDictationKeepVisible = "Unknown",
    string VoiceInputVisibilityState = "Unknown",
    string VisibilityRepairPlan = "Unknown")
{
    /// <summary>
    /// Returns a record with IsSupportedPlatform false, both access fields set to "Unsupported" and
    /// both device counts at -1. A null, empty or whitespace reason such as "  " falls back to the
    /// generic not-supported message, while any other reason becomes the suggested cause unchanged.
    /// Every optional field is passed explicitly as "Unknown" except RecommendedFix, which points
    /// to the Windows host.
    /// </summary>
    public static CodexVoiceInputEvidence Unsupported(string reason) =>
        new(
            IsSupportedPlatform: false,
            GlobalMicrophoneAccess: "Unsupported",
            DesktopAppMicrophoneAccess: "Unsupported",
            CaptureDeviceCount: -1,
            ActiveCaptureDeviceCount: -1,
            SuggestedCause: string.IsNullOrWhiteSpace(reason)
                ? "Voice input diagnostics are not supported on this platform."
                : reason,
            PrivacyBoundary: "system microphone metadata only",
            CodexAppMicrophoneAccess: "Unknown",
            CodexAppLastMicrophoneUsedAt: "Unknown",
            CodexPackageName: "Unknown",
            CodexPackageVersion: "Unknown",
            CodexPackageInstalledAt: "Unknown",
            CodexPackageMicrophoneCapability: "Unknown",
            CodexPackageCapabilitySummary: "Unknown",
            RecommendedFix: "Run this diagnostic from the supported Windows ChatGPT Desktop host.",
            LegacyDictationBinding: "Unknown",
            GlobalDictationHoldBinding: "Unknown",
            GlobalDictationToggleBinding: "Unknown",
            GlobalDictationConfiguredHotkey: "Unknown",
            GlobalDictationConfiguredToggleHotkey: "Unknown",
            GlobalDictationKeepVisible: "Unknown",
            VoiceInputVisibilityState: "Unknown",
            VisibilityRepairPlan: "Unknown");
}
