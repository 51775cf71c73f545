using Calritix.Platform.Common.Paths;

namespace Calritix.Backup.Ui.Activation;

/// <summary>Where the signed licence file of Chrono Backup lives.</summary>
internal static class ActivationFileLocator
{
    private const string FolderName = "Backup";
    private const string FileName = "calritix-activation.alf";

    public static string Directory { get; } = CalritixAppPaths.GetApplicationDataRoot(FolderName);

    public static string FilePath { get; } = Path.Combine(Directory, FileName);
}
