using System.Windows;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Membership.Ui;

namespace Calritix.Backup.Ui.Activation;

/// <summary>Gives checkout dialogs the app's current light or dark theme.</summary>
public sealed class BackupCheckoutDialogThemeApplier : ICheckoutDialogThemeApplier
{
    private readonly WindowThemeManager themeManager;

    public BackupCheckoutDialogThemeApplier(WindowThemeManager themeManager)
    {
        this.themeManager = themeManager;
    }

    /// <summary>
    /// Applies the theme current at the time of the call.
    /// </summary>
    public void Apply(Window dialog) => themeManager.ApplyCurrent(dialog);
}
