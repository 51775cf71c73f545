/*
 * Wraps an asynchronous delegate as an ICommand that blocks re-entry while it runs. Execute sets
 * IsRunning, awaits the delegate, then clears IsRunning in finally, and each change of IsRunning
 * raises CanExecuteChanged so bound controls disable and re-enable.
 */
using System.Windows.Input;

namespace Calritix.Platform.Common.Mvvm;

public sealed class AsyncRelayCommand(
    Func<CancellationToken, Task> executeAsync,
    Func<bool>? canExecute = null) : ICommand
{
    private bool isRunning;

    public event EventHandler? CanExecuteChanged;

    public bool IsRunning
    {
        get => isRunning;
        private set
        {
            if (isRunning == value)
            {
                return;
            }

            isRunning = value;
            RaiseCanExecuteChanged();
        }
    }

    public bool CanExecute(object? parameter)
    {
        return !IsRunning && (canExecute?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        IsRunning = true;
        try
        {
            // Resumes on the captured synchronization context, if any, so the finally block and
            // the event it raises run on the caller's context.
            await executeAsync(CancellationToken.None).ConfigureAwait(true);
        }
        finally
        {
            IsRunning = false;
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
