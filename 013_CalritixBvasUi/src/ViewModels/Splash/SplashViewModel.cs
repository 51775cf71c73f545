/*
 * Holds the splash screen's status text and version label; InitializeAsync sets one status text,
 * awaits the splash service's start-up work and sets another only after that work completes, so a
 * failure there leaves the earlier text showing.
 */
using Calritix.Bvas.Core.Interfaces.Splash;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Calritix.Bvas.Ui.ViewModels.Splash;

/// <summary>
/// Start screen: runs the splash start-up work and shows its progress text.
/// </summary>
public partial class SplashViewModel : ObservableObject
{
    private readonly ISplashService _splashService;

    [ObservableProperty]
    private string status = "Başlatılıyor...";

    [ObservableProperty]
    private string version = string.Empty;

    public SplashViewModel(ISplashService splashService)
    {
        _splashService = splashService;
        // Built once from the executing assembly's version number; when the assembly carries no
        // version, the label ends after "Version ".
        Version = $"Version {typeof(SplashViewModel).Assembly.GetName().Version}";
    }

    public async Task InitializeAsync()
    {
        Status = "Uygulama hazırlanıyor...";
        await _splashService.InitializeAsync();
        Status = "Hazır";
    }
}
