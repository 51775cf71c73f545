/*
 * Holds the title, message, button captions and icon for a message dialog. Configure fills these
 * values and picks an icon glyph and hex color from the dialog type. The Ok and Cancel commands
 * report a result through CloseRequested. ShowCancelButton decides which result is sent: with two
 * buttons the pair means Yes/No, and with one button it means Ok/Cancel.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class DialogViewModel : ObservableObject
{
    public event Action<MessageDialogResult>? CloseRequested;

    [ObservableProperty]
    private string title = string.Empty;

    [ObservableProperty]
    private string message = string.Empty;

    [ObservableProperty]
    private MessageDialogType dialogType;

    [ObservableProperty]
    private string okButtonText = "Tamam";

    [ObservableProperty]
    private string cancelButtonText = "İptal";

    [ObservableProperty]
    private bool showCancelButton;

    [ObservableProperty]
    private bool showOkButton = true;

    [ObservableProperty]
    private string iconGlyph = Glyph(59718);

    [ObservableProperty]
    private string iconColor = "#2563EB";
    /// <summary>
    /// Converts a Unicode code point into a string, which can be two UTF-16 chars for code points
    /// above the Basic Multilingual Plane.
    /// </summary>
    private static string Glyph(int codePoint) => char.ConvertFromUtf32(codePoint);

    public void Configure(
        string title,
        string message,
        MessageDialogType type,
        bool showCancel = false,
        string okText = "Tamam",
        string cancelText = "İptal")
    {
        Title = title;
        Message = message;
        DialogType = type;
        ShowCancelButton = showCancel;
        OkButtonText = okText;
        CancelButtonText = cancelText;

        // A type value not listed here keeps the icon and color that were set before.
        switch (type)
        {
            case MessageDialogType.Information:
                IconGlyph = Glyph(59718);
                IconColor = "#2563EB";
                break;

            case MessageDialogType.Question:
                IconGlyph = Glyph(59543);
                IconColor = "#2563EB";
                break;

            case MessageDialogType.Warning:
                IconGlyph = Glyph(59322);
                IconColor = "#F59E0B";
                break;

            case MessageDialogType.Error:
                IconGlyph = Glyph(59961);
                IconColor = "#DC2626";
                break;

            case MessageDialogType.Success:
                IconGlyph = Glyph(59198);
                IconColor = "#16A34A";
                break;
        }
    }

    [RelayCommand]
    private void Ok()
    {
        // For example, after Configure(..., showCancel: true), this button reports Yes instead of
        // Ok.
        CloseRequested?.Invoke(
            ShowCancelButton
                ? MessageDialogResult.Yes
                : MessageDialogResult.Ok);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Without a visible cancel button, this still reports Cancel, for example when the command
        // is invoked some other way.
        CloseRequested?.Invoke(
            ShowCancelButton
                ? MessageDialogResult.No
                : MessageDialogResult.Cancel);
    }
}
