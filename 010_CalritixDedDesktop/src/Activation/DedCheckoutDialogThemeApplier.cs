using System.Windows;
using Calritix.Ded.Desktop.Security;
using Calritix.Platform.Membership.Ui;
using Syncfusion.SfSkinManager;

namespace Calritix.Ded.Desktop.Activation;

/// <summary>
/// Gives checkout dialogs the Windows 11 skin matching the stored dark/light choice.
/// </summary>
public sealed class DedCheckoutDialogThemeApplier : ICheckoutDialogThemeApplier
{
    private readonly ApplicationSettingsStore settingsStore;

    public DedCheckoutDialogThemeApplier(ApplicationSettingsStore settingsStore)
    {
        this.settingsStore = settingsStore;
    }

    public void Apply(Window dialog)
    {
        SfSkinManager.SetTheme(dialog, new Theme(settingsStore.Read().IsDarkTheme ? "Windows11Dark" : "Windows11Light"));
    }
}
