namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Modal message boxes of the application (information, success, warning, error and yes/no
/// questions).
/// </summary>
public interface IDialogService
{
    Task ShowInformationAsync(string title, string message);

    Task ShowSuccessAsync(string title, string message);

    Task ShowWarningAsync(string title, string message);

    Task ShowErrorAsync(string title, string message);

    Task<MessageDialogResult> ShowQuestionAsync(string title, string message, string yesButtonText = "Evet", string noButtonText = "Hayır");

    Task<MessageDialogResult> ShowWarningConfirmAsync(string title, string message, string yesButtonText = "Evet", string noButtonText = "Hayır");
}
