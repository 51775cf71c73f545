/*
 * Exposes a fixed title and description for a settings page and holds no state.
 */
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.ViewModels;

public sealed class SettingsViewModel : ViewModelBase
{
    public string Title => "Ayarlar";

    public string Description => "Genel uygulama, servis ve bildirim ayarları burada yönetilecek.";
}
