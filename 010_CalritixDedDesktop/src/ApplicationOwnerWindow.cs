using System.Windows;

namespace Calritix.Ded.Desktop;

/// <summary>
/// Invisible zero-size window used as owner for application-level dialogs.
/// </summary>
public sealed class ApplicationOwnerWindow : Window
{
    public ApplicationOwnerWindow()
    {
        Width = 0;
        Height = 0;
        // Centered on the primary screen so dialogs owned by this window open mid-screen instead
        // of at the origin.
        Left = SystemParameters.PrimaryScreenWidth / 2;
        Top = SystemParameters.PrimaryScreenHeight / 2;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // AllowsTransparency needs WindowStyle.None, set just above, and must be set before the
        // window is shown.
        AllowsTransparency = true;
        Opacity = 0;
    }
}
