using CodexWatchdog.Collectors;

namespace CodexWatchdog.App.ViewModels
{
}
