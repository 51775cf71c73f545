/*
 * Catches exceptions that escape from three sources: the WPF dispatcher, the app domain and
 * unobserved tasks. Attach must be called with the application to hook all three. Each handler
 * logs the exception as critical, sends a crash notification and shows the exception message in an
 * error box. Only when the process is terminating does it wait for the notification to finish
 * before showing the box.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Calritix.Platform.Common.Paths;
using Calritix.Backup.Application.Notifications;
using Calritix.Backup.Infrastructure.Logging;
using Calritix.Platform.MessageBox.Ui;
using Microsoft.Extensions.Logging;

namespace Calritix.Backup.Ui.Shell;

public sealed class GlobalExceptionHandler
{
    /// <summary>
    /// Computed once at type initialization; UI logs go to a logs folder under the Backup service's
    /// persistent data root.
    /// </summary>
    private static readonly string LogDirectoryPath = Path.Combine(CalritixAppPaths.GetServicePersistentDataRoot("Backup"), "logs");
    private readonly ILogger<GlobalExceptionHandler> logger;
    private readonly ICrashNotificationService crashNotificationService;

    public GlobalExceptionHandler(
        ILogger<GlobalExceptionHandler> logger,
        ICrashNotificationService crashNotificationService)
    {
        this.logger = logger;
        this.crashNotificationService = crashNotificationService;
    }

    public void Attach(System.Windows.Application application)
    {
        ArgumentNullException.ThrowIfNull(application);
        application.DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        LogAndNotify(e.Exception, isTerminating: false);
        ShowError(e.Exception);
        // Marks the exception handled so WPF does not shut the application down after the error
        // box.
        e.Handled = true;
    }

    private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is not Exception exception)
        {
            return;
        }

        // Uygulama sonlanirken bildirim teslim edilene kadar beklenir; sonlanmiyorsa
        // beklenmeden yalnizca log + bildirim gonderilir.
        LogAndNotify(exception, isTerminating: e.IsTerminating, blockUntilNotified: e.IsTerminating);
        ShowError(exception);
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        LogAndNotify(e.Exception, isTerminating: false);
        ShowError(e.Exception);
        e.SetObserved();
    }

    private void LogAndNotify(Exception exception, bool isTerminating, bool blockUntilNotified = false)
    {
        logger.LogCritical(
            exception,
            "Calritix.Backup.Ui beklenmeyen bir istisna yakaladı (IsTerminating={IsTerminating}).",
            isTerminating);

        if (blockUntilNotified)
        {
            // Bildirimin tamamlanmasi icin en fazla 15 sn beklenir.
            try
            {
                // GetResult blocks the crashing thread; the token bounds that wait, and a timeout
                // surfaces as an exception that the catch below swallows.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                crashNotificationService.NotifyCrashAsync("Calritix Backup Uygulaması", exception, cts.Token)
                    .GetAwaiter().GetResult();
            }
            catch
            {
                // Crash handler kendi kendini patlatmaz; bildirim hatasi yutuluyor.
            }
            return;
        }

        // Fire-and-forget: the task is discarded, so a failure of this notification is not seen by
        // this handler.
        _ = crashNotificationService.NotifyCrashAsync("Calritix Backup Uygulaması", exception, default);
    }

    private static void ShowError(Exception exception)
    {
        AppMessageBox.Show(
            exception.Message,
            "Beklenmeyen Hata",
            MessageBoxButton.OK,
            MessageBoxImage.Error);
    }

    /// <summary>
    /// Static and independent of any instance; the provider writes entries of Information level and
    /// above under LogDirectoryPath.
    /// </summary>
    public static RollingFileLoggerProvider CreateLoggerProvider() =>
        new(LogDirectoryPath, LogLevel.Information, "ui");
}
