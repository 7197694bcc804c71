/*
 * Abstracts a synchronous read of the current voice-input evidence from some source.
 */
using CodexWatchdog.Core;

namespace CodexWatchdog.Collectors;

public interface IVoiceInputStateSource
{
    CodexVoiceInputEvidence Read();
}
