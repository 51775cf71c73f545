using System.Reflection;

namespace Calritix.Backup.Ui.Shell;

public sealed class ApplicationVersionProvider
{
    /// <summary>
    /// Three parts, major.minor.build; "1.0.0" is used only when the assembly has no version.
    /// </summary>
    public string Version { get; } =
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    public string DisplayVersion => $"Version {Version}";
}
