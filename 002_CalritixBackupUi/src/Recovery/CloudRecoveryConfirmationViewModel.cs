using Calritix.Platform.Common.Mvvm;

namespace Calritix.Backup.Ui.Recovery;

/// <summary>
/// <see cref="CloudRecoveryConfirmationDialog"/> için başlık ve mesaj metnini tutar.
/// </summary>
public sealed class CloudRecoveryConfirmationViewModel : ViewModelBase
{
    /// <summary>
    /// Default header; the message starts empty and is filled in by the startup checker before the
    /// dialog is shown.
    /// </summary>
    public string HeaderText { get; set; } = "Bulut Yedeği Bulundu";

    public string Message { get; set; } = string.Empty;
}
