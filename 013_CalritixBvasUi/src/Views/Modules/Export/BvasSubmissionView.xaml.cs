/*
 * Code-behind that sets the injected submission view model as the data context and awaits its
 * InitializeAsync on every Loaded event, including repeated loads.
 */
using Calritix.Bvas.Ui.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Bvas.Ui.Views.Modules.Export;

public partial class BvasSubmissionView : UserControl
{
    private readonly BvasSubmissionViewModel _viewModel;

    public BvasSubmissionView(BvasSubmissionViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
        Loaded += BvasSubmissionView_Loaded;
    }

    private async void BvasSubmissionView_Loaded(object sender, RoutedEventArgs e)
    {
        await _viewModel.InitializeAsync();
    }
}
