using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Ui.Settings;
using Calritix.Backup.Ui.ViewModels;

namespace Calritix.Backup.Ui.Shell;

/// <summary>The dialogs the view models open (confirmations, pickers, password prompts and the four editors).</summary>
public interface IConfigurationEditorDialogService
{
    /// <summary>
    /// The result is the user's yes or no; there is no cancel value.
    /// </summary>
    bool Confirm(string message, string title);

    void ShowError(string message, string title = "İşlem Başarısız");

    /// <summary>
    /// Only a match or no match comes back; the entered text is not returned to the caller.
    /// </summary>
    bool VerifyPassword(SecurityPasswordOptions expected, string title, string message);

    DecryptionPromptResult PromptDecryptionPassword(string fileLabel, string message);

    string? ChangeEncryptionPassword(string? currentPassword);

    string? PromptPlainPassword(string title, string message);

    string? SelectExportPath(string defaultFileName);

    string? SelectFolder(string title);

    IReadOnlyList<string>? SelectFiles(string title);

    /// <summary>
    /// Files and empty folders arrive as separate relative-path lists, while the answer is a single
    /// set of strings or null.
    /// </summary>
    IReadOnlySet<string>? SelectRestoreItems(string targetLabel, IReadOnlyList<string> fileRelativePaths, IReadOnlyList<string> emptyFolderRelativePaths);

    bool ShowBackupJobEditor(BackupJobEditorViewModel viewModel);

    bool ShowDatabaseSourceEditor(DatabaseSourceEditorViewModel viewModel);

    bool ShowFileSourceEditor(FileSourceEditorViewModel viewModel);

    bool ShowStorageTargetEditor(StorageTargetEditorViewModel viewModel);
}
