/*
 * Names the four workspace sections. Overview is 0, so it is the value of any unset section.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Threading;
using CodexWatchdog.App.Integrations;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels
{
    public enum LcptWorkspaceSection
    {
        Overview,
        Capture,
        Assistant,
        Connections,
    }
}
