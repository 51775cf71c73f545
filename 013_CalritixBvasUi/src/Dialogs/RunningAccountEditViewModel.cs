/*
 * Backs an add-or-edit dialog for a running account. LoadFrom copies an entity, or a blank one,
 * into bindable fields and records which mode applies. ApplyTo later writes the trimmed form
 * values back onto an entity. Save and Cancel only raise CloseRequested with true or false and
 * persist nothing. Every field change rechecks whether Save is enabled: that needs a valid form
 * and, in edit mode, a real difference from the loaded entity.
 */
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Validation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class RunningAccountEditViewModel : ObservableObject
{
    /// <summary>null → ekleme modu; dolu → düzenleme modu.</summary>
    private RunningAccount? _original;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string accountCode = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string fullName = string.Empty;
    /// <summary>
    /// Changing TaxId also raises TaxIdError, so a bound error message refreshes as the user types.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)),
        NotifyPropertyChangedFor(nameof(TaxIdError))] private string taxId = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string bankBranchName = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)),
        NotifyPropertyChangedFor(nameof(IbanError))] private string iban = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private string taxOffice = string.Empty;
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))] private bool isActive = true;

    public string TaxIdError => IdentityFieldValidator.ValidateTcknOrVkn(TaxId);
    public string IbanError => IdentityFieldValidator.ValidateIban(Iban);

    public string Title => _original is null ? "Yeni Cari Hesap" : $"{AccountCode} — Cari Hesap Düzenle";
    public bool IsEditMode => _original is not null;

    /// <summary>null → ekleme modu; dolu → düzenleme modu.</summary>
    public void LoadFrom(RunningAccount? runningAccount)
    {
        _original = runningAccount;
        var r = runningAccount ?? new RunningAccount();

        AccountCode = r.AccountCode;
        FullName = r.FullName;
        TaxId = r.TaxId;
        BankBranchName = r.BankBranchName;
        Iban = r.Iban;
        TaxOffice = r.TaxOffice;
        // A new account always starts active; only an existing one keeps its stored flag.
        IsActive = runningAccount is null || r.IsActive;

        // Title and IsEditMode are computed rather than generated properties, so their change
        // notifications are raised here by hand.
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(IsEditMode));
        // Setting _original raises no notification, yet HasChanges depends on it, so Save is
        // re-evaluated explicitly.
        SaveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Form değerlerini entity'ye uygular — DB'ye dokunmaz.</summary>
    public void ApplyTo(RunningAccount runningAccount)
    {
        runningAccount.AccountCode = AccountCode.Trim();
        runningAccount.FullName = FullName.Trim();
        runningAccount.TaxId = TaxId.Trim();
        runningAccount.BankBranchName = BankBranchName.Trim();
        // The IBAN is normalized instead of trimmed; HasChanges uses the same normalization, so a
        // reformatted but equal IBAN does not count as an edit.
        runningAccount.Iban = IdentityFieldValidator.NormalizeIban(Iban);
        runningAccount.TaxOffice = TaxOffice.Trim();
        runningAccount.IsActive = IsActive;
    }

    public event Action<bool>? CloseRequested;

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke(false);
    }

    private bool CanSave()
    {
        // Değiştirilmediyse Kaydet kapalı.
        return IsFormValid() && HasChanges();
    }

    private bool IsFormValid()
    {
        // A null error string means the field passed validation.
        return !string.IsNullOrWhiteSpace(AccountCode)
               && !string.IsNullOrWhiteSpace(FullName)
               && TaxIdError is null
               && IbanError is null;
    }

    private bool HasChanges()
    {
        if (_original is null)
        {
            // In add mode, any valid form can be saved.
            return true;
        }

        // Values are trimmed before comparing, so with a stored "ABC" a typed "ABC " is not a
        // change and Save stays disabled.
        return AccountCode.Trim() != _original.AccountCode
               || FullName.Trim() != _original.FullName
               || TaxId.Trim() != _original.TaxId
               || BankBranchName.Trim() != _original.BankBranchName
               || IdentityFieldValidator.NormalizeIban(Iban) != IdentityFieldValidator.NormalizeIban(_original.Iban)
               || TaxOffice.Trim() != _original.TaxOffice
               || IsActive != _original.IsActive;
    }
}
