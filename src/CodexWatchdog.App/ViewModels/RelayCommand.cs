using System;
using System.Windows.Input;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// The synchronous twin of AsyncRelayCommand: runs the action when the predicate allows it.
/// </summary>
internal sealed class RelayCommand : ICommand, ICanRaiseCanExecuteChanged
{
    private readonly Action _execute;
    private readonly Func<bool> _canExecute;

    public RelayCommand(Action execute, Func<bool> canExecute)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged()
        => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    public bool CanExecute(object? parameter) => _canExecute();

    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _execute();
        }
    }
}
