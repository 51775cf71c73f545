/*
 * Reads the installed Windows backup service's state and starts or stops it, returning enum states
 * or result records instead of throwing. GetState treats Win32 error 5 as access denied. For any
 * other controller failure, it looks for a process with the service's process name to tell an
 * unregistered running process from a missing install. Start and stop run the blocking
 * ServiceController calls on the thread pool and wait up to 15 seconds for the target status.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace Calritix.Backup.Ui.Backup;

/// <summary>
/// Windows'taki yedekleme servisinin durumunu okur ve servisi başlatır/durdurur.
/// </summary>
public interface IWindowsBackupServiceController
{
    WindowsBackupServiceState GetState();

    Task<WindowsServiceActionResult> StartAsync(CancellationToken cancellationToken = default);

    Task<WindowsServiceActionResult> StopAsync(CancellationToken cancellationToken = default);
}

public enum WindowsBackupServiceState
{
    /// <summary>
    /// Starting at 1 means default(WindowsBackupServiceState), which is 0, matches no named member.
    /// </summary>
    NotInstalled = 1,
    Stopped,
    StartPending,
    StopPending,
    Running,
    AccessDenied,
    /// <summary>
    /// No service could be queried, yet a process named like the service executable is running.
    /// </summary>
    UnknownProcessDetected
}

public sealed record WindowsServiceActionResult(bool Success, string Message);

public sealed class WindowsBackupServiceController : IWindowsBackupServiceController
{
    /// <summary>
    /// This is a process name for Process lookups, distinct from the service name "Calritix Backup
    /// Service" passed to ServiceController.
    /// </summary>
    private const string ProcessName = "Calritix.Backup.Service";

    public WindowsBackupServiceState GetState()
    {
        try
        {
            using var controller = new ServiceController("Calritix Backup Service");

            // Any status other than the three listed, such as Stopped or Paused, maps to Stopped.
            // Reading Status throws InvalidOperationException when the service cannot be opened.
            return controller.Status switch
            {
                ServiceControllerStatus.Running => WindowsBackupServiceState.Running,
                ServiceControllerStatus.StartPending => WindowsBackupServiceState.StartPending,
                ServiceControllerStatus.StopPending => WindowsBackupServiceState.StopPending,
                _ => WindowsBackupServiceState.Stopped
            };
        }
        catch (InvalidOperationException exception) when (exception.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: 5 })
        {
            return WindowsBackupServiceState.AccessDenied;
        }
        catch (InvalidOperationException)
        {
            // For example, if the service lookup fails and one matching process exists, Length is
            // 1 and the result is UnknownProcessDetected. With no matching process, the result is
            // NotInstalled.
            return IsProcessRunning()
                ? WindowsBackupServiceState.UnknownProcessDetected
                : WindowsBackupServiceState.NotInstalled;
        }
    }

    private static bool IsProcessRunning()
    {
        // Each returned Process holds OS handles. The finally block disposes them all after the
        // count is read.
        var processes = Process.GetProcessesByName(ProcessName);
        try
        {
            return processes.Length > 0;
        }
        finally
        {
            foreach (var process in processes)
            {
                process.Dispose();
            }
        }
    }

    public Task<WindowsServiceActionResult> StartAsync(CancellationToken cancellationToken = default)
    {
        // The token only stops the task from being scheduled. Once ExecuteControlAction is
        // running, it is not observed.
        return Task.Run(
            () => ExecuteControlAction(
                "başlatılıyor",
                "başlatıldı",
                controller => controller.Start(),
                ServiceControllerStatus.Running),
            cancellationToken);
    }

    public Task<WindowsServiceActionResult> StopAsync(CancellationToken cancellationToken = default)
    {
        return Task.Run(
            () => ExecuteControlAction(
                "durduruluyor",
                "durduruldu",
                controller => controller.Stop(),
                ServiceControllerStatus.Stopped),
            cancellationToken);
    }

    private static WindowsServiceActionResult ExecuteControlAction(
        string progressVerb,
        string completedVerb,
        Action<ServiceController> action,
        ServiceControllerStatus expectedStatus)
    {
        try
        {
            using var controller = new ServiceController("Calritix Backup Service");
            action(controller);
            // WaitForStatus blocks until the status matches and throws
            // System.ServiceProcess.TimeoutException after 15 seconds. The service may still reach
            // the state afterwards.
            controller.WaitForStatus(expectedStatus, TimeSpan.FromSeconds(15));
            return new WindowsServiceActionResult(true, $"Calritix Backup Service {completedVerb}.");
        }
        catch (InvalidOperationException exception) when (exception.InnerException is System.ComponentModel.Win32Exception { NativeErrorCode: 5 })
        {
            // Start and Stop surface error 5 this way when the process lacks rights to control the
            // service.
            return new WindowsServiceActionResult(false,
                "Bu işlem için yönetici izni gerekiyor. Chrono Backup'ı yönetici olarak çalıştırın.");
        }
        catch (InvalidOperationException)
        {
            return new WindowsServiceActionResult(false, "Calritix Backup Service Windows'a kurulu değil.");
        }
        catch (System.ServiceProcess.TimeoutException)
        {
            return new WindowsServiceActionResult(false,
                $"Servis {progressVerb}, ancak işlem zaman aşımına uğradı - birkaç saniye sonra durumu yenileyin.");
        }
        catch (Exception exception)
        {
            return new WindowsServiceActionResult(false, $"Servis {progressVerb} başarısız: {exception.Message}");
        }
    }
}
