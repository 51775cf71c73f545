using System.Runtime.Versioning;

namespace Calritix.Backup.Service;

/// <summary>
/// Chooses the platform listener once at startup; callers only see IBackupServiceIpcListener.
/// </summary>
internal static class BackupServiceIpcListenerFactory
{
    /// <summary>
    /// Platforma uygun IPC listener'ı döndürür.
    /// Windows → Named Pipe, Linux/macOS → Unix Domain Socket.
    /// </summary>
    public static IBackupServiceIpcListener Create()
    {
        if (OperatingSystem.IsWindows())
        {
            return new WindowsNamedPipeIpcListener();
        }

        return new UnixDomainSocketIpcListener(
            Calritix.Backup.Application.ServiceControl.BackupServicePipeEndpoint.UnixSocketPath);
    }
}
