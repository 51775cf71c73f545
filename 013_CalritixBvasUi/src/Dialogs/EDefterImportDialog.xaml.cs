/*
 * Code-behind for a modal chromeless dialog: Initialize sets a view model as DataContext, a
 * CloseRequested event from it closes the window with a true result, and loading caps the window
 * height to the screen work area.
 */
using ChromelessWindow = Syncfusion.Windows.Shared.ChromelessWindow;
using System.Windows;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class EDefterImportDialog : ChromelessWindow
{
  private EDefterImportDialogViewModel? _viewModel;

  public EDefterImportDialog()
  {
    InitializeComponent();
  }

  /// <summary>
  /// Dialog açılmadan önce ViewModel'i ekran penceresine bağlar.
  /// </summary>
  public void Initialize(EDefterImportDialogViewModel viewModel)
  {
    _viewModel = viewModel;
    DataContext = viewModel;
    // Removing the handler first keeps a repeated Initialize call from attaching it twice.
    viewModel.CloseRequested -= ViewModel_CloseRequested;
    viewModel.CloseRequested += ViewModel_CloseRequested;
  }

  private void ViewModel_CloseRequested()
  {
    DialogResult = true;
    Close();
  }

  private void EDefterImportDialog_Loaded(object sender, RoutedEventArgs e)
  {
    MaxHeight = SystemParameters.WorkArea.Height - 20;
  }
}
