using Calritix.Platform.Common.Paths;

namespace Calritix.Ded.Desktop.Activation;

/// <summary>
/// Where the signed licence file and the activation state files of DED live:
/// %AppData%\Calritix\Ded.
/// </summary>
internal static class ActivationFileLocator
{
    private const string FolderName = "Ded";
    private const string FileName = "calritix-activation.alf";

    public static string Directory { get; } = CalritixAppPaths.GetApplicationDataRoot(FolderName);
    public static string FilePath { get; } = Path.Combine(Directory, FileName);
}
