/*
 * Switches the application between the light and dark Windows 11 Syncfusion themes and keeps the
 * application brush resources in step. Theme settings built from the shared token palette are
 * registered once per process. After that, each apply step rewrites the brush resources from the
 * matching palette, sets the Syncfusion application theme and then themes a window.
 * ApplySavedAsync restores the stored choice, while ToggleAsync flips it and saves it.
 */
using System.Windows;
using System.Windows.Media;
using Calritix.Backup.Shared.Ui;
using Syncfusion.SfSkinManager;
using Syncfusion.Themes.Windows11Dark.WPF;
using Syncfusion.Themes.Windows11Light.WPF;
using Themes = Syncfusion.SfSkinManager.Theme;
using System.Collections.Generic;
namespace Calritix.Backup.Ui.Shell;

public sealed class WindowThemeManager
{
    private const string LightThemeName = "Windows11Light";
    private const string DarkThemeName = "Windows11Dark";

    private readonly ThemePreferenceStore preferenceStore;
    /// <summary>
    /// This flag is static, so registration is shared by every instance; the first constructor
    /// registers and later ones return early.
    /// </summary>
    private static bool themeSettingsRegistered;

    public WindowThemeManager(ThemePreferenceStore preferenceStore)
    {
        this.preferenceStore = preferenceStore;
        EnsureThemeSettingsRegistered();
    }

    private static void EnsureThemeSettingsRegistered()
    {
        if (themeSettingsRegistered)
        {
            return;
        }

        // The flag is set before registering, so an exception part-way through is not retried by
        // later instances.
        themeSettingsRegistered = true;

        SfSkinManager.ApplyThemeAsDefaultStyle = true;
        SfSkinManager.ApplyStylesOnApplication = true;

        var darkTheme = new Windows11DarkThemeSettings
        {
            PrimaryBackground = ToBrush(ThemeTokenPalette.Dark["ShellBackgroundBrush"]),
            PrimaryForeground = ToBrush(ThemeTokenPalette.Dark["PrimaryTextBrush"])
        };
        SfSkinManager.RegisterThemeSettings(DarkThemeName, darkTheme);

        var lightTheme = new Windows11LightThemeSettings
        {
            PrimaryBackground = ToBrush(ThemeTokenPalette.Light["ShellBackgroundBrush"]),
            PrimaryForeground = ToBrush(ThemeTokenPalette.Light["PrimaryTextBrush"])
        };
        SfSkinManager.RegisterThemeSettings(LightThemeName, lightTheme);
    }

    /// <summary>
    /// Parses a palette colour string into a new brush; a string that ColorConverter cannot parse
    /// throws.
    /// </summary>
    private static SolidColorBrush ToBrush(string hex)
        => new((Color)ColorConverter.ConvertFromString(hex));

    public bool IsDarkTheme { get; private set; }

    public UiThemeMode ThemeMode { get; private set; }

    /// <summary>
    /// Forces the light theme without saving the preference, and applies it to the given window
    /// only, not to other open windows.
    /// </summary>
    public void ApplyLight(Window window)
    {
        ThemeMode = UiThemeMode.Light;
        IsDarkTheme = false;
        ApplyResourceTokens();
        ApplyApplicationTheme();
        ApplyCurrent(window);
    }

    public void ApplyCurrent(Window window)
    {
        SfSkinManager.SetTheme(
            window,
            new Syncfusion.SfSkinManager.Theme(IsDarkTheme ? DarkThemeName : LightThemeName));
    }

    private void ApplyApplicationTheme()
    {
        SfSkinManager.ApplicationTheme = new Syncfusion.SfSkinManager.Theme(IsDarkTheme ? DarkThemeName : LightThemeName);
    }

    /// <summary>
    /// A failed load falls back to Light, and any mode other than Dark ends up as the light theme.
    /// The given window is themed first, then every open window, which includes it again if it is
    /// open.
    /// </summary>
    public async Task ApplySavedAsync(Window window, CancellationToken cancellationToken = default)
    {
        try
        {
            ThemeMode = await preferenceStore.LoadAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (Exception)
        {
            ThemeMode = UiThemeMode.Light;
        }

        IsDarkTheme = ThemeMode == UiThemeMode.Dark;
        ApplyResourceTokens();
        ApplyApplicationTheme();
        ApplyCurrent(window);
        ApplyToOpenWindows();
    }

    /// <summary>
    /// The theme is applied before saving, so a failed save leaves the new theme on screen but
    /// unsaved. Save errors are swallowed, while cancellation still propagates to the caller.
    /// </summary>
    public async Task ToggleAsync(Window window, CancellationToken cancellationToken = default)
    {
        ThemeMode = IsDarkTheme ? UiThemeMode.Light : UiThemeMode.Dark;
        IsDarkTheme = ThemeMode == UiThemeMode.Dark;
        ApplyResourceTokens();
        ApplyApplicationTheme();
        ApplyCurrent(window);
        ApplyToOpenWindows();

        try
        {
            await preferenceStore.SaveAsync(ThemeMode, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// This is a fire-and-forget wrapper that passes no cancellation token.
    /// </summary>
    public void Toggle(Window window)
        => _ = ToggleAsync(window);

    private void ApplyToOpenWindows()
    {
        foreach (Window openWindow in System.Windows.Application.Current.Windows)
        {
            ApplyCurrent(openWindow);
        }
    }


    /// <summary>
    /// Replaces every palette key in the application resources with a new brush, so only references
    /// that look the key up again, such as DynamicResource, see the change. It does nothing when
    /// there is no Application.
    /// </summary>
    private void ApplyResourceTokens()
    {
        if (System.Windows.Application.Current is null)
        {
            return;
        }

        IReadOnlyDictionary<string, string> palette = IsDarkTheme ? ThemeTokenPalette.Dark : ThemeTokenPalette.Light;

        foreach (KeyValuePair<string, string> token in palette)
        {
            SetBrush(token.Key, token.Value);
        }
    }

    private static void SetBrush(string key, string color)
    {
        System.Windows.Application.Current.Resources[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }
}
