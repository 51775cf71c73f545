/*
 * Sets up the application's last-resort exception handling on three channels: the WPF UI
 * dispatcher, the AppDomain and the task scheduler. Register hooks all three, and each handler
 * logs the exception as fatal through Serilog before showing its message in an error dialog.
 * Dialogs raised off the UI thread are marshalled onto the current Application's dispatcher.
 */
using Calritix.Platform.MessageBox.Ui;
using Serilog;
using System.Windows;
using System.Windows.Threading;

namespace Calritix.Bvas.Ui.Infrastructure;

public static class ExceptionManager
{
    public static void Register(Application application)
    {
        application.DispatcherUnhandledException += OnDispatcherUnhandledException;

        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

        TaskScheduler.UnobservedTaskException += OnTaskException;
    }

    /// <summary>
    /// Marking the event handled keeps WPF from treating this UI-thread exception as fatal, so the
    /// app keeps running after the dialog closes.
    /// </summary>
    private static void OnDispatcherUnhandledException(
        object sender,
        DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Fatal(e.Exception, "DispatcherUnhandledException");

        AppMessageBox.Show(
            e.Exception.Message,
            "CALRITIX BVAS",
            MessageBoxButton.OK,
            MessageBoxImage.Error);

        e.Handled = true;
    }

    private static void OnUnhandledException(
        object sender,
        UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed as object, so a thrown non-Exception value is skipped and
        // neither logged nor shown.
        if (e.ExceptionObject is Exception ex)
        {
            Log.Fatal(ex, "UnhandledException");

            // Invoke blocks this thread until the dialog is dismissed. With no current
            // Application, the exception is logged but no dialog appears.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                AppMessageBox.Show(
                    ex.Message,
                    "CALRITIX BVAS - Beklenmeyen Hata",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            });
        }
    }

    private static void OnTaskException(
        object? sender,
        UnobservedTaskExceptionEventArgs e)
    {
        Log.Fatal(e.Exception, "TaskScheduler");

        // BeginInvoke only queues the dialog, so the handler returns without waiting for it.
        Application.Current?.Dispatcher.BeginInvoke(() =>
        {
            AppMessageBox.Show(
                e.Exception.Message,
                "CALRITIX BVAS - Beklenmeyen Hata (Arka Plan Görevi)",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        });

        // Calling SetObserved marks the task's exception as observed, so the runtime's
        // unobserved-exception policy is not applied to it.
        e.SetObserved();
    }
}
