using System.Windows;
using System.Windows.Controls;
using Calritix.Bvas.Ui.ViewModels.Dialog;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// <see cref="FiscalYearErpSettingEditViewModel"/> için modal düzenleme penceresi.
/// Parola kutusu bağlanamadığından değeri code-behind üzerinden VM'e aktarılır;
/// VM kapanma isteğinde bulunduğunda pencere kapanır.
/// </summary>
public partial class FiscalYearErpSettingEditDialog : ChromelessWindow
{
    public FiscalYearErpSettingEditDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Kullanıcı Kaydet'e bastı mı — çağıranın callback/<c>DialogResult</c>
    /// ayırt etmesi için (Iptal veya X kapatması <c>false</c>).
    /// </summary>
    public bool Saved { get; private set; }

    /// <summary>
    /// Diyalog açılmadan önce VM'i bağlar, mevcut parolayı kutuya yazar ve
    /// VM'in kapanma isteğine abone olur.
    /// </summary>
    public void Initialize(FiscalYearErpSettingEditViewModel viewModel)
    {
        DataContext = viewModel;
        // DataContext is set first, so the PasswordChanged this raises finds the view model and
        // writes the same value back.
        SqlPasswordBox.Password = viewModel.Password;
        viewModel.SaveCommand.NotifyCanExecuteChanged();
        viewModel.SaveAsCopyCommand.NotifyCanExecuteChanged();
        // Removing before adding keeps a single subscription if Initialize runs twice, so Close is
        // not called twice.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void SqlPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is FiscalYearErpSettingEditViewModel viewModel)
        {
            viewModel.Password = SqlPasswordBox.Password;
        }
    }

    private void ViewModel_CloseRequested(bool saved)
    {
        Saved = saved;
        // DialogResult is true on every close request; only Saved tells Save from cancel.
        DialogResult = true;
        Close();
    }
}
