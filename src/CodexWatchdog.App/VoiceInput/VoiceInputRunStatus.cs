/*
 * Statuses of a voice input run. Disabled is 0 and therefore the default; TextInserted is 8.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.App.VoiceInput
{
    public enum VoiceInputRunStatus
    {
        Disabled,
        RecordingStarted,
        Transcribing,
        MissingApiKey,
        ApiKeyRejected,
        ServiceUnavailable,
        TranscriptionFailed,
        EmptyTranscript,
        TextInserted
    }
}
