using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using CodexWatchdog.App.Integrations;
using CodexWatchdog.Collectors;
using CodexWatchdog.Platform;
using CodexWatchdog.Core;

namespace CodexWatchdog.App.ViewModels
{
}
