/*
 * Implements the message boxes: every public method funnels into ShowAsync with a dialog type and
 * a flag for the second button, and the yes/no variants pass their captions as the OK and cancel
 * texts. ShowAsync runs on the UI thread, builds a DialogViewModel and a MessageDialog, shows the
 * dialog modally and maps a close through the window chrome to a default result.
 */
using System.Windows;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Shows <see cref="MessageDialog"/> configured through <see cref="DialogViewModel"/>, on the UI
/// thread and owned by the active window.
/// </summary>
public sealed class DialogService : IDialogService
{
    public Task ShowInformationAsync(string title, string message)
        => ShowAsync(title, message, MessageDialogType.Information, showCancel: false);

    public Task ShowSuccessAsync(string title, string message)
        => ShowAsync(title, message, MessageDialogType.Success, showCancel: false);

    public Task ShowWarningAsync(string title, string message)
        => ShowAsync(title, message, MessageDialogType.Warning, showCancel: false);

    public Task ShowErrorAsync(string title, string message)
        => ShowAsync(title, message, MessageDialogType.Error, showCancel: false);

    public Task<MessageDialogResult> ShowQuestionAsync(string title, string message, string yesButtonText = "Evet", string noButtonText = "Hayır")
        => ShowAsync(title, message, MessageDialogType.Question, showCancel: true, yesButtonText, noButtonText);

    public Task<MessageDialogResult> ShowWarningConfirmAsync(string title, string message, string yesButtonText = "Evet", string noButtonText = "Hayır")
        => ShowAsync(title, message, MessageDialogType.Warning, showCancel: true, yesButtonText, noButtonText);

    private static Task<MessageDialogResult> ShowAsync(
        string title,
        string message,
        MessageDialogType type,
        bool showCancel,
        string okText = "Tamam",
        string cancelText = "İptal")
    {
        // Without a WPF Application nothing is shown and the result is None.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null)
            return Task.FromResult(MessageDialogResult.None);

        // Called off the UI thread, the whole method reruns there through Invoke; because it only
        // returns completed tasks, the caller gets the finished result.
        if (!dispatcher.CheckAccess())
            return dispatcher.Invoke(() => ShowAsync(title, message, type, showCancel, okText, cancelText));

        var viewModel = new DialogViewModel();
        viewModel.Configure(title, message, type, showCancel, okText, cancelText);

        var dialog = new MessageDialog();
        dialog.Initialize(viewModel);

        // Only an active, loaded window other than the dialog can own it; otherwise the dialog
        // opens unowned at its default position.
        var owner = System.Windows.Application.Current!.Windows
            .OfType<Window>()
            .FirstOrDefault(w => w.IsActive && w.IsLoaded && !ReferenceEquals(w, dialog));
        if (owner is not null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        dialog.ShowDialog();

        // Closing through the window chrome leaves Result at None; a question then counts as No.
        var result = dialog.Result;
        // Dialogs without a cancel button report Ok in that case.
        if (result == MessageDialogResult.None)
            result = showCancel ? MessageDialogResult.No : MessageDialogResult.Ok;

        return Task.FromResult(result);
    }
}
