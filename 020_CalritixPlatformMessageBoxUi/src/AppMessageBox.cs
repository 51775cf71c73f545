using System.Windows;

namespace Calritix.Platform.MessageBox.Ui;

/// <summary>
/// Shared message box of the Calritix desktop apps. Safe to call before any window exists, from
/// unhandled-exception handlers and from background threads: the call is handed to the
/// application's dispatcher and the box is owned by the active window when there is one.
/// </summary>
public static class AppMessageBox
{
    public static MessageBoxResult Show(
        string messageBoxText,
        string caption,
        MessageBoxButton buttons,
        MessageBoxImage image,
        MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => Show(messageBoxText, caption, buttons, image, defaultResult));
        }

        var owner = FindOwner();
        return owner is null
            ? System.Windows.MessageBox.Show(messageBoxText, caption, buttons, image, defaultResult)
            : System.Windows.MessageBox.Show(owner, messageBoxText, caption, buttons, image, defaultResult);
    }

    private static Window? FindOwner()
    {
        var app = Application.Current;
        if (app is null)
        {
            return null;
        }

        // Only a shown window can own the box; a window not yet shown (or already closed) would
        // make MessageBox throw.
        var active = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w.IsVisible);
        if (active is not null)
        {
            return active;
        }

        return app.MainWindow is { IsVisible: true } main ? main : null;
    }
}
