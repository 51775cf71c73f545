namespace Calritix.Bvas.Ui.Services;

/// <summary>
/// Open / save / folder pickers; each returns null when the user cancels.
/// </summary>
public interface IFileDialogService
{
    string? OpenFile(string filter, string title = "Dosya Seç");

    string? SaveFile(string filter, string defaultFileName, string title = "Dosyayı Kaydet");

    string? SelectFolder(string? initialDirectory = null, string title = "Klasör Seç");
}
