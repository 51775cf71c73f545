using Calritix.Bvas.Core.Enums;

namespace Calritix.Bvas.Core.Interfaces.Theme;

public interface IThemeManager
{
    /// <summary>
    /// The currently active theme.
    /// </summary>
    AppTheme CurrentTheme { get; }

    /// <summary>
    /// Applies a stored theme choice as CurrentTheme.
    /// </summary>
    void Load();

    void SetTheme(AppTheme theme);

    void Toggle();
}
