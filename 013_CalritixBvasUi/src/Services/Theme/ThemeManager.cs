/*
 * Tracks the current light or dark theme, saves it through the settings store, and applies it to
 * both the Syncfusion skin and the shared brushes. The constructor only sets Dark in memory and
 * applies nothing. Load reads the saved theme and applies it, so it has to run before anything
 * relies on the UI matching the stored setting.
 */
using System.Windows;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Interfaces.Theme;
using Syncfusion.SfSkinManager;

namespace Calritix.Bvas.Ui.Services.Theme;

public sealed class ThemeManager : IThemeManager
{
    private readonly IApplicationSettingsStore _settingsStore;

    public AppTheme CurrentTheme { get; private set; }

    public ThemeManager(IApplicationSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
        SfSkinManager.ApplyThemeAsDefaultStyle = true;
        SfSkinManager.ApplyStylesOnApplication = true;
        CurrentTheme = AppTheme.Dark;
    }

    public void Load()
    {
        var settings = _settingsStore.Read();
        CurrentTheme = settings.Theme;
        Apply();
    }

    /// <summary>
    /// Applies the theme without saving it, since only Toggle writes the new theme back. The early
    /// return skips a redundant skin and brush rebuild.
    /// </summary>
    public void SetTheme(AppTheme theme)
    {
        if (CurrentTheme == theme)
        {
            return;
        }

        CurrentTheme = theme;
        Apply();
    }

    public void Toggle()
    {
        CurrentTheme = CurrentTheme == AppTheme.Dark ? AppTheme.Light : AppTheme.Dark;
        var settings = _settingsStore.Read();
        settings.Theme = CurrentTheme;
        _settingsStore.Write(settings);
        Apply();
    }

    private void Apply()
    {
        SfSkinManager.ApplicationTheme = CurrentTheme == AppTheme.Dark
            ? new Syncfusion.SfSkinManager.Theme("Windows11Dark")
            : new Syncfusion.SfSkinManager.Theme("Windows11Light");

        ThemeBrushManager.Update(CurrentTheme == AppTheme.Dark);
    }
}
