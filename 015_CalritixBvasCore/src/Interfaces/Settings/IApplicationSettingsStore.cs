using Calritix.Bvas.Core.Settings;

namespace Calritix.Bvas.Core.Interfaces.Settings;

/// <summary>
/// Reads and writes the application settings file.
/// </summary>
public interface IApplicationSettingsStore
{
    /// <summary>
    /// Returns the settings held in the file at SettingsFilePath.
    /// </summary>
    ApplicationSettings Read();
    void Write(ApplicationSettings settings);
    string SettingsFilePath { get; }
}
