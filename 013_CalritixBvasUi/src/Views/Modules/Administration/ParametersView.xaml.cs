/*
 * Code-behind for a settings editor. It loads ParametersViewModel on the first Loaded and keeps a
 * password box in step with Settings.Database.Password. It reports edits to the model through
 * MarkChanged or through the theme, provider and integrated-security callbacks. The
 * _isInitializing flag silences all those handlers while values are being set by code, so loading
 * or replacing Settings does not count as a user change. PropertyChanged is subscribed on each
 * Loaded and removed on Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.ViewModels.Modules.Administration;
using Calritix.Bvas.Core.Enums;
using Syncfusion.UI.Xaml.Grid;

namespace Calritix.Bvas.Ui.Views.Modules.Administration;

public partial class ParametersView : UserControl
{
    /// <summary>
    /// While true, every change handler below returns early. It is set in the constructor and again
    /// on each Loaded, and cleared once the load has settled.
    /// </summary>
    private bool _isInitializing;
    /// <summary>
    /// Makes InitializeAsync run only on the first Loaded; later Loaded events only resync the
    /// password box.
    /// </summary>
    private bool _hasRequestedInitialLoad;

    public ParametersView(ParametersViewModel viewModel)
    {
        InitializeComponent();

        _isInitializing = true;
        DataContext = viewModel;
        Loaded += ParametersView_Loaded;
        Unloaded += ParametersView_Unloaded;
    }

    private ParametersViewModel? ViewModel => DataContext as ParametersViewModel;

    private async void ParametersView_Loaded(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is null)
        {
            return;
        }

        ViewModel.PropertyChanged += ViewModel_PropertyChanged;

        // Set again on every Loaded because bound controls can raise change events while they
        // attach.
        _isInitializing = true;

        if (!_hasRequestedInitialLoad)
        {
            _hasRequestedInitialLoad = true;
            await ViewModel.InitializeAsync();
        }

        SyncPasswordBoxes();
        // Clearing the flag at ContextIdle priority lets pending binding updates, and the change
        // events they raise, run first while still silenced; clearing it at once would count those
        // code-driven updates as user edits.
        _ = Dispatcher.BeginInvoke(new Action(() =>
        {
            _isInitializing = false;
        }), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void ParametersView_Unloaded(object? sender, RoutedEventArgs e)
    {
        if (ViewModel is not null)
        {
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
        }
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ParametersViewModel.Settings))
        {
            return;
        }

        // Saves and restores the flag, so a Settings replacement during initialization does not
        // end the silencing early, and one after it does not leave the silencing on.
        var wasInitializing = _isInitializing;
        _isInitializing = true;
        SyncPasswordBoxes();
        _isInitializing = wasInitializing;
    }

    private void SyncPasswordBoxes()
    {
        if (ViewModel is null)
        {
            return;
        }

        // The password box cannot be bound, so the stored password is copied in by hand.
        ApplicationDatabasePasswordBox.Password = ViewModel.Settings.Database.Password;
    }

    private void Setting_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        ViewModel?.MarkChanged();
    }

    private void Setting_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        ViewModel?.MarkChanged();
    }

    private void Setting_ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        (DataContext as ParametersViewModel)?.MarkChanged();
    }

    private void Setting_CheckChanged(object sender, RoutedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        ViewModel?.MarkChanged();
    }

    private void Theme_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        if (e.AddedItems.Count == 0)
        {
            return;
        }

        // Only the first added item is used; anything that is not an EnumOption holding an
        // AppTheme is ignored.
        var selected = e.AddedItems[0] as EnumOption;

        if (selected is null)
        {
            return;
        }

        AppTheme theme;

        if (selected.Value is AppTheme appTheme)
        {
            theme = appTheme;
        }
        else
        {
            return;
        }

        ViewModel?.ThemeChanged(theme);
    }

    private void DatabaseProvider_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        if (e.AddedItems.Count == 0)
        {
            return;
        }

        // Same filtering as the theme handler: the first added EnumOption must hold a
        // DatabaseProvider, or nothing happens.
        var selected = e.AddedItems[0] as EnumOption;

        if (selected is null)
        {
            return;
        }

        DatabaseProvider provider;

        if (selected.Value is DatabaseProvider databaseProvider)
        {
            provider = databaseProvider;
        }
        else
        {
            return;
        }

        ViewModel?.DatabaseProviderChanged(provider);
    }

    private void DatabaseIntegratedSecurity_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        var checkBox = sender as CheckBox;

        if (checkBox is null)
        {
            return;
        }

        // An indeterminate (null) check state is passed as false.
        ViewModel?.DatabaseIntegratedSecurityChanged(checkBox.IsChecked == true);
    }

    private void IncomeStatementGroupNamesGrid_CurrentCellEndEdit(object sender, CurrentCellEndEditEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        ViewModel?.MarkChanged();
    }

    private void ApplicationDatabasePassword_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        var passwordBox = sender as PasswordBox;

        if (passwordBox is null)
        {
            return;
        }

        if (ViewModel is null)
        {
            return;
        }

        // Writes the password back into the settings by hand, the reverse of SyncPasswordBoxes;
        // the flag check above keeps that method's own assignment from coming back here as an
        // edit.
        ViewModel.Settings.Database.Password = passwordBox.Password;
        ViewModel.MarkChanged();
    }
}
