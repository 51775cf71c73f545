/*
 * View model for a dialog that adds or edits a bank account. LoadFrom either copies an existing
 * account, keeping it as the baseline for change detection, or resets the fields to defaults for a
 * new one. Fiscal years are picked from AvailableFiscalYears into FiscalYears. Save is enabled
 * only when the form is valid and differs from the baseline. Save and Cancel raise CloseRequested
 * with true or false, and the caller then uses ApplyTo to write normalized values into an entity.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Validation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

public partial class BankAccountEditViewModel : ObservableObject
{
    /// <summary>
    /// Account passed to LoadFrom. Null means a new account is being created, and HasChanges
    /// compares the fields against it.
    /// </summary>
    private BankAccount? _original;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string bankName = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string branchName = string.Empty;

    /// <summary>
    /// IbanError is raised again with Iban so that a bound error message follows each edit.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand)), NotifyPropertyChangedFor(nameof(IbanError))]
    private string iban = string.Empty;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private bool isActive = true;

    [ObservableProperty] private int? selectedFiscalYear;

    public string? IbanError => IdentityFieldValidator.ValidateIban(Iban);
    public ObservableCollection<int> AvailableFiscalYears { get; } = new();
    public ObservableCollection<int> FiscalYears { get; } = new();
    /// <summary>
    /// Snapshot of the years taken at load time, which HasChanges uses as the baseline.
    /// </summary>
    private List<int> _originalFiscalYears = new();

    public void SetAvailableFiscalYears(IEnumerable<int> years)
    {
        AvailableFiscalYears.Clear();
        // Duplicates are dropped and the years sorted ascending, so {2024, 2023, 2024} becomes
        // 2023, 2024.
        foreach (var y in years.Distinct().OrderBy(y => y)) AvailableFiscalYears.Add(y);
    }

    [RelayCommand]
    private void AddFiscalYear()
    {
        // Does nothing when no year is selected or the year is already listed. After an add, the
        // selection is cleared.
        if (SelectedFiscalYear is not { } y) return;
        if (FiscalYears.Contains(y)) return;
        FiscalYears.Add(y);
        SelectedFiscalYear = null;
        // Collection changes do not trigger the property attributes, so Save is re-evaluated by
        // hand.
        SaveCommand.NotifyCanExecuteChanged();
    }

    [RelayCommand]
    private void RemoveFiscalYear(int year)
    {
        FiscalYears.Remove(year);
        SaveCommand.NotifyCanExecuteChanged();
    }

    public bool IsEditMode => _original is not null;
    public bool Result { get; private set; }
    public event Action<bool>? CloseRequested;

    public void LoadFrom(BankAccount? account)
    {
        _original = account;
        if (account is null)
        {
            BankName = string.Empty;
            BranchName = string.Empty;
            Iban = string.Empty;
            IsActive = true;
            FiscalYears.Clear();
            // A new account defaults to the current calendar year only if that year is available,
            // so SetAvailableFiscalYears must run before LoadFrom.
            if (AvailableFiscalYears.Contains(DateTime.Now.Year))
                FiscalYears.Add(DateTime.Now.Year);
            _originalFiscalYears = new List<int>();
            SaveCommand.NotifyCanExecuteChanged();
            return;
        }

        BankName = account.BankName;
        BranchName = account.BranchName;
        Iban = account.Iban;
        IsActive = account.IsActive;

        FiscalYears.Clear();
        // A null year list on the account is treated as empty.
        foreach (var fy in (account.FiscalYears ?? new List<int>()).OrderBy(y => y))
            FiscalYears.Add(fy);

        _originalFiscalYears = FiscalYears.ToList();
        SaveCommand.NotifyCanExecuteChanged();
    }

    public void ApplyTo(BankAccount account)
    {
        account.BankName = BankName.Trim();
        account.BranchName = BranchName.Trim();
        // Trims the IBAN, removes spaces and upper-cases it, so " ab12 cd " becomes "AB12CD".
        account.Iban = Iban.Trim().Replace(" ", "").ToUpperInvariant();
        account.IsActive = IsActive;
        account.FiscalYears = FiscalYears.ToList();
    }

    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save() => CloseRequested?.Invoke(true);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);

    private bool CanSave() => IsFormValid() && HasChanges();

    private bool IsFormValid()
    {
        if (string.IsNullOrWhiteSpace(BankName)) return false;
        if (string.IsNullOrWhiteSpace(Iban)) return false;
        return IbanError is null;
    }

    private bool HasChanges()
    {
        // For a new account only validity gates Save.
        if (_original is null) return true;
        if (BankName.Trim() != _original.BankName) return true;
        if (BranchName.Trim() != _original.BranchName) return true;
        // Uses the same normalization as ApplyTo, so a difference only in case or spacing does not
        // count as a change.
        if (Iban.Trim().Replace(" ", "").ToUpperInvariant() != _original.Iban) return true;
        if (IsActive != _original.IsActive) return true;
        // Compares the years regardless of order.
        if (!FiscalYears.OrderBy(y => y).SequenceEqual(_originalFiscalYears.OrderBy(y => y))) return true;
        return false;
    }

    partial void OnIbanChanged(string value) => SaveCommand.NotifyCanExecuteChanged();
}
