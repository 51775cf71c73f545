/*
 * Backs a modal dialog that adds or edits an inventory book entry. LoadFrom fills the bound
 * properties either with defaults (the active fiscal year from the settings store, the current
 * time, zeros and empty strings) or from an existing entity, then snapshots them as originals.
 * Each editable property change re-queries SaveCommand, which is enabled only when the required
 * fields are filled and, in edit mode, something differs from the snapshot. Save and Cancel only
 * raise CloseRequested, and ApplyTo copies the values into an entity, turning doubles into
 * decimals and blank optional text into null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Settings;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Envanter defteri kaydı düzenleme/ekleme modal ViewModel'i.
/// </summary>
public partial class InventoryBookEntryEditViewModel : ObservableObject
{
    /// <summary>
    /// Read only when LoadFrom prepares a new entry, to take its default fiscal year.
    /// </summary>
    private readonly IApplicationSettingsStore _settingsStore;
    /// <summary>
    /// Set by LoadFrom; while false, HasChanges returns true, so a new entry can be saved as soon
    /// as it is valid.
    /// </summary>
    private bool _isEditMode;

    // Original values for change detection (edit mode only)
    private int _originalFiscalYear;
    private System.DateTime? _originalRecordDate;
    private string _originalAccountName = string.Empty;
    private string _originalAccountCode = string.Empty;
    private string _originalDetail1 = string.Empty;
    private string _originalDetail2 = string.Empty;
    private string _originalDetail3 = string.Empty;
    private string _originalDetail4 = string.Empty;
    private string _originalItemType = string.Empty;
    private double _originalQuantity;
    private double _originalUnitPrice;
    private double _originalAmount;
    private string _originalNotes = string.Empty;

    [ObservableProperty]
    private string title = "Yeni Envanter Kaydı";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private int fiscalYear;

    /// <summary>
    /// Nullable so the date can be cleared in the form; a null date keeps Save disabled through
    /// IsFormValid.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private System.DateTime? recordDate = System.DateTime.Now;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string accountName = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string accountCode = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string accountDetailCode1 = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string accountDetailCode2 = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string accountDetailCode3 = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string accountDetailCode4 = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string itemType = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private double quantity;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private double unitPrice;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private double amount;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveCommand))]
    private string notes = string.Empty;

    /// <summary>
    /// HasError is recomputed whenever this changes; LoadFrom and Save both reset it to empty.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasError))]
    private string errorMessage = string.Empty;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    public InventoryBookEntryEditViewModel(IApplicationSettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public void LoadFrom(InventoryBookEntry? entity)
    {
        if (entity is null)
        {
            _isEditMode = false;
            Title = "Yeni Envanter Kaydı";
            // The settings store is read again on each new-entry load, so the default follows the
            // currently active fiscal year.
            FiscalYear = _settingsStore.Read().ActiveFiscalYear;
            RecordDate = System.DateTime.Now;
            AccountName = string.Empty;
            AccountCode = string.Empty;
            AccountDetailCode1 = string.Empty;
            AccountDetailCode2 = string.Empty;
            AccountDetailCode3 = string.Empty;
            AccountDetailCode4 = string.Empty;
            ItemType = string.Empty;
            Quantity = 0;
            UnitPrice = 0;
            Amount = 0;
            Notes = string.Empty;
        }
        else
        {
            _isEditMode = true;
            Title = "Envanter Kaydını Düzenle";
            FiscalYear = entity.FiscalYear;
            RecordDate = entity.RecordDate;
            AccountName = entity.AccountName;
            AccountCode = entity.AccountCode;
            // Null optional codes become empty strings so the bound fields and the change
            // comparison never see null; ApplyTo turns blanks back into null.
            AccountDetailCode1 = entity.AccountDetailCode1 ?? string.Empty;
            AccountDetailCode2 = entity.AccountDetailCode2 ?? string.Empty;
            AccountDetailCode3 = entity.AccountDetailCode3 ?? string.Empty;
            AccountDetailCode4 = entity.AccountDetailCode4 ?? string.Empty;
            ItemType = entity.ItemType;
            // The stored decimals are held as doubles for binding, and ApplyTo casts them back to
            // decimal.
            Quantity = (double)entity.Quantity;
            UnitPrice = (double)entity.UnitPrice;
            Amount = (double)entity.Amount;
            Notes = entity.Notes ?? string.Empty;
        }

        // Store originals for change detection
        _originalFiscalYear = FiscalYear;
        _originalRecordDate = RecordDate;
        _originalAccountName = AccountName;
        _originalAccountCode = AccountCode;
        _originalDetail1 = AccountDetailCode1;
        _originalDetail2 = AccountDetailCode2;
        _originalDetail3 = AccountDetailCode3;
        _originalDetail4 = AccountDetailCode4;
        _originalItemType = ItemType;
        _originalQuantity = Quantity;
        _originalUnitPrice = UnitPrice;
        _originalAmount = Amount;
        _originalNotes = Notes;

        // The originals are taken from the properties after they are assigned, so they hold the
        // normalized values, such as empty strings in place of null.
        ErrorMessage = string.Empty;
        // Changing _isEditMode and the originals raises no notification, so the command is
        // re-queried here; in edit mode this disables Save until a field differs from its
        // snapshot.
        SaveCommand.NotifyCanExecuteChanged();
    }

    // Called on save - updates entity from UI state
    public void ApplyTo(InventoryBookEntry entity)
    {
        entity.FiscalYear = FiscalYear;
        // CanSave already blocks a null date, so this fallback to the current time applies only
        // when ApplyTo is called without that check.
        entity.RecordDate = RecordDate ?? System.DateTime.Now;
        entity.AccountName = AccountName;
        entity.AccountCode = AccountCode;
        // Blank or whitespace-only codes are stored as null; any other text is stored untrimmed.
        entity.AccountDetailCode1 = string.IsNullOrWhiteSpace(AccountDetailCode1) ? null : AccountDetailCode1;
        entity.AccountDetailCode2 = string.IsNullOrWhiteSpace(AccountDetailCode2) ? null : AccountDetailCode2;
        entity.AccountDetailCode3 = string.IsNullOrWhiteSpace(AccountDetailCode3) ? null : AccountDetailCode3;
        entity.AccountDetailCode4 = string.IsNullOrWhiteSpace(AccountDetailCode4) ? null : AccountDetailCode4;
        entity.ItemType = ItemType;
        // For example, a Quantity of 2.5 is stored as 2.5m.
        entity.Quantity = (decimal)Quantity;
        entity.UnitPrice = (decimal)UnitPrice;
        entity.Amount = (decimal)Amount;
        entity.Notes = string.IsNullOrWhiteSpace(Notes) ? null : Notes;
    }

    private bool IsFormValid()
    {
        // Only the fiscal year, date, account name and account code are required; item type and
        // zero or negative amounts pass.
        return FiscalYear > 0
            && RecordDate.HasValue
            && !string.IsNullOrWhiteSpace(AccountName)
            && !string.IsNullOrWhiteSpace(AccountCode);
    }

    private bool HasChanges()
    {
        // New entries always count as changed.
        if (!_isEditMode) return true;

        // Comparison is exact and case-sensitive. Example: an entity with null Notes loads as "",
        // so typing text and then deleting it leaves "" equal to the original, and Save stays
        // disabled.
        return FiscalYear != _originalFiscalYear
            || RecordDate != _originalRecordDate
            || AccountName != _originalAccountName
            || AccountCode != _originalAccountCode
            || AccountDetailCode1 != _originalDetail1
            || AccountDetailCode2 != _originalDetail2
            || AccountDetailCode3 != _originalDetail3
            || AccountDetailCode4 != _originalDetail4
            || ItemType != _originalItemType
            || Quantity != _originalQuantity
            || UnitPrice != _originalUnitPrice
            || Amount != _originalAmount
            || Notes != _originalNotes;
    }

    private bool CanSave() => IsFormValid() && HasChanges();

    /// <summary>
    /// The generated SaveCommand calls CanSave to decide whether it is enabled.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private void Save()
    {
        ErrorMessage = string.Empty;
        // No entity is modified here; the subscriber receives true and is expected to call
        // ApplyTo.
        CloseRequested?.Invoke(true);
    }

    [RelayCommand]
    private void Cancel()
    {
        // Closes with false, and nothing is written to any entity.
        CloseRequested?.Invoke(false);
    }

    // Dialog-close event: true = save pressed, false = cancelled
    public event System.Action<bool>? CloseRequested;
}
