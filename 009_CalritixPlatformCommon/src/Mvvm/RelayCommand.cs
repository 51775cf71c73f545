/*
 * Synchronous ICommand around an Action; CanExecuteChanged fires only when RaiseCanExecuteChanged
 * is called, so callers invoke it after the canExecute condition changes.
 */
using System.Windows.Input;

namespace Calritix.Platform.Common.Mvvm;

public sealed class RelayCommand(Action execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return canExecute?.Invoke() ?? true;
    }

    public void Execute(object? parameter)
    {
        execute();
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
