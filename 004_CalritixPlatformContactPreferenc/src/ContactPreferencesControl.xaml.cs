using System.Windows.Controls;

namespace Calritix.Platform.ContactPreferences.Ui;

/// <summary>
/// İletişim Tercihleri ekranı.
///
/// DataContext olarak <see cref="ContactPreferencesViewModel"/> kullanır.
/// Aktive edilmemiş kurulumlarda form yüklenmez ve bir hata mesajı gösterilir.
/// </summary>
public partial class ContactPreferencesControl : UserControl
{
    /// <summary>
    /// The view model is injected rather than created here, so its constructor (and its first load)
    /// runs when DI builds this control.
    /// </summary>
    public ContactPreferencesControl(ContactPreferencesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
