using System.Windows;
using Calritix.Ded.Desktop.Activation;

namespace Calritix.Ded.Desktop;

/// <summary>
/// Borderless start-up window; App shows it during the start delay and the personnel sync.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        LogoImage.Source = DedAppIcon.TryLoad();
    }

    /// <summary>
    /// Replaces the line under the progress bar, e.g. while the personnel sync runs.
    /// </summary>
    public void SetStatus(string text)
    {
        StatusTextBlock.Text = text;
    }
}
