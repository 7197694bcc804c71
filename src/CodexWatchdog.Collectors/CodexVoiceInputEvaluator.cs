/*
 * Turns voice-input evidence into warning findings that explain why dictation may be hidden or
 * blocked. Evaluate runs four independent checks in a fixed order. Each check adds at most one
 * Warning finding tagged voice_input with a fixed confidence, so the result holds zero to four
 * findings in that order. String fields are compared case-insensitively against fixed tokens, and
 * null or unrecognised values never raise a finding.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public static class CodexVoiceInputEvaluator
{
    public static IReadOnlyList<Finding> Evaluate(CodexVoiceInputEvidence? evidence)
    {
        // Missing evidence or an unsupported platform returns the shared empty array, so every
        // check below can assume evidence is non-null.
        if (evidence is null || !evidence.IsSupportedPlatform)
        {
            return Array.Empty<Finding>();
        }

        var findings = new List<Finding>();
        // Either hidden-visibility token raises the same finding; string.Equals returns false for
        // a null state, so an unset state stays silent.
        if (string.Equals(evidence.VoiceInputVisibilityState, "HiddenLegacyBinding", StringComparison.OrdinalIgnoreCase)
            || string.Equals(evidence.VoiceInputVisibilityState, "HiddenNoGlobalDictationShortcut", StringComparison.OrdinalIgnoreCase))
        {
            findings.Add(new Finding(
                "F_CODEX_VOICE_INPUT_GLOBAL_DICTATION_HIDDEN",
                "Codex global dictation is hidden because no current shortcut is configured",
                FindingSeverity.Warning,
                "voice_input",
                0.9,
                "The ChatGPT Desktop Codex surface uses globalDictationHold/globalDictationToggle. Legacy composer.startDictation bindings do not make the visible dictation entry appear."));
        }

        if (IsCapabilityAbsent(evidence.CodexPackageMicrophoneCapability))
        {
            findings.Add(new Finding(
                "F_CODEX_VOICE_INPUT_PACKAGE_MIC_CAPABILITY_MISSING",
                "Current ChatGPT Desktop package does not declare microphone capability",
                FindingSeverity.Warning,
                "voice_input",
                0.92,
                "The Codex microphone entry can disappear when the installed Codex app package no longer declares microphone capability."));
        }

        // One finding covers all three access levels, and a single denial is enough: for example,
        // global access Allow with desktop-app access Denied still warns.
        if (IsDenied(evidence.GlobalMicrophoneAccess) || IsDenied(evidence.DesktopAppMicrophoneAccess) || IsDenied(evidence.CodexAppMicrophoneAccess))
        {
            findings.Add(new Finding(
                "F_CODEX_VOICE_INPUT_MIC_BLOCKED",
                "Codex voice input may be blocked by microphone privacy settings",
                FindingSeverity.Warning,
                "voice_input",
                0.82,
                "The Codex microphone entry can disappear when Windows microphone access is denied for the system or desktop apps."));
        }

        // The check needs a non-negative total and exactly zero active devices: a total of 2 with
        // 0 active warns, while a total of -1 with 0 active does not.
        if (evidence.CaptureDeviceCount >= 0 && evidence.ActiveCaptureDeviceCount == 0)
        {
            findings.Add(new Finding(
                "F_CODEX_VOICE_INPUT_NO_CAPTURE_DEVICE",
                "No active microphone input device detected",
                FindingSeverity.Warning,
                "voice_input",
                0.78,
                "Codex may hide or disable voice input when Windows has no active recording device."));
        }

        return findings;
    }

    /// <summary>
    /// Both spellings match in any case, so "deny" counts; null or any other value yields false.
    /// </summary>
    private static bool IsDenied(string? value)
    {
        return string.Equals(value, "Deny", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Denied", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches "Absent" or "Missing" in any case; "Present" or null yields false.
    /// </summary>
    private static bool IsCapabilityAbsent(string? value)
    {
        return string.Equals(value, "Absent", StringComparison.OrdinalIgnoreCase)
            || string.Equals(value, "Missing", StringComparison.OrdinalIgnoreCase);
    }
}
