/*
 * Hosts the import-source view model and closes itself when the view model raises CloseRequested,
 * keeping the selection or null in Result.
 */
using System.Windows;

using Calritix.Bvas.Core.Entities;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Dosya + firma seçim dialog'u.
/// </summary>
public partial class ImportSourceDialog : ChromelessWindow
{
    public ImportSourceDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Kullanıcının seçtiği sonuç; iptal edilirse <c>null</c>.
    /// </summary>
    public ImportSourceSelection? Result { get; private set; }

    public void Initialize(ImportSourceViewModel viewModel)
    {
        DataContext = viewModel;
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(ImportSourceSelection? result)
    {
        Result = result;
        // DialogResult is true even on cancel, so callers tell cancel apart only by Result being
        // null.
        DialogResult = true;
        Close();
    }
}
