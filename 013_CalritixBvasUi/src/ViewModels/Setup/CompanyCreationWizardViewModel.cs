/*
 * Backs a setup dialog that creates the first company and links users to it. Edits to the name and
 * to the four validated fields re-run the save command's CanExecute check, and edits to a
 * validated field also refresh its error text. Saving trims every field, adds the company as
 * active, links unassigned users to the new company's Id, and then raises CloseRequested with
 * true. Cancelling raises CloseRequested with false. Status and StatusSeverity always change
 * together through SetStatus.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Validation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.ViewModels.Setup;

public partial class CompanyCreationWizardViewModel : ObservableObject
{
    private readonly ICompanyRepository _companyRepository;
    private readonly IUserCompanyRepository _userCompanyRepository;

    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private CompanyCreationStatusSeverity statusSeverity;
    [ObservableProperty] private bool isCreated;
    /// <summary>
    /// The argument is true only after a successful save and false from Cancel, so a listener can
    /// tell creation from dismissal.
    /// </summary>
    public event Action<bool>? CloseRequested;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string companyName = string.Empty;
    [ObservableProperty] private string institutionCode = string.Empty;
    [ObservableProperty] private string accountingUnitName = string.Empty;
    [ObservableProperty] private string accountingUnitCode = string.Empty;
    [ObservableProperty] private string officerFullName = string.Empty;
    [ObservableProperty] private string officerTitle = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(OfficerEmailError))]
    private string officerEmail = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(TaxIdError))]
    private string taxId = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(DetsisNoError))]
    private string detsisNo = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(KepAddressError))]
    private string kepAddress = string.Empty;

    [ObservableProperty]
    private string status = string.Empty;

    public CompanyCreationWizardViewModel(ICompanyRepository companyRepository, IUserCompanyRepository userCompanyRepository)
    {
        _companyRepository = companyRepository;
        _userCompanyRepository = userCompanyRepository;
        // The constructor starts the dialog with a neutral prompt saying that only the company
        // name is required.
        SetStatus("Devam edebilmek için en az bir şirket tanımlanmalıdır. Şirket adı zorunludur, diğer alanlar sonradan Ana Tanımlar > Şirketler'den tamamlanabilir.", CompanyCreationStatusSeverity.Neutral);
    }

    /// <summary>
    /// Each error property is recomputed on every read, so a null result means the current text
    /// passes its validator.
    /// </summary>
    public string? OfficerEmailError => CompanyFieldValidator.ValidateEmail(OfficerEmail);
    public string? TaxIdError => CompanyFieldValidator.ValidateTaxId(TaxId);
    public string? DetsisNoError => CompanyFieldValidator.ValidateDetsisNo(DetsisNo);
    public string? KepAddressError => CompanyFieldValidator.ValidateKepAddress(KepAddress);

    private void SetStatus(string message, CompanyCreationStatusSeverity severity)
    {
        Status = message;
        StatusSeverity = severity;
    }

    /// <summary>
    /// Saving needs a non-blank name and no validator error. Blank optional fields are allowed only
    /// when their validators accept empty text.
    /// </summary>
    private bool CanSave() =>
        !string.IsNullOrWhiteSpace(CompanyName) &&
        OfficerEmailError == null && TaxIdError == null && DetsisNoError == null && KepAddressError == null;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private async Task SaveAsync()
    {
        // The command can also be run directly, so the check is repeated here. A blank name gets
        // its own message, and it takes priority over any field errors.
        if (!CanSave())
        {
            SetStatus(string.IsNullOrWhiteSpace(CompanyName)
                    ? "Şirket adı girilmelidir."
                    : "Lütfen geçersiz işaretli alanları düzeltin.",
                CompanyCreationStatusSeverity.Error);
            return;
        }

        IsBusy = true;
        SetStatus("Şirket oluşturuluyor...", CompanyCreationStatusSeverity.Neutral);

        try
        {
            // The validators see the untrimmed text, but only trimmed text is stored. For example,
            // an entered name of "  Acme " is saved as "Acme".
            var company = new Company
            {
                CompanyName = CompanyName.Trim(),
                InstitutionCode = InstitutionCode.Trim(),
                AccountingUnitName = AccountingUnitName.Trim(),
                AccountingUnitCode = AccountingUnitCode.Trim(),
                OfficerFullName = OfficerFullName.Trim(),
                OfficerTitle = OfficerTitle.Trim(),
                OfficerEmail = OfficerEmail.Trim(),
                TaxId = TaxId.Trim(),
                DetsisNo = DetsisNo.Trim(),
                KepAddress = KepAddress.Trim(),
                IsActive = true
            };

            await _companyRepository.AddAsync(company, default(CancellationToken));

            // This runs after AddAsync returns, so the link uses whatever Id the add left on the
            // company object.
            await _userCompanyRepository.LinkUnassignedUsersAsync(company.Id, default(CancellationToken));

            IsCreated = true;
            SetStatus($"'{company.CompanyName}' şirketi oluşturuldu.", CompanyCreationStatusSeverity.Success);
            // Closing happens only on success, so on failure the dialog stays open with its input
            // intact.
            CloseRequested?.Invoke(true);
        }
        catch (Exception ex)
        {
            // A failure in either repository call lands here, leaves IsCreated false and shows the
            // exception message.
            SetStatus($"Şirket oluşturulamadı: {ex.Message}", CompanyCreationStatusSeverity.Error);
        }
        finally
        {
            // IsBusy is cleared on both success and failure, so a failed save doesn't leave the
            // view stuck busy.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);
}
