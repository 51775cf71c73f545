using System.Threading.Tasks;
using System.Windows;
using Calritix.Bvas.Core.Interfaces.Persistence;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Şifremi unut dialog'unu açan servis — IForgotPasswordDialogService'in
/// implementasyonu. ViewModel'i oluşturur, dialog'a bağlar ve modal açar.
/// </summary>
public sealed class ForgotPasswordDialogService : IForgotPasswordDialogService
{
    private readonly IUserRepository _userRepository;

    public ForgotPasswordDialogService(IUserRepository userRepository)
    {
        _userRepository = userRepository;
    }

    /// <summary>
    /// Completes synchronously: ShowDialog blocks until the dialog closes, and the returned task is
    /// already finished with the user name or null.
    /// </summary>
    public Task<string?> ShowAsync()
    {
        var viewModel = new ForgotPasswordViewModel(_userRepository);
        var dialog = new ForgotPasswordDialog();
        // Initialize must run before ShowDialog so the commands and close handler are wired when
        // the window appears.
        dialog.Initialize(viewModel);

        // Uygulamanın ana penceresi dialog'un kendisi değilse ve yüklenmişse
        // başlangıç konumu CenterOwner olarak ayarlanır.
        if (ReferenceEquals(Application.Current.MainWindow, dialog) is false
            && Application.Current.MainWindow?.IsLoaded == true)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        dialog.ShowDialog();

        return Task.FromResult(dialog.ResetUserName);
    }
}
