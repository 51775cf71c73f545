/*
 * Backs a splash screen. The constructor reads the display version once. InitializeAsync then
 * steps Status through five fixed messages with a 250 ms delay after each, about 1.25 seconds in
 * total, and each change is raised through SetProperty.
 */
using System.Threading.Tasks;
using Calritix.Platform.Common.Mvvm;
using Calritix.Backup.Ui.Shell;

namespace Calritix.Backup.Ui.ViewModels;

public sealed class SplashViewModel : ViewModelBase
{
    private string status = "Başlatılıyor...";

    public SplashViewModel(ApplicationVersionProvider versionProvider)
    {
        Version = versionProvider.DisplayVersion;
    }

    public string Status
    {
        get => status;
        private set => SetProperty(ref status, value);
    }

    /// <summary>Gösterilen uygulama sürümü (ApplicationVersionProvider.DisplayVersion).</summary>
    public string Version { get; }

    public async Task InitializeAsync()
    {
        Status = "Tema yükleniyor...";
        // ConfigureAwait(true) keeps each following Status update on the captured UI context.
        await Task.Delay(250).ConfigureAwait(true);

        Status = "Lisans kontrol ediliyor...";
        await Task.Delay(250).ConfigureAwait(true);

        Status = "Servisler hazırlanıyor...";
        await Task.Delay(250).ConfigureAwait(true);

        Status = "Uygulama hazırlanıyor...";
        await Task.Delay(250).ConfigureAwait(true);

        Status = "Hazır";
        await Task.Delay(250).ConfigureAwait(true);
    }
}
