/*
 * Internal contract with a single method that raises CanExecuteChanged on demand.
 */
namespace CodexWatchdog.App.ViewModels
{
    internal interface ICanRaiseCanExecuteChanged
    {
        void RaiseCanExecuteChanged();
    }
}
