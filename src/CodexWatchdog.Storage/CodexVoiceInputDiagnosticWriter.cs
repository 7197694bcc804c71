using CodexWatchdog.Core;
using System.Text;

namespace CodexWatchdog.Storage;

public static class CodexVoiceInputDiagnosticWriter
{
    public static string WriteMarkdown(EvidenceSnapshot snapshot)
    {
        var voice = snapshot.VoiceInput;
        var builder = new StringBuilder();
        builder.AppendLine("# Codex Voice Input Diagnostic");
        builder.AppendLine();
        builder.AppendLine("This package is for the Codex microphone entry / voice input button disappearing from the bottom-right composer.");
        builder.AppendLine();
        builder.AppendLine("## Evidence");
        if (voice is null)
        {
            builder.AppendLine("- Voice input evidence: unavailable");
        }
        else
        {
            builder.AppendLine($"- Supported platform: {voice.IsSupportedPlatform}");
            builder.AppendLine($"- Global microphone access: {BlankToUnknown(voice.GlobalMicrophoneAccess)}");
            builder.AppendLine($"- Desktop app microphone access: {BlankToUnknown(voice.DesktopAppMicrophoneAccess)}");
            builder.AppendLine($"- ChatGPT Desktop app microphone access: {BlankToUnknown(voice.CodexAppMicrophoneAccess)}");
            builder.AppendLine($"- Last ChatGPT Desktop microphone use: {BlankToUnknown(voice.CodexAppLastMicrophoneUsedAt)}");
            builder.AppendLine($"- Capture devices: {FormatCount(voice.CaptureDeviceCount)}");
            builder.AppendLine($"- Active capture devices: {FormatCount(voice.ActiveCaptureDeviceCount)}");
            builder.AppendLine($"- ChatGPT Desktop package name: {BlankToUnknown(voice.CodexPackageName)}");
            builder.AppendLine($"- ChatGPT Desktop package version: {BlankToUnknown(voice.CodexPackageVersion)}");
            builder.AppendLine($"- ChatGPT Desktop package installed at: {BlankToUnknown(voice.CodexPackageInstalledAt)}");
            builder.AppendLine($"- ChatGPT Desktop package microphone capability: {BlankToUnknown(voice.CodexPackageMicrophoneCapability)}");
            builder.AppendLine($"- ChatGPT Desktop package capabilities: {BlankToUnknown(voice.CodexPackageCapabilitySummary)}");
            builder.AppendLine($"- Legacy composer dictation binding: {BlankToUnknown(voice.LegacyDictationBinding)}");
            builder.AppendLine($"- Global dictation hold binding: {BlankToUnknown(voice.GlobalDictationHoldBinding)}");
            builder.AppendLine($"- Global dictation toggle binding: {BlankToUnknown(voice.GlobalDictationToggleBinding)}");
            builder.AppendLine($"- Global dictation configured hotkey: {BlankToUnknown(voice.GlobalDictationConfiguredHotkey)}");
            builder.AppendLine($"- Global dictation configured toggle hotkey: {BlankToUnknown(voice.GlobalDictationConfiguredToggleHotkey)}");
            builder.AppendLine($"- Global dictation keep visible: {BlankToUnknown(voice.GlobalDictationKeepVisible)}");
            builder.AppendLine($"- Voice input visibility state: {BlankToUnknown(voice.VoiceInputVisibilityState)}");
            builder.AppendLine($"- Visibility repair plan: {BlankToUnknown(voice.VisibilityRepairPlan)}");
            builder.AppendLine($"- Suggested cause: {BlankToUnknown(voice.SuggestedCause)}");
            builder.AppendLine($"- Recommended fix: {BlankToUnknown(voice.RecommendedFix)}");
            builder.AppendLine($"- Privacy boundary: {BlankToUnknown(voice.PrivacyBoundary)}");
        }

        builder.AppendLine();
        builder.AppendLine("## Analysis");
        builder.AppendLine("- If Windows microphone access is denied, the fix is in Windows privacy settings.");
        builder.AppendLine("- If no active recording input device exists, the fix is in Windows sound input settings.");
        builder.AppendLine("- If only `composer.startDictation` is configured, the current Codex build may keep global dictation hidden because it now expects `globalDictationHold` or `globalDictationToggle`.");
        builder.AppendLine("- Package capability remains Unknown until the new ChatGPT Desktop package identity is verified; never inspect a legacy Codex package as fallback.");
        builder.AppendLine();
        builder.AppendLine("## Safe Fix Plan");
        builder.AppendLine("- Back up `.codex/keybindings.json` and `.codex/.codex-global-state.json` first.");
        builder.AppendLine("- Prefer ChatGPT Desktop's own internal `global-dictation-set-hotkey` / `global-dictation-set-keep-visible` route when available.");
        builder.AppendLine("- If that route is unavailable, add `globalDictationHold = Ctrl+Alt+M` to user keybindings and set `global-dictation-keep-visible = true` in user global state.");
        builder.AppendLine("- Keep the backup so the exact previous keybinding/global-state files can be restored.");
        builder.AppendLine("- Check Windows Settings -> Privacy & security -> Microphone.");
        builder.AppendLine("- Make sure microphone access and desktop app microphone access are enabled.");
        builder.AppendLine("- Check Windows Settings -> System -> Sound -> Input and confirm an active input device exists.");
        builder.AppendLine("- If the visible entry still does not appear after the shortcut/keep-visible repair, restart ChatGPT Desktop.");
        builder.AppendLine("- If it still fails after restart, then update, reinstall, or roll back ChatGPT Desktop.");
        builder.AppendLine("- In ChatGPT Desktop, widen the window and keep display scaling/zoom at a normal value; the composer may hide secondary controls when narrow.");
        builder.AppendLine("- Restart ChatGPT Desktop after changing microphone permissions, input devices, or fallback user-level dictation settings.");
        builder.AppendLine();
        builder.AppendLine("## Do Not Do Automatically");
        builder.AppendLine("- Do not edit AppxManifest.xml or try to inject microphone capability into any installed ChatGPT Desktop package.");
        builder.AppendLine("- Do not edit Codex conversations, cookies, sessions, tokens, or profile data.");
        builder.AppendLine("- Do not clear Electron/browser cache for this symptom unless separate evidence proves cache corruption.");
        builder.AppendLine("- Do not change microphone privacy settings without the owner doing it visibly in Windows Settings.");

        return builder.ToString();
    }

    private static string BlankToUnknown(string? value) => string.IsNullOrWhiteSpace(value) ? "Unknown" : value.Trim();

    private static string FormatCount(int count) => count < 0 ? "Unknown" : count.ToString("N0");
}
