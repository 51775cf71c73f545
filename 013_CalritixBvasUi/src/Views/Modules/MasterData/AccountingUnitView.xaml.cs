/*
 * Sets the accounting unit view model as binding context and starts its load once: the first
 * Loaded event sets a flag before awaiting InitializeAsync, so later Loaded events, such as on
 * re-adding the control, do nothing.
 */
using System.Windows;
using System.Windows.Controls;
using Calritix.Bvas.Ui.ViewModels.Modules.MasterData;

namespace Calritix.Bvas.Ui.Views.Modules.MasterData;

/// <summary>
/// Read-only accounting unit form (BVAS 4.1) from the stored settings.
/// </summary>
public partial class AccountingUnitView : UserControl
{
    private bool _hasRequestedInitialLoad;

    public AccountingUnitView(AccountingUnitViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += View_Loaded;
    }

    private async void View_Loaded(object sender, RoutedEventArgs e)
    {
        // Also skips the load when the DataContext no longer holds that view model.
        if (_hasRequestedInitialLoad || DataContext is not AccountingUnitViewModel viewModel)
            return;

        _hasRequestedInitialLoad = true;
        await viewModel.InitializeAsync();
    }
}
