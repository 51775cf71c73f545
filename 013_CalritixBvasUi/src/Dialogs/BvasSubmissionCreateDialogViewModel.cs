/*
 * Backs the dialog that sets up a new submission: LoadFrom fills in the year, a dated label and
 * one checked entry per table exporter, and the view then edits those values and toggles entries.
 * Every input change re-evaluates CreateCommand. A change to any entry also refreshes the
 * select-all and deselect-all commands and the two selector visibility flags. Create and Cancel
 * only raise CloseRequested with true or false. The caller then reads FiscalYear, PeriodLabel,
 * SelectedDonem, SelectedAy and SelectedExporters.
 */
using System.Collections.ObjectModel;
using Calritix.Bvas.Core.Bvas;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.Dialogs;

/// <summary>
/// Yeni BVAŞ gönderimi yaratan dialog için. Onaylandığında CloseRequested(true),
/// iptal edildiğinde CloseRequested(false) tetiklenir; seçilen yıl, isim,
/// dönem/ay ve tablolar bu view model üzerinden okunur.
/// </summary>
public partial class BvasSubmissionCreateDialogViewModel : ObservableObject
{
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private int fiscalYear;

    /// <summary>Dönem listesi — Core'daki tek kaynak (DonemOption).</summary>
    public IReadOnlyList<DonemOption> DonemOptions => DonemOption.All;

    /// <summary>Ay listesi — Core'daki tek kaynak (AyOption).</summary>
    public IReadOnlyList<AyOption> AyOptions => AyOption.All;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private string periodLabel = string.Empty;

    /// <summary>Dönem numarası (1/2/3/4). 4.8 gönderim kartı için.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private int selectedDonem = DonemOption.GetDefault();

    /// <summary>Ay numarası (1..12). 4.6 gönderim kartı için.</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateCommand))]
    private int selectedAy = AyOption.GetDefault();

    public ObservableCollection<BvasExporterSelection> AvailableExporters { get; } = new();

    /// <summary>4.8 tablosu seçiliyse dönem seçicisi gösterilir.</summary>
    public bool IsDonemSelectorVisible =>
        AvailableExporters.Any(x => x.TableCode == "4.8" && x.IsSelected);

    /// <summary>4.6 tablosu seçiliyse ay seçicisi gösterilir.</summary>
    public bool IsAySelectorVisible =>
        AvailableExporters.Any(x => x.TableCode == "4.6" && x.IsSelected);

    /// <summary>
    /// IsSelected değişince hangi tabloların gönderimde kullanılacağı ekranda
    /// anlık belli olsun diye Gönder / hepsini seç / hiç seçme butonlarının
    /// CanExecute durumları ve IsDonemSelectorVisible / IsAySelectorVisible
    /// yeniden değerlendirilir.
    /// </summary>
    private void OnExporterSelectionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Runs for any property change an entry reports, not only IsSelected.
        CreateCommand.NotifyCanExecuteChanged();
        SelectAllCommand.NotifyCanExecuteChanged();
        DeselectAllCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsDonemSelectorVisible));
        OnPropertyChanged(nameof(IsAySelectorVisible));
    }

    public event Action<bool>? CloseRequested;

    public void LoadFrom(int defaultFiscalYear, IEnumerable<IBvasTableExporter> exporters)
    {
        FiscalYear = defaultFiscalYear;
        // Gives a non-blank default label built from the current date, so the label check in
        // CanCreate passes until the user clears it.
        PeriodLabel = $"{DateTime.Now:dd.MM.yyyy} Gönderimi";
        AvailableExporters.Clear();
        // Entries are sorted by TableCode as strings, and SelectedExporters keeps that order.
        foreach (IBvasTableExporter exporter in exporters.OrderBy(e => e.TableCode))
        {
            // IsSelected is set in the initializer before the handler is attached, so no entry
            // notifies here; the block after the loop raises the same notifications once instead.
            BvasExporterSelection selection = new(exporter) { IsSelected = true };
            selection.PropertyChanged += OnExporterSelectionChanged;
            AvailableExporters.Add(selection);
        }

        CreateCommand.NotifyCanExecuteChanged();
        SelectAllCommand.NotifyCanExecuteChanged();
        DeselectAllCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(IsDonemSelectorVisible));
        OnPropertyChanged(nameof(IsAySelectorVisible));
    }

    /// <summary>
    /// Builds a new list on each read, holding only the checked entries in their sorted order.
    /// </summary>
    public List<IBvasTableExporter> SelectedExporters =>
        AvailableExporters.Where(x => x.IsSelected).Select(x => x.Exporter).ToList();

    [RelayCommand(CanExecute = nameof(CanCreate))]
    private void Create() => CloseRequested?.Invoke(true);

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(false);

    [RelayCommand(CanExecute = nameof(CanSelectAll))]
    private void SelectAll()
    {
        foreach (BvasExporterSelection item in AvailableExporters)
        {
            item.IsSelected = true;
        }
    }

    /// <summary>
    /// With an empty list this and CanDeselectAll are both false, so both buttons are disabled.
    /// </summary>
    private bool CanSelectAll() => AvailableExporters.Any(x => !x.IsSelected);

    [RelayCommand(CanExecute = nameof(CanDeselectAll))]
    private void DeselectAll()
    {
        foreach (BvasExporterSelection item in AvailableExporters)
        {
            item.IsSelected = false;
        }
    }

    private bool CanDeselectAll() => AvailableExporters.Any(x => x.IsSelected);

    /// <summary>
    /// Donem and Ay are range-checked only when their table is checked. Example: with a positive
    /// FiscalYear, a non-blank label and only 4.6 checked, SelectedDonem is ignored while
    /// SelectedAy must lie in 1..12, so an Ay of 0 disables Create.
    /// </summary>
    private bool CanCreate() =>
        FiscalYear > 0
        && !string.IsNullOrWhiteSpace(PeriodLabel)
        && AvailableExporters.Any(x => x.IsSelected)
        && (!IsDonemSelectorVisible || (SelectedDonem >= 1 && SelectedDonem <= 4))
        && (!IsAySelectorVisible || (SelectedAy >= 1 && SelectedAy <= 12));
}
