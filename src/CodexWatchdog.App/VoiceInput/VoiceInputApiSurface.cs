using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.VoiceInput
{
}
