/*
 * Builds the first-admin view model and dialog, shows the dialog modally over the active window
 * and reports the dialog's Created flag.
 */
using System.Windows;
using Calritix.Bvas.Core.Interfaces.Persistence;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Opens the first-administrator dialog; true when the admin user was created.
/// </summary>
public sealed class CreateAdminUserDialogService : ICreateAdminUserDialogService
{
    private readonly IUserRepository _userRepository;

    public CreateAdminUserDialogService(IUserRepository userRepository)
    {
        _userRepository = userRepository;
    }

    public Task<bool> ShowAsync()
    {
        var viewModel = new CreateAdminUserViewModel(_userRepository);
        var dialog = new CreateAdminUserDialog();
        dialog.Initialize(viewModel);

        // The owner is the active window other than the dialog; when there is none, the dialog
        // keeps its default position.
        var owner = System.Windows.Application.Current?.Windows
            .OfType<Window>()
            .FirstOrDefault(w => w.IsActive && !ReferenceEquals(w, dialog));
        if (owner is not null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // ShowDialog blocks until the window closes, so the returned task is already complete.
        dialog.ShowDialog();
        return Task.FromResult(dialog.Created);
    }
}
