namespace CodexWatchdog.App.ViewModels
{
}
