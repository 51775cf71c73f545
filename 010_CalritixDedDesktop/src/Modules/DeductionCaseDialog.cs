/*
 * Edits one deduction case in a three-page wizard dialog. On load it fills the lookup lists and,
 * when an id was given, the case fields and attached documents. General info is saved when leaving
 * the first page and again on finish, where the documents and the rules tab are then saved against
 * the resulting case id. Documents stay in an in-memory DataTable until finish; deleting a stored
 * document calls the data service at once. Picking an employee refreshes the priority suggestions.
 * The selected document is written to a temp file that both the preview and the external open use.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Calritix.Ded.Desktop.Data;
using Syncfusion.Windows.Controls.Input;
using Syncfusion.Windows.Shared;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.UI.Xaml.Grid;



namespace Calritix.Ded.Desktop.Modules;

public partial class DeductionCaseDialog : ChromelessWindow
{
    private readonly KestakipDataService _dataService;
    /// <summary>
    /// Id passed by the caller and never changed; null means a new case. It only decides whether
    /// LoadAsync and LoadDocumentsAsync read stored data.
    /// </summary>
    private readonly int? _id;
    private readonly bool _isNewRecord;
    /// <summary>
    /// Set by every successful SaveGeneralInfoAsync. FinishAsync prefers it over _icraDosyaId when
    /// it is positive.
    /// </summary>
    private int _savedCaseId;
    private KykRulesTab _kykRulesTab;
    /// <summary>
    /// Makes sure the automatic rule creation in SaveGeneralInfoAsync runs at most once per dialog,
    /// even when the first page is saved several times.
    /// </summary>
    private bool _defaultKykRulesCreated;
    /// <summary>
    /// TC and file number from the latest save attempt, handed to the rules tab in FinishAsync.
    /// </summary>
    private string _lastSavedTc = string.Empty;
    private string _lastSavedFileNo = string.Empty;
    /// <summary>
    /// A TC/priority pair whose conflict the user has already accepted. When Next and then Finish
    /// save the same pair, the question is asked only once. Changing either value asks again.
    /// </summary>
    private (string Tc, int Priority)? _confirmedPriorityConflict;
    /// <summary>
    /// Holds the documents shown in the grid. Rows with a DBNull ID exist only locally and are
    /// inserted on finish; the others are updated.
    /// </summary>
    private readonly DataTable _docTable = CreateDocTable();
    /// <summary>
    /// Temp file of the previewed document; empty when nothing is previewed. It gates the open-PDF
    /// button and OpenCurrentPdf.
    /// </summary>
    private string _selectedDocPath = string.Empty;
    /// <summary>
    /// Case id that document rows are stamped with. Set from _id on load and from every save.
    /// </summary>
    private int _icraDosyaId;
    private int? _persistedId;
    /// <summary>
    /// Document type used by the grid filter; null shows all types.
    /// </summary>
    private int? _currentFilterDocType;
    /// <summary>
    /// Set while Employee_SelectedItemChanged writes into the employee boxes, so the handlers those
    /// writes trigger return at once.
    /// </summary>
    private bool _isUpdatingEmployee;
    private readonly Calritix.Ded.Desktop.Security.ApplicationSettingsStore _settingsStore
        = new Calritix.Ded.Desktop.Security.ApplicationSettingsStore();

    public DeductionCaseDialog(KestakipDataService dataService, int? id)
    {
        _dataService = dataService;
        _id = id;
        _isNewRecord = id == null;
        _persistedId = id;
        InitializeComponent();

        // Both employee boxes share one filter over the same option list, so typing a name or a TC
        // suggests the same employees.
        EmployeeTcBox.Filter = EmployeeSuggestionFilter;
        EmployeeNameBox.Filter = EmployeeSuggestionFilter;

        // These become available only after the wizard's template has been applied;
        // refresh the nav buttons once it is.
        CaseWizard.Loaded += (_, _) => UpdateWizardNavButtonStates();

        UpdateWindowTitle();
        EmployeeTcBox.TextChanged += (_, _) => UpdateWindowTitle();
        EmployeeNameBox.TextChanged += (_, _) => UpdateWindowTitle();
        FileNoTextBox.TextChanged += (_, _) => UpdateWindowTitle();
        PriorityComboBox.SelectionChanged += (_, _) => UpdateWindowTitle();
        EmployeeTcBox.LostFocus += (_, _) => EnsureEmployeeFromEditBox();
        EmployeeNameBox.LostFocus += (_, _) => EnsureEmployeeFromEditBox();
        // If the window is closed without a result, DialogResult is set to false, so the caller
        // sees false rather than null.
        Closing += (_, _) => { if (DialogResult == null) DialogResult = false; };

        // The rules tab gets the same id as this dialog. Its load errors are marshalled to the UI
        // thread before the status banner is shown.
        _kykRulesTab = new KykRulesTab(_dataService, id);
        _kykRulesTab.LoadError += (string msg) => Dispatcher.Invoke(() => ShowStatus(msg, false));
        KykContentPresenter.Content = _kykRulesTab;

        // Binding to DefaultView lets RefreshDocFilter's RowFilter hide rows without removing them
        // from the table.
        DocGrid.ItemsSource = _docTable.DefaultView;
        FilterTypeComboBox.SelectionChanged += FilterType_SelectionChanged;
        UpdateStepIndicators(Page1);
        RefreshDocFilter();
        UpdateDocButtons();

        Loaded += async (_, _) =>
        {
            // After the wizard's own Loaded has run, refresh the nav buttons (their
            // content only exists once the wizard's control template is applied).
            UpdateWizardNavButtonStates();
            DumpWizardVisualTree();
            // Lookup and case data are loaded only after the window is shown, so the awaited calls
            // do not block construction.
            await LoadAsync();
        };
    }

    // Diagnostic: walks the wizard's visual tree depth-first.
    private void DumpWizardVisualTree()
    {
        // Forces the template and layout so the visual tree exists before it is walked.
        CaseWizard.ApplyTemplate();
        CaseWizard.UpdateLayout();
        DumpElement(CaseWizard, 0);
    }

    /// <summary>
    /// Builds a text for each element: two spaces of indent per depth level, the type name, any
    /// x:Name, the margin and any Padding. It then recurses depth-first into every visual child.
    /// </summary>
    private static void DumpElement(DependencyObject element, int depth)
    {
        string indent = new string(' ', depth * 2);
        string typeName = element.GetType().Name;
        string name = (element as FrameworkElement)?.Name;
        string nameText = string.IsNullOrEmpty(name) ? "" : $" x:Name=\"{name}\"";
        string layout = "";

        if (element is FrameworkElement fe)
        {
            layout = $" Margin={fe.Margin}";
            // Padding is read by reflection because the property is not on FrameworkElement. Types
            // without it, or with a non-Thickness value, add nothing.
            object paddingValue = element.GetType().GetProperty("Padding")?.GetValue(element);
            if (paddingValue is Thickness padding)
            {
                layout += $" Padding={padding}";
            }
        }

        int childCount = VisualTreeHelper.GetChildrenCount(element);
        for (int i = 0; i < childCount; i++)
        {
            DumpElement(VisualTreeHelper.GetChild(element, i), depth + 1);
        }
    }

    /// <summary>
    /// Returns early while any of the three buttons is unassigned. Edit and delete need a selected
    /// row. Open also needs a temp file that still exists on disk.
    /// </summary>
    private void UpdateDocButtons()
    {
        if (EditDocButton == null || DeleteDocButton == null || OpenPdfFileButton == null)
            return;

        bool hasSelection = DocGrid.SelectedItem is DataRowView;
        EditDocButton.IsEnabled = hasSelection;
        DeleteDocButton.IsEnabled = hasSelection;
        OpenPdfFileButton.IsEnabled = hasSelection
            && !string.IsNullOrWhiteSpace(_selectedDocPath)
            && File.Exists(_selectedDocPath);
    }

    private void WizardBack_Click(object sender, RoutedEventArgs e)
    {
        var pages = Pages();
        var current = CaseWizard.SelectedWizardPage;
        // IndexOf gives -1 for a page outside the list, and then the wizard does not move.
        int index = pages.IndexOf(current);
        if (index > 0)
            CaseWizard.SelectedWizardPage = pages[index - 1];
    }

    private async void WizardNext_Click(object sender, RoutedEventArgs e)
    {
        var pages = Pages();
        var current = CaseWizard.SelectedWizardPage;
        int index = pages.IndexOf(current);
        // Only leaving the first page saves. If the save fails or is refused, the wizard stays on
        // that page, so later pages always have a saved case id.
        if (index == 0 && !await SaveGeneralInfoAsync())
            return;
        if (index < pages.Count - 1)
            CaseWizard.SelectedWizardPage = pages[index + 1];
    }

    /// <summary>
    /// The finish button and the wizard's own finish event both end up in FinishAsync.
    /// </summary>
    private async void WizardFinish_Click(object sender, RoutedEventArgs e)
    {
        await FinishAsync();
    }

    private void WizardCancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private async void Wizard_Finish(object sender, RoutedEventArgs e)
    {
        await FinishAsync();
    }

    private void Wizard_Cancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void Wizard_SelectedPageChanged(object sender, RoutedEventArgs e)
    {
        var page = CaseWizard.SelectedWizardPage;
        if (page is not null)
            UpdateStepIndicators(page);
        UpdateWizardNavButtonStates();
    }

    // Drive the nav area's own Back/Next buttons directly from the page index.
    private void UpdateWizardNavButtonStates()
    {
        // The navigation area and its parts exist only after the template has been applied and
        // laid out, so both are forced here first.
        CaseWizard.ApplyTemplate();
        CaseWizard.UpdateLayout();

        var navArea = FindVisualChild<WizardNavigationArea>(CaseWizard);
        if (navArea == null)
            return;
        navArea.ApplyTemplate();

        var pages = Pages();
        // Back is enabled for index > 0. Next is enabled for 0 ≤ index < count-1. With three
        // pages, index 2 disables Next, and -1 disables both.
        int index = pages.IndexOf(CaseWizard.SelectedWizardPage);

        if (navArea.Template?.FindName("Part_BackButton", navArea) is Button backButton)
            backButton.IsEnabled = index > 0;

        if (navArea.Template?.FindName("Part_NextButton", navArea) is Button nextButton)
            nextButton.IsEnabled = index >= 0 && index < pages.Count - 1;
    }

    /// <summary>
    /// The order of this list defines the navigation order and the indexes used by the Back/Next
    /// logic.
    /// </summary>
    private List<WizardPage> Pages() => new()
    {
        Page1,
        Page2,
        Page3
    };

    private async Task FinishAsync()
    {
        // Exactly one of these two lines runs, so general info is saved again before documents in
        // both cases. A failed or refused save leaves the dialog open.
        if (!_isNewRecord && !await SaveGeneralInfoAsync()) return;
        if (_isNewRecord && !await SaveGeneralInfoAsync()) return;
        try
        {
            // A positive id from the latest save wins. Otherwise the id loaded in LoadAsync is
            // kept.
            _icraDosyaId = _savedCaseId > 0 ? _savedCaseId : _icraDosyaId;
            if (_icraDosyaId <= 0)
            {
                Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("İcra Dosya ID bulunamadı, kayıt yapılamaz.",
                    "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // New rows added before the case existed carry a DBNull case id. Stamping every row
            // makes updates in SaveDocumentsAsync use this case.
            foreach (var row in _docTable.Rows.Cast<DataRow>())
                row["IcraDosya_ID"] = _icraDosyaId;

            // Documents are saved before the rules tab, so an exception in the rules save still
            // leaves the documents stored, with IDs assigned. A retry then updates those rows
            // instead of inserting them again.
            await SaveDocumentsAsync(_icraDosyaId);

            if (_kykRulesTab != null)
                await _kykRulesTab.SaveAsync(_icraDosyaId, _lastSavedTc, _lastSavedFileNo);

            ShowStatus("✓ Kaydedildi.", true);
            // Short pause so the success banner is visible before the dialog closes.
            await Task.Delay(400);
            DialogResult = true;
        }
        catch (Exception ex)
        {
            Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("Kayıt sırasında hata:\n\n" + ex.Message, "Hata",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void UpdateStepIndicators(WizardPage current)
    {
        SetStep(Step1Indicator, current == Page1);
        SetStep(Step2Indicator, current == Page2);
        SetStep(Step3Indicator, current == Page3);
    }

    /// <summary>
    /// Uses resource references, so a theme change recolours the indicator. Only the active step's
    /// text is a fixed white brush and semi-bold.
    /// </summary>
    private static void SetStep(Border b, bool active)
    {
        if (active)
            b.SetResourceReference(Border.BackgroundProperty, "AccentBrush");
        else
            b.SetResourceReference(Border.BackgroundProperty, "StepInactiveBackgroundBrush");
        if (b.Child is TextBlock tb)
        {
            if (active)
                tb.Foreground = Brushes.White;
            else
                tb.SetResourceReference(TextBlock.ForegroundProperty, "StepInactiveTextBrush");
            tb.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    /// <summary>
    /// Runs in two phases. A failure while loading the lookup lists stops everything, while a
    /// failure reading the case only reports it. New records stop after the lookups.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            // Both employee boxes share one list instance. That list is later searched by TC to
            // show the name.
            var employees = ToEmployeeOptions(await _dataService.GetEmployeesAsync());
            EmployeeNameBox.AutoCompleteSource = employees;
            EmployeeTcBox.AutoCompleteSource = employees;
            DeductionTypeComboBox.ItemsSource = (await _dataService.GetDeductionTypesAsync()).DefaultView;
            OfficeComboBox.AutoCompleteSource = ToOfficeOptions(await _dataService.GetEnforcementOfficesAsync());
        }
        catch (Exception exception)
        {
            Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("Veriler yüklenirken hata:\n\n" + exception.Message, "Hata",
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        if (_id == null) return;

        try
        {
            var data = await _dataService.GetDeductionCaseAsync(_id.Value);
            if (data.Rows.Count == 0) return;
            var row = data.Rows[0];
            string tc = row["TC"]?.ToString() ?? string.Empty;
            EmployeeTcBox.Text = tc;
            // The name box's selected value is the TC. BuildValues reads the TC from there, so it
            // must be set even if no name is found.
            EmployeeNameBox.SelectedValue = tc;
            var picked = EmployeeNameBox.AutoCompleteSource as List<EmployeeOption>;
            var match = picked?.FirstOrDefault(x => x.TC == tc);
            if (match != null)
                EmployeeNameBox.Text = match.AdSoyad;
            FileNoTextBox.Text = row["DosyaNo"].ToString();
            ClaimantTextBox.Text = row["Alacakli"].ToString();
            if (row["Tarih"] != DBNull.Value)
                FileDatePicker.DateTime = Convert.ToDateTime(row["Tarih"]);
            DeductionTypeComboBox.SelectedValue = NullableInt(row["KesintiTip_ID"]);
            OfficeComboBox.SelectedValue = NullableInt(row["IcraDairesi_ID"]);
            // The bank list depends on the selected office, so it is reloaded before the stored
            // bank is selected.
            await LoadBanksAsync();
            BankComboBox.SelectedValue = NullableInt(row["IcraDairesiBanka_ID"]);
            // The fixed-amount column is optional in the result; when it is missing the field
            // shows 0.
            FixedAmountTextBox.Value = row.Table.Columns.Contains("SabitKesintiTutar") ? ToDouble(row["SabitKesintiTutar"]) : 0;
            DebtAmountTextBox.Value = ToDouble(row["BorcTutar"]);
            ExtraAmountTextBox.Value = ToDouble(row["Ektutar"]);
            PaidAmountTextBox.Value = ToDouble(row["OdenenTutar"]);
            // The stored priority is passed as the preferred value, so it is shown instead of the
            // next free number.
            await RefreshPriorityOptionsAsync(tc, NullableInt(row["Oncelik"]));
            NoteTextBox.Text = row["DosyaNot"].ToString();
            // A DBNull status counts as active.
            ActiveCheckBox.IsChecked = row["Durum"] == DBNull.Value || Convert.ToBoolean(row["Durum"]);
            _icraDosyaId = _id.Value;
            UpdateBankInfo();
            UpdateTotals();
            await LoadDocumentsAsync();
        }
        catch (Exception exception)
        {
            Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("Dosya bilgileri yüklenirken hata:\n\n" + exception.Message, "Hata",
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async Task LoadDocumentsAsync()
    {
        // New records have no stored documents, so nothing is loaded.
        if (_id == null) return;
        _docTable.Clear();
        var typeDescriptors = new (int Type, string TypeName)[]
        {
            (1, "Gelen Evrak"),
            (2, "Giden Evrak"),
            (3, "Ödeme Dekontu")
        };
        foreach (var typeInfo in typeDescriptors)
        {
            // Queries once per document type, so rows arrive grouped 1, 2, 3, each tagged
            // with its display name.
            var dt = await _dataService.GetCaseDocumentsAsync(_id.Value, (byte)typeInfo.Type);
            foreach (DataRow src in dt.Rows)
            {
                var r = _docTable.NewRow();
                r["ID"] = src["ID"];
                r["Tip"] = typeInfo.Type;
                r["TipAdi"] = typeInfo.TypeName;
                r["Tarih"] = src["Tarih"];
                r["DosyaAdi"] = src["DosyaAdi"];
                r["DosyaYolu"] = src["DosyaYolu"];
                r["Tutar"] = src["Tutar"];
                r["Aciklama"] = src["Aciklama"];
                r["PuantajYansit"] = src["PuantajYansit"];
                r["UniqKey"] = src["UniqKey"];
                r["IcraDosya_ID"] = _id.Value;
                // File bytes are copied only when the query returns them. Otherwise
                // BuildResultFromRowAsync fetches them when the row is edited.
                if (dt.Columns.Contains("FileData"))
                    r["FileData"] = src["FileData"];
                _docTable.Rows.Add(r);
            }
        }

        RefreshDocFilter();
    }
/// <summary>
/// Validates through BuildValues and may ask the user about a priority conflict. It then saves and
/// spreads the returned id to _persistedId, _icraDosyaId and every document row. Returns false on
/// validation failure, on a refused conflict or on any exception.
/// </summary>
private async Task<bool> SaveGeneralInfoAsync()
{
    var values = BuildValues();
    if (values == null) return false;

    try
    {
        var tc = values["@tc"]?.ToString() ?? string.Empty;
        var fileNo = values["@fileNo"]?.ToString() ?? string.Empty;
        // The conflict query runs only when a numeric priority and a TC are present and the pair
        // differs from the one already accepted. The case's own id is excluded from it. Example:
        // accepting TC X with priority 2 means the next save with X and 2 skips the query, while X
        // with 3 queries again.
        if (values.TryGetValue("@priority", out var priorityValue) && priorityValue is int priority
            && !string.IsNullOrWhiteSpace(tc)
            && !(_confirmedPriorityConflict is var c && c.HasValue && c.Value.Tc == tc && c.Value.Priority == priority)
            && await _dataService.HasActivePriorityConflictAsync(tc, priority, _persistedId ?? 0))
        {
            if (Calritix.Platform.MessageBox.Ui.AppMessageBox.Show(
                    $"Bu personelin {priority}. öncelikli başka bir dosyası var. Aynı öncelikle kaydedilsin mi?",
                    "Öncelik Çakışması", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                ShowStatus("Kayıt yapılmadı - öncelik çakışması onaylanmadı.", false);
                return false;
            }
            _confirmedPriorityConflict = (tc, priority);
        }
        // These are recorded before the save call, so they hold the latest attempt even if that
        // save throws.
        _lastSavedTc = tc;
        _lastSavedFileNo = fileNo;

        _savedCaseId = await _dataService.SaveDeductionCaseAsync(values);
        _persistedId = _savedCaseId;
        _icraDosyaId = _savedCaseId;

        foreach (var row in _docTable.Rows.Cast<DataRow>())
            row["IcraDosya_ID"] = _icraDosyaId;
        // Automatic rules are created only for a new case that has both a file number and a TC.
        // The rules tab then reloads so the created rules appear.
        if (_isNewRecord && !_defaultKykRulesCreated && !string.IsNullOrWhiteSpace(fileNo)
            && !string.IsNullOrWhiteSpace(tc))
        {
            await _dataService.OtomatikKesintioranTanimOlusturAsync(fileNo, tc, _savedCaseId);
            if (_kykRulesTab != null)
                await _kykRulesTab.ReloadAsync(_savedCaseId);
            _defaultKykRulesCreated = true;
        }

        ShowStatus("✓ Genel bilgiler kaydedildi.", true);
        return true;
    }
    catch (Exception ex)
    {
        Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("Kayıt hatası:\n\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        return false;
    }
}
    private void FilterType_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The filter item's Tag holds the type number as a string. A missing or non-numeric tag
        // gives null, which shows all types.
        int? type = (FilterTypeComboBox.SelectedItem as ComboBoxItemAdv)?.Tag is string tag && int.TryParse(tag, out int p) ? p : (int?)null;
        _currentFilterDocType = type;
        RefreshDocFilter();
        // The selection is cleared because the selected row may now be hidden by the filter.
        if (DocGrid != null)
            DocGrid.SelectedItem = null;
    }

    private void RefreshDocFilter()
    {
        // Builds a DataView filter such as "Tip = 2"; an empty string shows all rows.
        _docTable.DefaultView.RowFilter = _currentFilterDocType.HasValue
            ? $"Tip = {_currentFilterDocType.Value}"
            : string.Empty;
    }

    private async void Employee_SelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Setting the box texts and selected value below can raise this handler again. The flag
        // stops that re-entry.
        if (_isUpdatingEmployee) return;
        if (e.NewValue is EmployeeOption option)
        {
            _isUpdatingEmployee = true;
            EmployeeTcBox.Text = option.TC;
            EmployeeNameBox.Text = option.AdSoyad;
            EmployeeNameBox.SelectedValue = option.TC;
            _isUpdatingEmployee = false;
            // No preferred value is passed, so a newly picked employee is offered the next free
            // priority.
            await RefreshPriorityOptionsAsync(option.TC, null);
        }
    }

    private async void EnsureEmployeeFromEditBox()
    {
        if (_isUpdatingEmployee) return;
        // Priorities are cleared only when both boxes are empty. Partial text keeps the current
        // list.
        if (string.IsNullOrWhiteSpace(EmployeeTcBox.Text) && string.IsNullOrWhiteSpace(EmployeeNameBox.Text))
            await RefreshPriorityOptionsAsync(null, null);
    }

    /// <summary>
    /// With no TC it empties the priority box. Otherwise it lists the employee's active priorities,
    /// leaving out this case, and proposes a value as typed text. The proposal is the preferred
    /// value if given, else the last list entry plus one, or 1 for an empty list. Example: [1, 2,
    /// 4] proposes 5.
    /// </summary>
    private async Task RefreshPriorityOptionsAsync(string tc, int? preferredValue)
    {
        if (string.IsNullOrWhiteSpace(tc))
        {
            PriorityComboBox.ItemsSource = null;
            PriorityComboBox.SelectedValue = null;
            PriorityComboBox.Text = string.Empty;
            return;
        }
        var priorities = await _dataService.GetActivePrioritiesAsync(tc, _persistedId ?? 0);
        PriorityComboBox.ItemsSource = priorities;
        // Clearing the selection leaves the proposal as plain text, which BuildValues parses when
        // nothing is picked.
        PriorityComboBox.SelectedValue = null;
        int value = preferredValue ?? (priorities.Count == 0 ? 1 : priorities[priorities.Count - 1] + 1);
        PriorityComboBox.Text = value.ToString();
    }

    private async void AddDoc_Click(object sender, RoutedEventArgs e)
    {
        // Defaults to an incoming document (1) when no type filter is active.
        var dialog = new DocumentEditDialog(_currentFilterDocType ?? 1) { Owner = this };
        // A cancelled dialog, or one with no result, adds nothing.
        if (dialog.ShowDialog() != true || dialog.Result == null) return;
        var result = dialog.Result;
        var row = _docTable.NewRow();
        // A DBNull ID marks the row for insertion in SaveDocumentsAsync. The new GUID becomes its
        // UniqKey, which DeleteDoc_Click later uses for stored rows.
        row["ID"] = DBNull.Value;
        row["Tip"] = result.DocType;
        row["TipAdi"] = result.DocTypeName;
        row["Tarih"] = result.Date;
        row["DosyaAdi"] = result.FileName;
        row["Tutar"] = result.Amount;
        row["PuantajYansit"] = result.PayrollFlag;
        row["Aciklama"] = result.Description;
        row["FileData"] = result.FileData;
        row["UniqKey"] = Guid.NewGuid();
        // Before the case is saved the row has no case id. SaveGeneralInfoAsync and FinishAsync
        // stamp it later.
        row["IcraDosya_ID"] = _icraDosyaId > 0 ? _icraDosyaId : DBNull.Value;
        row["SourcePath"] = result.SourcePath;
        _docTable.Rows.Add(row);
        // If another type is being filtered, the filter switches to the new row's type so the
        // added row is visible.
        if (_currentFilterDocType.HasValue && result.DocType != _currentFilterDocType.Value)
            SelectFilterCombo(result.DocType);
        RefreshDocFilter();
        UpdateDocButtons();
    }

    /// <summary>
    /// Matches the type against each item's string Tag using invariant formatting. Selecting an
    /// item raises FilterType_SelectionChanged, which applies the filter. With no match the
    /// selection stays as it is.
    /// </summary>
    private void SelectFilterCombo(int type)
    {
        foreach (var item in FilterTypeComboBox.Items)
        {
            if (item is ComboBoxItemAdv cb && cb.Tag is string tag && tag == type.ToString(System.Globalization.CultureInfo.InvariantCulture))
            {
                FilterTypeComboBox.SelectedItem = cb;
                return;
            }
        }
    }

    private async void EditDoc_Click(object sender, RoutedEventArgs e) => await OpenEditDialogAsync();
    private async void DocGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => await OpenEditDialogAsync();

    private async Task OpenEditDialogAsync()
    {
        if (DocGrid.SelectedItem is not DataRowView drv) return;
        var result = await BuildResultFromRowAsync(drv);
        if (result == null) return;
        // A row without an ID has not been stored yet, and the edit dialog is told so.
        bool isNew = drv.Row["ID"] == DBNull.Value;
        var dialog = new DocumentEditDialog(result.DocType, result, isNew) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result == null) return;
        var updated = dialog.Result;
        // Writes go through the DataRowView, so the grid row updates in place. A changed type can
        // move the row out of the current filter, which is reapplied just after.
        drv["Tip"] = updated.DocType;
        drv["TipAdi"] = updated.DocTypeName;
        drv["Tarih"] = updated.Date;
        drv["DosyaAdi"] = updated.FileName;
        drv["Tutar"] = updated.Amount;
        drv["PuantajYansit"] = updated.PayrollFlag;
        drv["Aciklama"] = updated.Description;
        drv["FileData"] = updated.FileData;
        drv["SourcePath"] = updated.SourcePath;
RefreshDocFilter();
        UpdatePreview();
        UpdateDocButtons();
    }

    /// <summary>
    /// Turns a grid row into a DocumentEditResult. For a stored row without bytes it first loads
    /// the file data and name from the data service. If no bytes can be found it shows an error and
    /// returns null. DBNull date, amount and flag become today, 0 and false.
    /// </summary>
    private async Task<DocumentEditResult?> BuildResultFromRowAsync(DataRowView drv)
    {
        byte[]? fileData = drv["FileData"] as byte[];
        string fileName = drv["DosyaAdi"]?.ToString() ?? "evrak.pdf";
        if ((fileData == null || fileData.Length == 0) && drv.Row["ID"] != DBNull.Value)
        {
            int id = Convert.ToInt32(drv.Row["ID"]);
            var info = await _dataService.GetDocumentInfoAsync(id);
            fileData = info.FileData;
            fileName = info.FileName ?? fileName;
        }
        if (fileData == null || fileData.Length == 0)
        {
            Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("Evrak verisi okunamadı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            return null;
        }
        return new DocumentEditResult(
            Convert.ToInt32(drv["Tip"]),
            drv["TipAdi"]?.ToString() ?? "Gelen Evrak",
            drv["Tarih"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(drv["Tarih"]),
            drv["Tutar"] == DBNull.Value ? 0m : Convert.ToDecimal(drv["Tutar"]),
            drv["PuantajYansit"] != DBNull.Value && Convert.ToBoolean(drv["PuantajYansit"]),
            drv["Aciklama"]?.ToString() ?? string.Empty,
            fileData,
            fileName,
            drv["SourcePath"]?.ToString() ?? string.Empty);
    }

    private async void DeleteDoc_Click(object sender, RoutedEventArgs e)
    {
        if (DocGrid.SelectedItem is not DataRowView drv) return;
        if (Calritix.Platform.MessageBox.Ui.AppMessageBox.Show(
                "Seçili evrakı silmek istiyor musunuz?",
                "Silme Onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // Only rows that are stored and have a key are deleted in the database, by UniqKey. If
        // that fails, the method returns and the row stays in the grid. Unsaved rows are only
        // removed locally.
        if (drv.Row["ID"] != DBNull.Value && drv.Row["UniqKey"] != DBNull.Value)
        {
            try
            {
                await _dataService.DeleteCaseDocumentAsync(Guid.Parse(drv.Row["UniqKey"].ToString() ?? Guid.Empty.ToString()));
            }
            catch (Exception ex)
            {
                Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("Evrak silinemedi:\n\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Deleting a payment receipt lowers the case's OdenenTutar in the database (trigger);
            // the field shows the stored amount so that Save does not write the old one back.
            try
            {
                var data = await _dataService.GetDeductionCaseAsync(_icraDosyaId);
                if (data.Rows.Count > 0) PaidAmountTextBox.Value = ToDouble(data.Rows[0]["OdenenTutar"]);
                UpdateTotals();
            }
            catch (Exception ex)
            {
                Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("Dosya bilgileri yüklenirken hata:\n\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        // The row is removed from the table, not marked deleted, so SaveDocumentsAsync never sees
        // it.
        _docTable.Rows.Remove(drv.Row);
        UpdatePreview();
        UpdateDocButtons();
    }

    private void DocGrid_SelectionChanged(object sender, GridSelectionChangedEventArgs e)
    {
        UpdatePreview();
        UpdateDocButtons();
    }

    private void OpenPdf_Click(object sender, RoutedEventArgs e) => OpenCurrentPdf();

    /// <summary>
    /// With no bytes passed, it reads bytes, name and source path from the selected row. Empty
    /// bytes clear the preview and the temp path. Otherwise the bytes go to a new temp file that
    /// the web view shows and the open button uses.
    /// </summary>
    private void UpdatePreview(byte[]? fileData = null, string? fileName = null, string? selectedDocPath = null)
    {
        if (fileData == null && DocGrid.SelectedItem is DataRowView drv && drv.Row.Table.Columns.Contains("FileData"))
        {
            fileData = drv["FileData"] as byte[];
            fileName = drv["DosyaAdi"]?.ToString() ?? "preview.pdf";
            selectedDocPath = drv["SourcePath"]?.ToString();
        }
        if (fileData == null || fileData.Length == 0)
        {
            PreviewFileName.Text = "Seçili evrak yok.";
            PreviewFileName.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            // Resetting the viewer can throw, and a failure there must not stop the rest of the
            // reset.
            try { PdfWebView.Source = null; } catch { }
            _selectedDocPath = string.Empty;
            UpdateDocButtons();
            return;
        }
        try
        {
            var tmpDir = Path.Combine(Path.GetTempPath(), "EvvaTixDED");
            Directory.CreateDirectory(tmpDir);
            // Each preview gets a fresh GUID-prefixed file, so files with the same name do not
            // collide. Invalid file-name characters become underscores, e.g. "ek:1.pdf" becomes
            // "ek_1.pdf".
            _selectedDocPath = Path.Combine(tmpDir, $"{Guid.NewGuid():N}_{string.Join("_", (fileName ?? string.Empty).Split(Path.GetInvalidFileNameChars()))}");
            File.WriteAllBytes(_selectedDocPath, fileData);
            PreviewFileName.Text = fileName;
            PreviewFileName.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            PdfWebView.Source = new Uri(_selectedDocPath);
        }
        catch (Exception ex)
        {
            PreviewFileName.Text = "⚠️ PDF yüklenemedi: " + ex.Message;
            PreviewFileName.SetResourceReference(TextBlock.ForegroundProperty, "DangerBrush");
        }
        UpdateDocButtons();
    }

    private void PdfPreview_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e) => OpenCurrentPdf();

    /// <summary>
    /// Opens the previewed temp file with the shell's associated program, and warns when the file
    /// is gone.
    /// </summary>
    private void OpenCurrentPdf()
    {
        if (string.IsNullOrWhiteSpace(_selectedDocPath) || !File.Exists(_selectedDocPath))
        {
            Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("Dosya bulunamadı:\n" + _selectedDocPath, "Hata", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = _selectedDocPath, UseShellExecute = true }); }
        catch (Exception ex) { Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("PDF açılamadı:\n\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error); }
    }

  /// <summary>
  /// Inserts rows that have no ID under caseId, then stores the returned ID in the row, so a later
  /// finish updates them instead of inserting them again. Rows that already have an ID are updated
  /// using their own case id column, which FinishAsync has stamped just before.
  /// </summary>
  private async Task SaveDocumentsAsync(int caseId)
{
    foreach (var row in _docTable.Rows.Cast<DataRow>())
    {
        byte[]? fileData = row["FileData"] as byte[];
        if (row["ID"] == DBNull.Value)
        {
            int docId = await _dataService.SaveCaseDocumentAsync(
                caseId,
                (byte)Convert.ToInt32(row["Tip"] ?? 0),
                Convert.ToDateTime(row["Tarih"]),
                row["DosyaAdi"].ToString() ?? string.Empty,
                row["DosyaYolu"].ToString() ?? string.Empty,
                Convert.ToDecimal(row["Tutar"] ?? 0m),
                row["Aciklama"].ToString() ?? string.Empty,
                Convert.ToBoolean(row["PuantajYansit"] ?? false),
                (Guid)row["UniqKey"],
                fileData);

            // The settings are read for each inserted row. When the delete-after-upload option is
            // on, the local source file is removed, and any error doing so is ignored, so the
            // upload still counts.
            var settings = _settingsStore.Read();
            if (settings != null && settings.DeleteSourceFileAfterUpload)
            {
                try
                {
                    string? sourcePath = row["SourcePath"]?.ToString();
                    if (File.Exists(sourcePath))
                        File.Delete(sourcePath);
                }
                catch { }
            }

            row["ID"] = docId;
        }
        else
        {
            await _dataService.UpdateCaseDocumentAsync(
                Convert.ToInt32(row["ID"]),
                Convert.ToInt32(row["IcraDosya_ID"]),
                row["Tarih"] == DBNull.Value ? DateTime.Today : Convert.ToDateTime(row["Tarih"]),
                row["DosyaAdi"].ToString() ?? string.Empty,
                row["Tutar"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Tutar"]),
                row["Aciklama"].ToString() ?? string.Empty,
                row["PuantajYansit"] != DBNull.Value && Convert.ToBoolean(row["PuantajYansit"]),
                fileData);
        }
    }
}

    private async void Office_SelectionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The bank list depends on the office, so it is reloaded on every office change.
        await LoadBanksAsync();
    }

    private void Bank_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => UpdateBankInfo();
    private void Amount_ValueChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) => UpdateTotals();

    private async void EmployeeInfo_Click(object sender, RoutedEventArgs e)
    {
        // The TC is taken from the TC box first, falling back to the name box's selected value.
        string tc = (EmployeeTcBox.Text ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(tc))
            tc = EmployeeNameBox.SelectedValue?.ToString()?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(tc))
        {
            ShowStatus("Önce bir personel (TC No) seçin.", false);
            return;
        }

        try
        {
            var employees = await _dataService.GetEmployeesAsync();
            // The TC is matched exactly (ordinal) after trimming both sides, against a freshly
            // loaded employee list.
            DataRow? empRow = employees.Rows.Cast<DataRow>()
                .FirstOrDefault(r => string.Equals(r["TC"]?.ToString()?.Trim(), tc, StringComparison.Ordinal));
            if (empRow == null)
            {
                ShowStatus($"{tc} TC numaralı personel, Personel listesinde bulunamadı.", false);
                return;
            }

            var dlg = new EmployeeInfoDialog(empRow) { Owner = this };
            dlg.ShowDialog();
        }
        catch (Exception ex)
        {
            ShowStatus("Personel bilgisi alınamadı: " + ex.Message, false);
        }
    }

    private async void QuickAddType_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SingleTextEditDialog("Kesinti Tipi", string.Empty) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // After saving, the list is reloaded so the new type exists before it is selected by its
        // returned id.
        var id = await _dataService.SaveDeductionTypeAsync(null, dlg.Value);
        DeductionTypeComboBox.ItemsSource = (await _dataService.GetDeductionTypesAsync()).DefaultView;
        DeductionTypeComboBox.SelectedValue = id;
    }

    private async void QuickAddOffice_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SingleTextEditDialog("İcra Dairesi", string.Empty) { Owner = this };
        if (dlg.ShowDialog() != true) return;
        // Same pattern as the type quick-add: save, reload the options, then select the new id.
        var id = await _dataService.SaveEnforcementOfficeAsync(null, dlg.Value);
        OfficeComboBox.AutoCompleteSource = ToOfficeOptions(await _dataService.GetEnforcementOfficesAsync());
        OfficeComboBox.SelectedValue = id;
    }

    private async void QuickAddBank_Click(object sender, RoutedEventArgs e)
    {
        // A bank belongs to an office, so an office must be chosen first. Its id preselects the
        // office in the bank dialog.
        if (OfficeComboBox.SelectedValue == null)
        {
            Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("Önce icra dairesi seçiniz.", "Eksik Bilgi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var offices = await _dataService.GetEnforcementOfficesAsync();
        var dlg = new BankAccountDialog(offices, null, Convert.ToInt32(OfficeComboBox.SelectedValue)) { Owner = this };
        if (dlg.ShowDialog() == true)
            await _dataService.SaveBankAsync(null, dlg.OfficeId, dlg.BankTitle, dlg.Iban, dlg.AccountNumber, dlg.Active);
        // Banks are reloaded even when the dialog is cancelled.
        await LoadBanksAsync();
    }

    private async Task LoadBanksAsync()
    {
        // With no office selected, null is passed to the bank query.
        int? officeId = OfficeComboBox.SelectedValue == null ? (int?)null : Convert.ToInt32(OfficeComboBox.SelectedValue);
        BankComboBox.ItemsSource = ToBankOptions(await _dataService.GetEnforcementOfficeBanksAsync(officeId));
        UpdateBankInfo();
    }

    /// <summary>
    /// Joins the non-blank TC, name and file number with " / ", plus the selected priority.
    /// Example: "Kesinti Dosyası (123 / Ali Veli / 45 / Öncelik: 2)". A typed but unselected
    /// priority is not shown. The null-conditional reads allow for controls that are not assigned
    /// yet.
    /// </summary>
    private void UpdateWindowTitle()
    {
        var parts = new List<string>();
        void AddPart(string? v) { if (!string.IsNullOrWhiteSpace(v)) parts.Add(v.Trim()); }
        AddPart(EmployeeTcBox?.Text);
        AddPart(EmployeeNameBox?.Text);
        AddPart(FileNoTextBox?.Text);
        if (PriorityComboBox?.SelectedValue is { } priorityValue) parts.Add($"Öncelik: {priorityValue}");
        Title = parts.Count == 0 ? "Kesinti Dosyası" : $"Kesinti Dosyası ({string.Join(" / ", parts)})";
    }

    private void UpdateBankInfo()
    {
        // With no bank selected, both fields are cleared.
        if (BankComboBox.SelectedItem is not BankOption o) { IbanTextBox.Text = string.Empty; AccountNoTextBox.Text = string.Empty; return; }
        IbanTextBox.Text = o.IBAN ?? string.Empty;
        AccountNoTextBox.Text = o.HESAPNO ?? string.Empty;
    }

    /// <summary>
    /// Total = debt + extra and remaining = total - paid, with empty fields counted as 0. Example:
    /// 1000 + 200 - 300 gives a total of 1200 and 900 remaining; overpayment gives a negative
    /// remainder.
    /// </summary>
    private void UpdateTotals()
    {
        double debt = DebtAmountTextBox.Value ?? 0;
        double extra = ExtraAmountTextBox.Value ?? 0;
        double paid = PaidAmountTextBox.Value ?? 0;
        TotalDebtTextBox.Value = debt + extra;
        RemainingTextBox.Value = debt + extra - paid;
    }

    /// <summary>
    /// ok picks the success or danger set of theme brushes; the banner stays visible after it is
    /// first shown.
    /// </summary>
    private void ShowStatus(string message, bool ok)
    {
        StatusBorder.Visibility = Visibility.Visible;
        StatusBorder.SetResourceReference(Border.BackgroundProperty, ok ? "SuccessBannerBackgroundBrush" : "DangerBannerBackgroundBrush");
        StatusBorder.SetResourceReference(Border.BorderBrushProperty, ok ? "SuccessBannerBorderBrush" : "DangerBannerBorderBrush");
        StatusTextBlock.Text = message;
        StatusTextBlock.SetResourceReference(TextBlock.ForegroundProperty, ok ? "SuccessBannerTextBrush" : "DangerBannerTextBrush");
    }

    /// <summary>
    /// Returns null, after a warning, when no employee TC is selected or the typed priority is not
    /// an integer. A selected priority wins over typed text, and empty text means no priority. The
    /// keys are the parameter names that SaveDeductionCaseAsync receives.
    /// </summary>
    private Dictionary<string, object?>? BuildValues()
    {
        if (string.IsNullOrWhiteSpace(EmployeeNameBox.SelectedValue?.ToString()))
        {
            Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("Personel seçiniz.", "Eksik Bilgi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
        int? priority = null;
        if (PriorityComboBox.SelectedValue is { } selectedPriority)
            priority = Convert.ToInt32(selectedPriority);
        else if (!string.IsNullOrWhiteSpace(PriorityComboBox.Text))
        {
            if (!int.TryParse(PriorityComboBox.Text.Trim(), out int parsed))
            {
                Calritix.Platform.MessageBox.Ui.AppMessageBox.Show("Öncelik sayı olmalıdır.", "Eksik Bilgi", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            priority = parsed;
        }
        return new Dictionary<string, object?>
        {
            ["@id"] = _persistedId,
            ["@tc"] = EmployeeNameBox.SelectedValue?.ToString(),
            ["@fileNo"] = FileNoTextBox.Text.Trim(),
            ["@claimant"] = ClaimantTextBox.Text.Trim(),
            ["@fileDate"] = FileDatePicker.DateTime,
            ["@deductionTypeId"] = DeductionTypeComboBox.SelectedValue,
            ["@officeId"] = OfficeComboBox.SelectedValue,
            ["@bankId"] = BankComboBox.SelectedValue,
            ["@hasFixedAmount"] = (FixedAmountTextBox.Value ?? 0) > 0,
            ["@fixedAmount"] = (decimal)(FixedAmountTextBox.Value ?? 0),
            ["@debtAmount"] = (decimal)(DebtAmountTextBox.Value ?? 0),
            ["@extraAmount"] = (decimal)(ExtraAmountTextBox.Value ?? 0),
            ["@paidAmount"] = (decimal)(PaidAmountTextBox.Value ?? 0),
            ["@priority"] = priority,
            ["@note"] = NoteTextBox.Text.Trim(),
            ["@active"] = ActiveCheckBox.IsChecked == true
        };
    }

    /// <summary>
    /// Empty or blank input suggests nothing. Otherwise an employee matches when the input appears,
    /// case-insensitively, in either the name or the TC.
    /// </summary>
    private static bool EmployeeSuggestionFilter(string search, object item)
    {
        if (item is not EmployeeOption option || string.IsNullOrWhiteSpace(search))
            return false;
        return option.AdSoyad.Contains(search, StringComparison.OrdinalIgnoreCase)
               || option.TC.Contains(search, StringComparison.OrdinalIgnoreCase);
    }

    private static List<EmployeeOption> ToEmployeeOptions(DataTable table)
        => table.AsEnumerable()
            .Select(r => new EmployeeOption(r["TC"]?.ToString() ?? string.Empty, r["AdSoyad"]?.ToString() ?? string.Empty))
            .ToList();

    private static List<OfficeOption> ToOfficeOptions(DataTable table)
        => table.AsEnumerable()
            .Select(r => new OfficeOption(Convert.ToInt32(r["ID"]), r["IcraDai"]?.ToString() ?? string.Empty))
            .ToList();

    /// <summary>
    /// IBAN and account number are optional columns and become null when the result lacks them.
    /// </summary>
    private static List<BankOption> ToBankOptions(DataTable table)
        => table.AsEnumerable()
            .Select(r => new BankOption(
                Convert.ToInt32(r["ID"]),
                r["UNVAN"]?.ToString() ?? string.Empty,
                table.Columns.Contains("IBAN") ? r["IBAN"]?.ToString() : null,
                table.Columns.Contains("HESAPNO") ? r["HESAPNO"]?.ToString() : null))
            .ToList();

/// <summary>
/// One schema is shared by loaded and locally added rows. SourcePath is only filled for files
/// picked in the edit dialog, and FileData may be empty for loaded rows until they are edited.
/// </summary>
private static DataTable CreateDocTable()
    {
        var t = new DataTable
        {
            Columns =
            {
                { "ID", typeof(int) },
                { "Tip", typeof(int) },
                { "TipAdi", typeof(string) },
                { "Tarih", typeof(DateTime) },
                { "DosyaAdi", typeof(string) },
                { "DosyaYolu", typeof(string) },
                { "Tutar", typeof(decimal) },
                { "Aciklama", typeof(string) },
                { "PuantajYansit", typeof(bool) },
                { "UniqKey", typeof(Guid) },
                { "FileData", typeof(byte[]) },
                { "IcraDosya_ID", typeof(int) },
                { "SourcePath", typeof(string) }
            }
        };
        return t;
    }

    /// <summary>
    /// DBNull becomes null; anything else goes through Convert.ToInt32.
    /// </summary>
    private static int? NullableInt(object v) => v == DBNull.Value ? (int?)null : Convert.ToInt32(v);
    /// <summary>
    /// DBNull becomes 0, so empty amounts show as zero.
    /// </summary>
    private static double ToDouble(object v) => v == DBNull.Value ? 0 : Convert.ToDouble(v);
}
