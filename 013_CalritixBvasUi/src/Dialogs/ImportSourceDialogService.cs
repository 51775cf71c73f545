/*
 * Builds the import-source view model and fills its company list from the current user's company
 * links. If there are none, it uses the active company instead. It then shows the dialog modally
 * and returns its selection. ShowDialog blocks until the view model asks to close, so Result is
 * read only after the user confirms or cancels.
 */
using System.Windows;

using Calritix.Bvas.Core.Interfaces.Authentication;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Ui.Services;

namespace Calritix.Bvas.Ui.Dialogs;

public sealed class ImportSourceDialogService : IImportSourceDialogService
{
    private readonly IFileDialogService _fileDialogService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IUserCompanyRepository _userCompanyRepository;
    private readonly ICompanyRepository _companyRepository;
    private readonly ICurrentCompanyContext _companyContext;

    public ImportSourceDialogService(
        IFileDialogService fileDialogService,
        ICurrentUserService currentUserService,
        IUserCompanyRepository userCompanyRepository,
        ICompanyRepository companyRepository,
        ICurrentCompanyContext companyContext)
    {
        _fileDialogService = fileDialogService;
        _currentUserService = currentUserService;
        _userCompanyRepository = userCompanyRepository;
        _companyRepository = companyRepository;
        _companyContext = companyContext;
    }

    public async Task<ImportSourceSelection?> ShowAsync(string fileFilter, string title, string? fileDialogTitle = null)
    {
        var viewModel = new ImportSourceViewModel(_fileDialogService, fileFilter, title, fileDialogTitle ?? title);

        // A UserId of zero or less skips the repository query and starts from an empty list.
        IReadOnlyList<Core.Entities.Company> companies = _currentUserService.UserId > 0
            ? await _userCompanyRepository.GetCompaniesForUserAsync(_currentUserService.UserId)
            : [];

        // Yetki tablosu boşsa (henüz bağlantı kurulmamış) aktif firmayı fallback olarak kullan.
        if (companies.Count == 0)
        {
            var active = await _companyRepository.GetByIdAsync(_companyContext.CompanyId);
            // If the active company id does not resolve, the list stays empty. The view model then
            // hides the selector, and a confirm carries company id 0.
            companies = active is null ? [] : [active];
        }

        viewModel.LoadCompanies(companies, _companyContext.CompanyId);

        var dialog = new ImportSourceDialog();
        dialog.Initialize(viewModel);
        // Centering on the owner is requested only when a loaded main window exists and is not the
        // dialog itself.
        if (!ReferenceEquals(Application.Current.MainWindow, dialog) && Application.Current.MainWindow?.IsLoaded == true)
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        dialog.ShowDialog();
        return dialog.Result;
    }
}
