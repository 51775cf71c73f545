using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Interfaces.Splash;

namespace Calritix.Bvas.Services.Splash;

/// <summary>
/// Startup work shown behind the splash screen: the settings file is created on first run and the
/// BVAS output, report and audit folders it names are made to exist.
/// </summary>
public sealed class SplashService : ISplashService
{
    private readonly IApplicationSettingsStore _settingsStore;

    public SplashService(IApplicationSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public Task InitializeAsync() => Task.Run(() =>
    {
        var firstRun = !File.Exists(_settingsStore.SettingsFilePath);
        var settings = _settingsStore.Read();
        if (firstRun)
        {
            _settingsStore.Write(settings);
        }

        foreach (var folder in new[] { settings.BvasOutputFolderPath, settings.BvasReportFolderPath, settings.BvasAuditFolderPath })
        {
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
    });
}
