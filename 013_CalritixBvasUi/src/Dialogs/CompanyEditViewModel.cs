/*
 * Holds the company form state and decides when it may be saved. LoadFrom copies an entity into
 * the observable fields and records it as the baseline. Each field change re-evaluates
 * SaveCommand, which requires a non-blank name, no validation errors and, in edit mode, a
 * difference from the baseline. Save or Cancel raises CloseRequested, and ApplyTo later writes the
 * trimmed values into an entity the caller provides.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Validation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Şirket ekleme/düzenleme formunun ViewModel'i. Doğrulanan alanlardan biri değişince
/// ilgili *Error özellikleri bildirilir, böylece o alana özel hata yazısı anında
/// görünür/kaybolur. Kaydet butonunun aktifliği hem geçerliliğe hem değişiklik olup
/// olmadığına bakar.
/// </summary>
public partial class CompanyEditViewModel : ObservableObject
{
    /// <summary>
    /// Null means add mode. Otherwise it is the baseline that HasChanges compares against, and it
    /// also drives Title and IsEditMode.
    /// </summary>
    private Company? _original;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]   private string _companyName = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]  private string _institutionCode = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]  private string _accountingUnitName = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]  private string _accountingUnitCode = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]     private string _officerFullName = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]        private string _officerTitle = string.Empty;
    /// <summary>
    /// Only these four fields have validated error properties, so only they raise a change
    /// notification for their *Error counterpart.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(OfficerEmailError))] private string _officerEmail = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(TaxIdError))]            private string _taxId = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(DetsisNoError))]        private string _detsisNo = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(KepAddressError))]    private string _kepAddress = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool _isActive = true;

    /// <summary>
    /// Recomputed on every read; null means the value passed validation, and IsFormValid relies on
    /// that.
    /// </summary>
    public string? OfficerEmailError => CompanyFieldValidator.ValidateEmail(OfficerEmail);
    public string? TaxIdError => CompanyFieldValidator.ValidateTaxId(TaxId);
    public string? DetsisNoError => CompanyFieldValidator.ValidateDetsisNo(DetsisNo);
    public string? KepAddressError => CompanyFieldValidator.ValidateKepAddress(KepAddress);

    public string Title => _original is null ? "Yeni Şirket" : $"{CompanyName} — Şirket Düzenle";
    public bool IsEditMode => _original is not null;

    /// <summary>true => kaydet/onayla, false => iptal/kapat.</summary>
    public event Action<bool>? CloseRequested;

    /// <summary>Dialog açılırken çağrılır; düzenleme için mevcut değerleri, ekleme için boş alanları yükler.</summary>
    public void LoadFrom(Company? company)
    {
        _original = company;
        // A blank Company supplies the starting field values in add mode.
        var src = company ?? new Company();
        CompanyName = src.CompanyName;
        InstitutionCode = src.InstitutionCode;
        AccountingUnitName = src.AccountingUnitName;
        AccountingUnitCode = src.AccountingUnitCode;
        OfficerFullName = src.OfficerFullName;
        OfficerTitle = src.OfficerTitle;
        OfficerEmail = src.OfficerEmail;
        TaxId = src.TaxId;
        DetsisNo = src.DetsisNo;
        KepAddress = src.KepAddress;
        // A new company starts active whatever Company's own default is; in edit mode the stored
        // flag is used.
        IsActive = company is null || src.IsActive;
        // Title and IsEditMode are computed properties, so they must be announced by hand. The
        // command is refreshed too, because assigning unchanged field values raises no
        // notifications even though _original has changed.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsEditMode));
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Yeni entity OLUŞTURMAZ; form değerlerini kırpılmış olarak verilen entity'ye yazar.</summary>
    public void ApplyTo(Company company)
    {
        // Every string is trimmed, which matches the trimmed comparison in HasChanges.
        company.CompanyName = CompanyName.Trim();
        company.InstitutionCode = InstitutionCode.Trim();
        company.AccountingUnitName = AccountingUnitName.Trim();
        company.AccountingUnitCode = AccountingUnitCode.Trim();
        company.OfficerFullName = OfficerFullName.Trim();
        company.OfficerTitle = OfficerTitle.Trim();
        company.OfficerEmail = OfficerEmail.Trim();
        company.TaxId = TaxId.Trim();
        company.DetsisNo = DetsisNo.Trim();
        company.KepAddress = KepAddress.Trim();
        company.IsActive = IsActive;
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save() => CloseRequested?.Invoke(true);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);

    /// <summary>
    /// Both checks run whenever any field notifies SaveCommand, which enables or disables the Save
    /// button.
    /// </summary>
    private bool CanSave() => IsFormValid() && HasChanges();

    /// <summary>
    /// The company name is the only required field; the other plain text fields may be empty.
    /// </summary>
    private bool IsFormValid() =>
        !string.IsNullOrWhiteSpace(CompanyName)
        && OfficerEmailError is null
        && TaxIdError is null
        && DetsisNoError is null
        && KepAddressError is null;

    private bool HasChanges()
    {
        // In add mode any valid form counts as changed, so only IsFormValid gates saving.
        if (_original is null) return true;
        // Trimmed form values are compared with the stored ones. Typing "Acme " over a stored
        // "Acme" is not a change and Save stays disabled.
        return CompanyName.Trim() != _original.CompanyName
            || InstitutionCode.Trim() != _original.InstitutionCode
            || AccountingUnitName.Trim() != _original.AccountingUnitName
            || AccountingUnitCode.Trim() != _original.AccountingUnitCode
            || OfficerFullName.Trim() != _original.OfficerFullName
            || OfficerTitle.Trim() != _original.OfficerTitle
            || OfficerEmail.Trim() != _original.OfficerEmail
            || TaxId.Trim() != _original.TaxId
            || DetsisNo.Trim() != _original.DetsisNo
            || KepAddress.Trim() != _original.KepAddress
            || IsActive != _original.IsActive;
    }
}
