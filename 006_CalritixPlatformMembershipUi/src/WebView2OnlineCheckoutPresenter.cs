using System.Linq;
using System.Windows;

namespace Calritix.Platform.Membership.Ui;

/// <summary>
/// <see cref="IOnlineCheckoutPresenter"/> gerçeklemesi: ödeme adresini
/// <see cref="OnlineCheckoutDialog"/> içinde modal olarak açar; pencerenin
/// sahibi etkin pencere, o yoksa uygulamanın ana penceresidir.
/// </summary>
public sealed class WebView2OnlineCheckoutPresenter : IOnlineCheckoutPresenter
{
    private readonly ICheckoutDialogThemeApplier themeApplier;

    public WebView2OnlineCheckoutPresenter(ICheckoutDialogThemeApplier themeApplier)
    {
        this.themeApplier = themeApplier;
    }

    public Task<OnlineCheckoutOutcome> ShowCheckoutAsync(
        string checkoutUrl,
        CancellationToken cancellationToken = default)
    {
        var dialog = new OnlineCheckoutDialog(checkoutUrl, cancellationToken);
        themeApplier.Apply(dialog);
        // The owner is the active window, else the main window, and stays null without a current
        // Application.
        dialog.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
                       ?? Application.Current?.MainWindow;
        // ShowDialog blocks until the window closes, so the returned task is always already
        // completed.
        dialog.ShowDialog();

        return Task.FromResult(dialog.Outcome);
    }
}
