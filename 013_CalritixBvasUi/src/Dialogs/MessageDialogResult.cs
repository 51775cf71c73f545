namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// The button a <see cref="MessageDialog"/> was closed with.
/// </summary>
public enum MessageDialogResult
{
    None,
    Ok,
    Cancel,
    Yes,
    No
}
