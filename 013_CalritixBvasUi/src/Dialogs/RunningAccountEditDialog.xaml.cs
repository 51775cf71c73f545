/*
 * A modal editor for a running account. The service fills a view model from an existing account,
 * or from none, and shows the dialog modally. The dialog records whether the view model reported a
 * save when it asked to close. Only after a save does the service copy the edited values onto a
 * new entity, keeping Id and CompanyId from the existing account; otherwise it returns null.
 */
using Calritix.Bvas.Core.Entities;
using System.Threading.Tasks;
using System.Windows;
using Syncfusion.Windows.Shared;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class RunningAccountEditDialog : ChromelessWindow
{
    public RunningAccountEditDialog()
    {
        InitializeComponent();
    }

    public bool Saved { get; private set; }

    public void Initialize(RunningAccountEditViewModel viewModel)
    {
        DataContext = viewModel;
        viewModel.SaveCommand.NotifyCanExecuteChanged();
        // Removing the handler before adding it keeps repeated Initialize calls with the same view
        // model from attaching it twice.
        viewModel.CloseRequested -= ViewModel_CloseRequested;
        viewModel.CloseRequested += ViewModel_CloseRequested;
    }

    private void ViewModel_CloseRequested(bool saved)
    {
        Saved = saved;
        // DialogResult is true even when nothing was saved, so callers read Saved for the outcome.
        DialogResult = true;
        Close();
    }
}

public sealed class RunningAccountEditDialogService : IRunningAccountEditDialogService
{
    public Task<RunningAccount?> ShowAsync(RunningAccount? existing)
    {
        var viewModel = new RunningAccountEditViewModel();
        viewModel.LoadFrom(existing);

        var dialog = new RunningAccountEditDialog();

        dialog.Initialize(viewModel);

        if (!ReferenceEquals(Application.Current.MainWindow, dialog) &&
            Application.Current.MainWindow is { IsLoaded: true })
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        dialog.ShowDialog();

        if (!dialog.Saved)
        {
            return Task.FromResult<RunningAccount?>(null);
        }

        // The existing object is never changed; only its Id and CompanyId carry over, and ApplyTo
        // fills in the rest.
        var entity = existing is null
            ? new RunningAccount()
            : new RunningAccount
            {
                Id = existing.Id,
                CompanyId = existing.CompanyId
            };

        viewModel.ApplyTo(entity);

        return Task.FromResult<RunningAccount?>(entity);
    }
}
