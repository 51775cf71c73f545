/*
 * Wraps the WPF open-file, save-file and open-folder dialogs behind IFileDialogService. Each
 * method configures a new modal dialog, shows it, and returns the chosen path, or null when the
 * user cancels.
 */
namespace Calritix.Bvas.Ui.Services;

using Microsoft.Win32;

/// <summary>
/// WPF-based file dialog service implementation. Defined in UI assembly because
/// <see cref="OpenFileDialog"/>/<see cref="SaveFileDialog"/> live in
/// <c>PresentationFramework</c>, which the application layer must not reference.
/// </summary>
public sealed class FileDialogService : IFileDialogService
{
    public string? OpenFile(string filter, string title = "Dosya Seç")
    {
        var dialog = new OpenFileDialog
        {
            Filter = filter,
            Title = title,
            CheckFileExists = true
        };

        // ShowDialog returns a nullable bool, so comparing with true treats both false and null as
        // a cancel and yields null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? SaveFile(string filter, string defaultFileName, string title = "Dosyayı Kaydet")
    {
        var dialog = new SaveFileDialog
        {
            Filter = filter,
            FileName = defaultFileName,
            Title = title
        };

        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public string? SelectFolder(string? initialDirectory = null, string title = "Klasör Seç")
    {
        var dialog = new OpenFolderDialog
        {
            Title = title,
            Multiselect = false
        };

        // The starting folder is applied only when it is non-blank and exists on disk. Otherwise
        // the dialog opens at its own default location.
        if (!string.IsNullOrWhiteSpace(initialDirectory) && System.IO.Directory.Exists(initialDirectory))
        {
            dialog.InitialDirectory = initialDirectory;
        }

        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }
}
