// Stand-in for Syncfusion WPF (SfSkinManager, Windows 11 theme settings, licensing), which is not available here.
// The apps publish their own light/dark brushes, so no theme styles or theme settings are applied here.
using System.Windows;
using System.Windows.Media;

namespace Syncfusion.SfSkinManager
{
    /// <summary>Marks the settings object of a theme.</summary>
    public interface IThemeSetting
    {
    }

    public class Theme
    {
        public Theme(string themeName)
        {
        }
    }

    public static class SfSkinManager
    {
        public static readonly DependencyProperty ThemeProperty = DependencyProperty.RegisterAttached(
            "Theme", typeof(Theme), typeof(SfSkinManager), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.Inherits));

        public static Theme? ApplicationTheme { get; set; }

        public static bool ApplyStylesOnApplication { get; set; }

        public static bool ApplyThemeAsDefaultStyle { get; set; }

        public static void RegisterThemeSettings(string themeName, IThemeSetting themeSetting)
        {
        }

        public static void SetTheme(DependencyObject obj, Theme theme) => obj.SetValue(ThemeProperty, theme);
    }
}

namespace Syncfusion.Themes.Windows11Light.WPF
{
    public class Windows11LightThemeSettings : Syncfusion.SfSkinManager.IThemeSetting
    {
        public Brush? PrimaryBackground { get; set; }
        public Brush? PrimaryForeground { get; set; }
    }
}

namespace Syncfusion.Themes.Windows11Dark.WPF
{
    public class Windows11DarkThemeSettings : Syncfusion.SfSkinManager.IThemeSetting
    {
        public Brush? PrimaryBackground { get; set; }
        public Brush? PrimaryForeground { get; set; }
    }
}

namespace Syncfusion.Licensing
{
    /// <summary>There is no Syncfusion licence check in this stand-in, so a key is accepted and ignored.</summary>
    public static class SyncfusionLicenseProvider
    {
        public static void RegisterLicense(string licenseKey)
        {
        }
    }
}
