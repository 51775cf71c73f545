using System.ComponentModel;
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using Calritix.Platform.Common.Paths;

namespace Calritix.Backup.Ui.Backup;

/// <summary>
/// Installs, starts, stops and removes the Windows service "Calritix Backup Service" that runs the
/// service executable shipped next to the UI. The Request* methods start this executable again
/// elevated (UAC) with --install-backup-service / --uninstall-backup-service, whose Run* methods do
/// the work through sc.exe and return its exit code.
/// </summary>
public static class BackupServiceInstaller
{
    private const string ServiceName = "Calritix Backup Service";
    private const string ServiceExecutableName = "Calritix.Backup.Service.exe";
    private static readonly TimeSpan StatusWaitTimeout = TimeSpan.FromSeconds(30);

    private static string ServiceExecutablePath => Path.Combine(AppContext.BaseDirectory, ServiceExecutableName);

    public static void RequestInstallElevated() => RunSelfElevated("--install-backup-service");

    public static void RequestUninstallElevated() => RunSelfElevated("--uninstall-backup-service");

    /// <summary>Stops a running service before an update replaces its files; failures are ignored.</summary>
    public static void StopIfRunningNoElevation()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            if (controller.Status is ServiceControllerStatus.Running or ServiceControllerStatus.StartPending)
            {
                controller.Stop();
                controller.WaitForStatus(ServiceControllerStatus.Stopped, StatusWaitTimeout);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException)
        {
        }
    }

    /// <summary>Starts an installed, stopped service after an update; failures are ignored.</summary>
    public static void StartIfInstalledNoElevation()
    {
        try
        {
            using var controller = new ServiceController(ServiceName);
            if (controller.Status == ServiceControllerStatus.Stopped)
            {
                controller.Start();
                controller.WaitForStatus(ServiceControllerStatus.Running, StatusWaitTimeout);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or System.ServiceProcess.TimeoutException)
        {
        }
    }

    /// <summary>Creates the service (or points an existing one at this version's executable) and starts it.</summary>
    public static int RunElevatedInstall()
    {
        if (!File.Exists(ServiceExecutablePath))
        {
            return 2;
        }

        var binPath = $"\"{ServiceExecutablePath}\"";
        var exitCode = IsInstalled()
            ? RunSc($"config \"{ServiceName}\" binPath= \"{binPath.Replace("\"", "\\\"")}\" start= auto")
            : RunSc($"create \"{ServiceName}\" binPath= \"{binPath.Replace("\"", "\\\"")}\" start= auto DisplayName= \"{ServiceName}\"");
        if (exitCode != 0)
        {
            return exitCode;
        }

        RunSc($"description \"{ServiceName}\" \"Chrono Backup veritabanı ve dosya yedekleme servisi\"");
        RunSc($"failure \"{ServiceName}\" reset= 86400 actions= restart/60000/restart/60000/restart/60000");
        GrantUsersModifyOnDataRoot();
        StartIfInstalledNoElevation();
        return 0;
    }

    /// <summary>
    /// Gives the built-in Users group modify rights on the data root, inherited by its files and
    /// folders, so the UI can rewrite the files it shares with the service (history, activation).
    /// </summary>
    private static void GrantUsersModifyOnDataRoot()
    {
        var dataRoot = Directory.CreateDirectory(CalritixAppPaths.GetServicePersistentDataRoot("Backup"));
        var security = dataRoot.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null),
            FileSystemRights.Modify,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
            PropagationFlags.None,
            AccessControlType.Allow));
        dataRoot.SetAccessControl(security);
    }

    /// <summary>Stops and deletes the service; a service that is not installed counts as removed.</summary>
    public static int RunElevatedUninstall()
    {
        if (!IsInstalled())
        {
            return 0;
        }

        StopIfRunningNoElevation();
        return RunSc($"delete \"{ServiceName}\"");
    }

    private static bool IsInstalled()
        => ServiceController.GetServices().Any(service =>
        {
            using (service)
            {
                return string.Equals(service.ServiceName, ServiceName, StringComparison.OrdinalIgnoreCase);
            }
        });

    private static int RunSc(string arguments)
    {
        var startInfo = new ProcessStartInfo("sc.exe", arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("sc.exe başlatılamadı.");
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>Waits for the elevated copy; a refused UAC prompt leaves the service as it is.</summary>
    private static void RunSelfElevated(string argument)
    {
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(executablePath))
        {
            return;
        }

        try
        {
            using var process = Process.Start(new ProcessStartInfo(executablePath, argument)
            {
                UseShellExecute = true,
                Verb = "runas",
            });
            process?.WaitForExit();
        }
        catch (Win32Exception)
        {
        }
    }
}
