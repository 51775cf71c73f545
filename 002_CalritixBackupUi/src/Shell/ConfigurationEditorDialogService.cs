/*
 * Opens the application's modal dialogs for view models: message boxes, password prompts, file and
 * folder pickers, the restore-item selector and the four configuration editors. Each custom window
 * gets the main window as its owner and the current theme from the injected WindowThemeManager
 * before ShowDialog. Each method turns ShowDialog's nullable result into a plain value, where only
 * true counts as accepted. Callers that pass in an editor view model read its edited state back
 * from that same object after a true result.
 */
using Calritix.Backup.Ui.Explorer;
using Calritix.Backup.Ui.ViewModels;
using Calritix.Backup.Ui.Settings;
using Calritix.Backup.Shared.Configuration;
using Calritix.Platform.MessageBox.Ui;
using Microsoft.Win32;
using System.Windows;

namespace Calritix.Backup.Ui.Shell;

public sealed class ConfigurationEditorDialogService : IConfigurationEditorDialogService
{
    /// <summary>
    /// Applied to each custom window so it opens in the same theme as the main window.
    /// </summary>
    private readonly WindowThemeManager themeManager;

    public ConfigurationEditorDialogService(WindowThemeManager themeManager)
    {
        this.themeManager = themeManager;
    }

    /// <summary>
    /// True only when the user picks Yes; No or closing the box return false.
    /// </summary>
    public bool Confirm(string message, string title) =>
        AppMessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public void ShowError(string message, string title = "İşlem Başarısız") =>
        AppMessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>
    /// True only if the window closes with a true DialogResult; the comparison with expected
    /// happens inside PasswordPromptWindow.
    /// </summary>
    public bool VerifyPassword(SecurityPasswordOptions expected, string title, string message)
    {
        var window = new PasswordPromptWindow(expected, title, message)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        themeManager.ApplyCurrent(window);
        return window.ShowDialog() == true;
    }

    /// <summary>Şifreli yedeği açmak için parola ister; parola yalnızca
    /// <see cref="DecryptionPromptChoice.Decrypt"/> seçiminde döner.</summary>
    public DecryptionPromptResult PromptDecryptionPassword(string fileLabel, string message)
    {
        var window = new DecryptionPasswordWindow(fileLabel, message)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        themeManager.ApplyCurrent(window);
        // Closing without a true DialogResult (title-bar X, Esc) counts as Cancel.
        var choice = window.ShowDialog() == true ? window.Choice : DecryptionPromptChoice.Cancel;

        // Any choice other than Decrypt carries string.Empty, not null, in the password slot.
        return new DecryptionPromptResult(
            choice,
            choice == DecryptionPromptChoice.Decrypt ? window.Password : string.Empty);
    }

    /// <summary>Mevcut sifreyi dogrulayip yeni sifre belirletilmesini saglar.</summary>
    public string? ChangeEncryptionPassword(string? currentPassword)
    {
        var window = new ChangeEncryptionPasswordWindow(currentPassword)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        themeManager.ApplyCurrent(window);

        // Null means the dialog was cancelled; otherwise the window's NewPassword is returned.
        return window.ShowDialog() == true ? window.NewPassword : null;
    }

    public string? PromptPlainPassword(string title, string message)
    {
        var window = new PlainPasswordPromptWindow(title, message) { Owner = System.Windows.Application.Current.MainWindow };
        themeManager.ApplyCurrent(window);
        return window.ShowDialog() == true ? window.Password : null;
    }

    public string? SelectExportPath(string defaultFileName)
    {
        // Suggests defaultFileName and, with AddExtension, appends .csv when the user types a name
        // without an extension.
        var dialog = new SaveFileDialog { FileName = defaultFileName, Filter = "CSV dosyası (*.csv)|*.csv|Tüm dosyalar (*.*)|*.*", AddExtension = true, DefaultExt = ".csv" };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>Klasor secici iletisim kutusu acar; secim iptalinde null doner.</summary>
    public string? SelectFolder(string title)
    {
        var dialog = new OpenFolderDialog { Title = title };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public IReadOnlyList<string>? SelectFiles(string title)
    {
        var dialog = new OpenFileDialog { Title = title, Multiselect = true, CheckFileExists = true };
        // Cancelling yields an empty list rather than null, so callers see zero files.
        return dialog.ShowDialog() == true ? dialog.FileNames : [];
    }

    public IReadOnlySet<string>? SelectRestoreItems(
        string targetLabel,
        IReadOnlyList<string> fileRelativePaths,
        IReadOnlyList<string> emptyFolderRelativePaths)
    {
        var dialog = new SelectRestoreItemsWindow(targetLabel, fileRelativePaths, emptyFolderRelativePaths)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        themeManager.ApplyCurrent(dialog);
        // Null only on cancel; on accept the window's SelectedRelativePaths is returned as is.
        return dialog.ShowDialog() == true ? dialog.SelectedRelativePaths : null;
    }

    /// <summary>
    /// The caller keeps viewModel and reads it after a true result, as StorageTargetsViewModel does
    /// with ToRequest; false means the edits are discarded.
    /// </summary>
    public bool ShowBackupJobEditor(BackupJobEditorViewModel viewModel)
    {
        var window = new EditBackupJobWindow(viewModel)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        themeManager.ApplyCurrent(window);
        return window.ShowDialog() == true;
    }

    public bool ShowDatabaseSourceEditor(DatabaseSourceEditorViewModel viewModel)
    {
        var window = new EditDatabaseSourceWindow(viewModel)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        themeManager.ApplyCurrent(window);
        return window.ShowDialog() == true;
    }

    public bool ShowFileSourceEditor(FileSourceEditorViewModel viewModel)
    {
        var window = new EditFileSourceWindow(viewModel)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        themeManager.ApplyCurrent(window);
        return window.ShowDialog() == true;
    }

    public bool ShowStorageTargetEditor(StorageTargetEditorViewModel viewModel)
    {
        var window = new EditStorageTargetWindow(viewModel)
        {
            Owner = System.Windows.Application.Current.MainWindow
        };
        themeManager.ApplyCurrent(window);
        return window.ShowDialog() == true;
    }
}
