/*
 * Shows notes with a web preview whose Source follows the view model's PreviewSource. The
 * PropertyChanged subscription is made in the constructor, removed on Unloaded and restored on
 * Loaded, and every Loaded, a reload included, calls InitializeAsync.
 */
using System.Windows;
using System.Windows.Controls;
using Calritix.Bvas.Ui.ViewModels.Modules.FinancialReports;

namespace Calritix.Bvas.Ui.Views.Modules.FinancialReports;

public partial class NotesView : UserControl
{
    private readonly NotesViewModel _viewModel;

    public NotesView(NotesViewModel viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        Loaded += NotesView_Loaded;
        Unloaded += NotesView_Unloaded;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
    }

    private async void NotesView_Loaded(object sender, RoutedEventArgs e)
    {
        // Removing first keeps exactly one subscription, whether the handler is still attached
        // from the constructor or was dropped on Unloaded.
        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _viewModel.PropertyChanged += ViewModel_PropertyChanged;
        await _viewModel.InitializeAsync();
    }

    private void NotesView_Unloaded(object sender, RoutedEventArgs e)
    {
        // Subscribed again on Loaded, so after an unload and a reload the preview
        // follows PreviewSource again.
        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NotesViewModel.PreviewSource))
        {
            return;
        }

        // A null PreviewSource loads a blank page rather than leaving the previous preview shown.
        PreviewWebView.Source = _viewModel.PreviewSource ?? new System.Uri("about:blank");
    }
}
