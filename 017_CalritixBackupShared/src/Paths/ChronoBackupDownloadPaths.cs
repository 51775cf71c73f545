using Calritix.Platform.Common.Paths;

namespace Calritix.Backup.Shared.Paths;

/// <summary>
/// Default folder for downloaded backups. It lies under the service's data root so that the
/// service, which writes the files, and the UI, which opens them, agree on it.
/// </summary>
public static class ChronoBackupDownloadPaths
{
    public static string GetDownloadRootDirectory()
        => Path.Combine(CalritixAppPaths.GetServicePersistentDataRoot("Backup"), "Downloads");
}
