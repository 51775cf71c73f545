/*
 * Handles the controls that plain binding does not cover. It preselects the stored provider and
 * copies the stored password into the PasswordBox, and it copies later password edits back into
 * the view model's settings. Provider and integrated-security changes go to the view model's
 * handlers, and the view model's CloseRequested sets the dialog result and closes the window.
 */
using System.Windows;
using System.Windows.Controls;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.ViewModels.Setup;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Views.Setup;

/// <summary>
/// First-start window for the application database; closes with true once the connection was
/// verified and saved.
/// </summary>
public partial class DatabaseSetupWindow : ChromelessWindow
{
    private readonly DatabaseSetupViewModel _viewModel;

    public DatabaseSetupWindow(DatabaseSetupViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        // FirstOrDefault gives null when the stored provider is not among the options, leaving the
        // box without a selection.
        ProviderComboBox.SelectedItem = viewModel.DatabaseProviders
            .FirstOrDefault(o => o.Value is DatabaseProvider p && p == viewModel.Settings.Database.Provider);
        // WPF's PasswordBox.Password cannot be data-bound, so the value is copied in here and back
        // out in PasswordBox_PasswordChanged.
        PasswordBox.Password = viewModel.Settings.Database.Password;
        // Subscribed after the initial selection, so opening the window keeps the stored port.
        ProviderComboBox.SelectionChanged += ProviderComboBox_SelectionChanged;

        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ProviderComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The pattern skips a cleared selection or an option whose value is not a
        // DatabaseProvider.
        if (ProviderComboBox.SelectedItem is EnumOption { Value: DatabaseProvider provider })
            _viewModel.DatabaseProviderChanged(provider);
    }

    private void IntegratedSecurityCheckBox_Click(object sender, RoutedEventArgs e)
        => _viewModel.IntegratedSecurityChanged(IntegratedSecurityCheckBox.IsChecked == true);

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        => _viewModel.Settings.Database.Password = PasswordBox.Password;

    private void ViewModel_CloseRequested(bool verified)
    {
        // Unsubscribed first so a repeated request cannot act on a window that is already closing;
        // setting DialogResult requires the window to have been opened with ShowDialog.
        _viewModel.CloseRequested -= ViewModel_CloseRequested;
        DialogResult = verified;
        Close();
    }
}
