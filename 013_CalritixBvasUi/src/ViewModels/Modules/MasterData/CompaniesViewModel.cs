/*
 * Manages the company list through the shared CRUD view model. Reads, adds and updates go straight
 * to the company repository, while delete only marks a company inactive and saves it. Adding a
 * company also grants it to the signed-in user and makes it the current company, using services
 * resolved through GetService at call time.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Authentication;
using Calritix.Bvas.Core.Interfaces.Companies;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Ui.Services;

namespace Calritix.Bvas.Ui.ViewModels.Modules.MasterData;

public class CompaniesViewModel : CrudViewModel<Company>
{
    private readonly ICompanyRepository _companyRepository;
    private readonly ICompanyEditDialogService _editDialogService;
    private readonly IFileDialogService _fileDialogService;
    private readonly IDialogService _dialogService;

    protected override IDialogService DialogService => _dialogService;

    protected override IFileDialogService FileDialogService => _fileDialogService;

    public CompaniesViewModel(
        ICompanyRepository companyRepository,
        ICompanyEditDialogService editDialogService,
        IFileDialogService fileDialogService,
        IDialogService dialogService)
    {
        _companyRepository = companyRepository;
        _editDialogService = editDialogService;
        _fileDialogService = fileDialogService;
        _dialogService = dialogService;
        Title = "Şirketler";
    }

    protected override async Task<IReadOnlyList<Company>> GetAllAsync()
        => await _companyRepository.GetAllAsync();

    /// <summary>
    /// The grant and the context switch run only after the repository add, and they read entity.Id
    /// afterwards. When the current user id is 0 or less, the company is stored but neither granted
    /// nor selected.
    /// </summary>
    protected override async Task AddAsync(Company entity)
    {
        await _companyRepository.AddAsync(entity);

        var currentUser = GetService<ICurrentUserService>();
        if (currentUser.UserId > 0)
        {
            var userCompanyRepository = GetService<IUserCompanyRepository>();
            await userCompanyRepository.GrantCompanyToUserAsync(currentUser.UserId, entity.Id);

            GetService<ICurrentCompanyContext>().SetCurrentCompany(entity.Id, entity.CompanyName);
        }
    }

    protected override async Task UpdateAsync(Company entity)
        => await _companyRepository.UpdateAsync(entity);

    /// <summary>
    /// Soft delete: the row is kept and saved through UpdateAsync with IsActive set to false, so no
    /// repository delete call is made.
    /// </summary>
    protected override async Task DeleteEntityAsync(Company entity)
    {
        entity.IsActive = false;
        await _companyRepository.UpdateAsync(entity);
    }

    protected override Task<Company?> ShowEditDialogAsync(Company? existing)
        => _editDialogService.ShowAsync(existing);

    protected override string GetDeleteConfirmationMessage(Company entity)
        => $"'{entity.CompanyName}' şirketi pasifleştirilsin mi?";

    protected override int GetEntityId(Company entity) => entity.Id;
}
