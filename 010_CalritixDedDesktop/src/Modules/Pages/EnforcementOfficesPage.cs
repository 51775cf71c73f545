/*
 * Shows a list of enforcement offices on the left, and on the right an edit form for the selected
 * office above a grid of that office's bank accounts. Selecting an office row fills the form,
 * records its values as a loaded snapshot and fetches that office's banks. Save and Cancel are
 * enabled by comparing the form against that snapshot. Saving or deleting reloads the office list
 * and reselects a row by ID. Bank actions need an office ID in the form, and both delete paths
 * refuse when deduction cases still reference the record; otherwise they soft-delete it.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Controls.Input;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.UI.Xaml.Grid;
using Calritix.Ded.Desktop.Data;

namespace Calritix.Ded.Desktop.Modules.Pages;

public sealed partial class EnforcementOfficesPage : ModulePageBase
{
    private readonly SfDataGrid _officeGrid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();
    private readonly SfDataGrid _bankGrid = WhiteGrid();
    private readonly SfTextBoxExt _name = new(), _city = new(), _phone = new(), _email = new(), _contact = new();
    private readonly CheckBox _active = new() { Content = "Aktif", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
    private readonly ButtonAdv _addBankButton;
    private readonly ButtonAdv _editBankButton;
    private readonly ButtonAdv _deleteBankButton;
    private readonly TextBlock _bankSectionHint;
    private readonly ButtonAdv _saveOfficeButton;
    private readonly ButtonAdv _cancelOfficeButton;
    /// <summary>
    /// ID of the office shown in the form; null means the form describes a new, unsaved office.
    /// LoadOfficeIntoForm sets it and ClearForm clears it, and the bank methods read it to decide
    /// which office they work on.
    /// </summary>
    private int? _selectedOfficeId;
    /// <summary>
    /// Last office picked in the grid. ClearForm does not reset it, so after starting a new office,
    /// Cancel can return to this row.
    /// </summary>
    private int? _lastSelectedOfficeId;
    /// <summary>
    /// Snapshot of the form as last loaded or cleared; IsFormDirty compares the live controls
    /// against these six fields.
    /// </summary>
    private string _loadedName = string.Empty;
    private string _loadedCity = string.Empty;
    private string _loadedPhone = string.Empty;
    private string _loadedEmail = string.Empty;
    private string _loadedContact = string.Empty;
    private bool _loadedActive = true;
    public EnforcementOfficesPage(KestakipDataService ds, Action<string> pub) : base(ds, pub)
    {
        var newDai = ActionButton("+", "Yeni Daire");
        var removeDai = ActionButton("×", "Sil");
        // Clears the form before deselecting. If a row was selected, the deselection raises
        // SelectionChanged, which clears the form again; this is harmless.
        newDai.Click += (_, _) =>
        {
            ClearForm();
            _officeGrid.SelectedItem = null;
            _name.Focus();
        };
        removeDai.Click += async (_, _) => await DeleteOfficeAsync();
        // Order matters here: LoadOfficeIntoForm sets _selectedOfficeId, and LoadBanksAsync then
        // reads it to choose whose banks to fetch.
        _officeGrid.SelectionChanged += async (_, _) =>
        {
            var rowView = _officeGrid.SelectedItem as DataRowView;
            if (rowView is not null)
            {
                _lastSelectedOfficeId = Convert.ToInt32(rowView["ID"]);
                LoadOfficeIntoForm(rowView);
                await LoadBanksAsync();
            }
            else
            {
                ClearForm();
            }
        };
        _officeGrid.AutoGeneratingColumn += (_, e) =>
        {
            // These columns are hidden only in the list. The row still carries them, so
            // LoadOfficeIntoForm can fill the phone, e-mail and contact boxes.
            if (e.Column.MappingName is "Telefon" or "EPosta" or "KontaktKisi")
                e.Column.IsHidden = true;
        };
        // The header row sizes to its content and the office grid takes the remaining height.
        var masterRoot = new Grid();
        masterRoot.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        masterRoot.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var gridHeader = GridHeader(_searchBox, new UIElement[] { newDai, removeDai }, new UIElement[]
        {
            ColumnButton(_officeGrid),
            PrintButton(_officeGrid, "IcraDaireleri"),
            ExportButton(_officeGrid, "IcraDaireleri"),
            RefreshButton(LoadOfficesAsync)
        });
        Grid.SetRow(gridHeader, 0);
        masterRoot.Children.Add(gridHeader);
        Grid.SetRow(_officeGrid, 1);
        masterRoot.Children.Add(_officeGrid);

        ApplyBrushes(_name);
        ApplyBrushes(_city);
        ApplyBrushes(_phone);
        ApplyBrushes(_email);
        ApplyBrushes(_contact);
        // The form reuses EnforcementOfficeDialog's static layout helpers, with one labelled
        // control per row from 0 to 5.
        var form = EnforcementOfficeDialog.FormGrid();
        EnforcementOfficeDialog.AddRow(form, 0, "İcra Dairesi", _name);
        EnforcementOfficeDialog.AddRow(form, 1, "Şehir", _city);
        EnforcementOfficeDialog.AddRow(form, 2, "Telefon", _phone);
        EnforcementOfficeDialog.AddRow(form, 3, "E-Posta", _email);
        EnforcementOfficeDialog.AddRow(form, 4, "Kontakt Kişi", _contact);
        EnforcementOfficeDialog.AddRow(form, 5, "Durum", _active);
        _saveOfficeButton = ActionButton("✓", "Kaydet");
        _saveOfficeButton.Click += async (_, _) => await SaveOfficeAsync();
        _cancelOfficeButton = ActionButton("×", "Vazgeç");
        _cancelOfficeButton.Click += (_, _) =>
        {
            // With a row still selected, Cancel reloads it and discards the edits. After New, when
            // nothing is selected, it reselects the last office, and SelectionChanged then loads
            // that office. With no previous office, it clears the form.
            if (_officeGrid.SelectedItem is DataRowView rowView)
                LoadOfficeIntoForm(rowView);
            else if (_lastSelectedOfficeId is int lastId)
                SelectOfficeInGrid(lastId);
            else
                ClearForm();
        };
        // Every edit to any field re-checks the form buttons, so Save and Cancel follow the dirty
        // state as the user types.
        _name.TextChanged += (_, _) => UpdateFormButtonsState();
        _city.TextChanged += (_, _) => UpdateFormButtonsState();
        _phone.TextChanged += (_, _) => UpdateFormButtonsState();
        _email.TextChanged += (_, _) => UpdateFormButtonsState();
        _contact.TextChanged += (_, _) => UpdateFormButtonsState();
        _active.Checked += (_, _) => UpdateFormButtonsState();
        _active.Unchecked += (_, _) => UpdateFormButtonsState();
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 4, 0, 0)
        };
        actions.Children.Add(_saveOfficeButton);
        actions.Children.Add(_cancelOfficeButton);
        var formStack = new StackPanel { Margin = new Thickness(16) };
        formStack.Children.Add(form);
        formStack.Children.Add(actions);
        var groupBox = new GroupBox
        {
            Header = "Daire Bilgileri",
            Margin = new Thickness(0, 0, 0, 4),
            Content = formStack
        };
        groupBox.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");

        _addBankButton = ActionButton("+", "Banka Ekle");
        _editBankButton = ActionButton("✎", "Düzenle");
        _deleteBankButton = ActionButton("×", "Sil");
        _addBankButton.Click += async (_, _) => await AddOrEditBankAsync(null);
        // Edit passes the selected bank's ID; AddOrEditBankAsync treats a non-null ID as an edit
        // of the selected row.
        _editBankButton.Click += async (_, _) => await AddOrEditBankAsync(SelectedId(_bankGrid));
        _deleteBankButton.Click += async (_, _) => await DeleteBankAsync();
        _bankGrid.SelectionChanged += (_, _) => UpdateBankSectionState();
        WireDoubleClickToEdit(_bankGrid, () => AddOrEditBankAsync(SelectedId(_bankGrid)));
        // Starts collapsed; UpdateBankSectionState decides when it appears.
        _bankSectionHint = new TextBlock
        {
            Text = "Bankaları eklemek için önce daireyi kaydedin.",
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = Visibility.Collapsed
        };
        _bankSectionHint.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");

        var bankToolbar = Toolbar(_addBankButton, _editBankButton, _deleteBankButton);
        var bankPanel = new Grid { Margin = new Thickness(16, 8, 16, 16) };
        bankPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bankPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bankPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(bankToolbar, 0);
        bankPanel.Children.Add(bankToolbar);
        Grid.SetRow(_bankSectionHint, 1);
        bankPanel.Children.Add(_bankSectionHint);
        Grid.SetRow(_bankGrid, 2);
        bankPanel.Children.Add(_bankGrid);
        var bankGroup = new GroupBox
        {
            Header = "Bankalar",
            Margin = new Thickness(0, 4, 0, 0),
            Content = bankPanel
        };
        bankGroup.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");

        var officePanel = new Grid();
        officePanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        officePanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        officePanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(groupBox, 0);
        officePanel.Children.Add(groupBox);
        var rowSplitter = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ShowsPreview = true
        };
        rowSplitter.SetResourceReference(Control.BackgroundProperty, "BorderBrush");
        Grid.SetRow(rowSplitter, 1);
        officePanel.Children.Add(rowSplitter);
        Grid.SetRow(bankGroup, 2);
        officePanel.Children.Add(bankGroup);
        var root = new Grid();
        // Left and right panes share the width about 1 : 1.2, with a 5-pixel splitter column
        // between them.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.2, GridUnitType.Star) });
        Grid.SetColumn(masterRoot, 0);
        root.Children.Add(masterRoot);
        var splitter = new GridSplitter
        {
            Width = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ShowsPreview = true
        };
        splitter.SetResourceReference(Control.BackgroundProperty, "BorderBrush");
        Grid.SetColumn(splitter, 1);
        root.Children.Add(splitter);
        Grid.SetColumn(officePanel, 2);
        root.Children.Add(officePanel);
        Content = root;
        // Puts the form into the new-office state before any data arrives, so Save starts disabled
        // because the name is empty.
        ClearForm();
        Loaded += async (_, _) => await LoadOfficesAsync();
    }
    private async Task LoadOfficesAsync()
    {
        var table = await DataService.GetEnforcementOfficesAsync();
        BindGrid(_officeGrid, table, _searchBox);
        // After each reload the first row is selected, which triggers SelectionChanged to fill the
        // form and the bank grid. When the table is empty, this step does nothing.
        if (table.Rows.Count > 0)
            SelectOfficeInGrid(Convert.ToInt32(table.Rows[0]["ID"]));
        PublishMessage("İcra daireleri yüklendi.");
    }
    private void SelectOfficeInGrid(int id)
    {
        // Only a DataView source is searched. If no row has the ID, for example because it is not
        // in the view, the current selection stays as it is.
        if (_officeGrid.ItemsSource is not DataView view)
            return;
        foreach (DataRowView row in view)
            if (Convert.ToInt32(row["ID"]) == id)
            {
                _officeGrid.SelectedItem = row;
                break;
            }
    }
    private void LoadOfficeIntoForm(DataRowView row)
    {
        _selectedOfficeId = Convert.ToInt32(row["ID"]);
        _name.Text = row["IcraDai"]?.ToString() ?? string.Empty;
        _city.Text = row["Sehir"]?.ToString() ?? string.Empty;
        _phone.Text = row["Telefon"]?.ToString() ?? string.Empty;
        _email.Text = row["EPosta"]?.ToString() ?? string.Empty;
        _contact.Text = row["KontaktKisi"]?.ToString() ?? string.Empty;
        // A missing Aktif column or a DBNull value counts as active, which matches ClearForm's
        // default.
        _active.IsChecked = row.Row.Table.Columns.Contains("Aktif") && row["Aktif"] != DBNull.Value ? Convert.ToBoolean(row["Aktif"]) : true;
        _loadedName = _name.Text;
        _loadedCity = _city.Text;
        _loadedPhone = _phone.Text;
        _loadedEmail = _email.Text;
        _loadedContact = _contact.Text;
        // An indeterminate checkbox is stored as false, the same way IsFormDirty and
        // SaveOfficeAsync read it.
        _loadedActive = _active.IsChecked ?? false;
        UpdateBankSectionState();
        UpdateFormButtonsState();
    }
    private void ClearForm()
    {
        _selectedOfficeId = null;
        _name.Text = string.Empty;
        _city.Text = string.Empty;
        _phone.Text = string.Empty;
        _email.Text = string.Empty;
        _contact.Text = string.Empty;
        _active.IsChecked = true;
        _bankGrid.ItemsSource = null;
        _loadedName = string.Empty;
        _loadedCity = string.Empty;
        _loadedPhone = string.Empty;
        _loadedEmail = string.Empty;
        _loadedContact = string.Empty;
        _loadedActive = true;
        UpdateBankSectionState();
        UpdateFormButtonsState();
    }
    private void UpdateFormButtonsState()
    {
        // For a new office, Save needs only a non-blank name, and Cancel stays enabled so the user
        // can leave the new entry. For an existing office, both buttons need a change. Example:
        // loaded name "A" edited to "A " counts as dirty and enables Save, even though the saved
        // value is trimmed back to "A".
        var hasName = !string.IsNullOrWhiteSpace(_name.Text);
        if (_selectedOfficeId is null)
        {
            _saveOfficeButton.IsEnabled = hasName;
            _cancelOfficeButton.IsEnabled = true;
            return;
        }

        var isDirty = IsFormDirty();
        _saveOfficeButton.IsEnabled = hasName && isDirty;
        _cancelOfficeButton.IsEnabled = isDirty;
    }
    private bool IsFormDirty()
    {
        // Null text is read as empty so it matches the empty snapshot that ClearForm stores.
        return (_name.Text ?? string.Empty) != _loadedName
            || (_city.Text ?? string.Empty) != _loadedCity
            || (_phone.Text ?? string.Empty) != _loadedPhone
            || (_email.Text ?? string.Empty) != _loadedEmail
            || (_contact.Text ?? string.Empty) != _loadedContact
            || (_active.IsChecked ?? false) != _loadedActive;
    }
    private async Task SaveOfficeAsync()
    {
        // The name is trimmed first, so a name of only spaces is rejected here with a status
        // message and nothing is saved.
        var name = _name.Text?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(name))
        {
            PublishMessage("İcra dairesi adı zorunludur.");
            return;
        }

        var id = await DataService.SaveEnforcementOfficeAsync(
            _selectedOfficeId,
            name,
            _city.Text?.Trim() ?? string.Empty,
            _phone.Text?.Trim() ?? string.Empty,
            _email.Text?.Trim() ?? string.Empty,
            _contact.Text?.Trim() ?? string.Empty,
            _active.IsChecked ?? false);
        // The reload selects the first row, and the next line moves the selection to the office ID
        // the service returned. That runs SelectionChanged again and refreshes the snapshot, so
        // the form is no longer dirty.
        await LoadOfficesAsync();
        SelectOfficeInGrid(id);
        PublishMessage("İcra dairesi kaydedildi.");
    }
    private async Task DeleteOfficeAsync()
    {
        var id = SelectedId(_officeGrid);
        if (id is null)
        {
            PublishMessage("Silmek için bir daire seçiniz.");
            return;
        }
        // Offices still referenced by deduction cases are never deleted. The user gets both a
        // status message and a warning dialog.
        if (await DataService.CountDeductionCasesForOfficeAsync(id.Value) > 0)
        {
            PublishMessage("Bu icra dairesine bağlı kesinti dosyaları var, silinemez.");
            ShowWarning("Bu icra dairesine bağlı kesinti dosyaları var, silinemez.", "Uyarı");
            return;
        }
        if (!ConfirmDelete("Seçili icra dairesini silmek istiyor musunuz? Bağlı bankalar da erişilemez hale gelir."))
            return;
        // Soft delete by table name. The office's bank rows are not touched, which is why the
        // confirmation text warns about them.
        await DataService.SoftDeleteAsync("ATA_T_ICRADAIRESI_KESTAKIP", id.Value);
        await LoadOfficesAsync();
        PublishMessage("İcra dairesi silindi.");
    }
    private async Task LoadBanksAsync()
    {
        if (_selectedOfficeId is not int id)
        {
            _bankGrid.ItemsSource = null;
            return;
        }
        var table = await DataService.GetEnforcementOfficeBanksAsync(id);
        // Drops results from an outdated request. If the user picks office 3 and then office 5
        // before office 3's banks arrive, _selectedOfficeId is 5 and office 3's table is
        // discarded.
        if (_selectedOfficeId != id)
            return;
        BindGrid(_bankGrid, table, null);
    }
    private async Task AddOrEditBankAsync(int? bankId)
    {
        if (_selectedOfficeId is not int officeId)
            return;
        // The dialog gets the full office list together with the current office ID. The save uses
        // the office ID the dialog returns, which can differ from officeId.
        var offices = await DataService.GetEnforcementOfficesAsync();
        // For an add, no row is passed, so the dialog opens empty. For an edit, the selected bank
        // row goes in to prefill it.
        var row = bankId is null ? null : _bankGrid.SelectedItem as DataRowView;
        var dialog = new BankAccountDialog(offices, row, officeId) { Owner = Window.GetWindow(this) };
        // Only an accepted dialog returns true. Cancelling or closing it saves nothing.
        if (dialog.ShowDialog() != true)
            return;
        await DataService.SaveBankAsync(bankId, dialog.OfficeId, dialog.BankTitle, dialog.Iban, dialog.AccountNumber, dialog.Active);
        // Reloads the banks for whichever office is current now; the stale check inside
        // LoadBanksAsync covers a selection change made while saving.
        await LoadBanksAsync();
        PublishMessage("Banka kaydedildi.");
    }
    private async Task DeleteBankAsync()
    {
        var id = SelectedId(_bankGrid);
        if (id is null)
        {
            PublishMessage("Silmek için bir banka seçiniz.");
            return;
        }
        // Same rule as for offices: a bank referenced by deduction cases is blocked from deletion,
        // and the user gets both notices.
        if (await DataService.CountDeductionCasesForBankAsync(id.Value) > 0)
        {
            PublishMessage("Bu bankaya bağlı kesinti dosyaları var, silinemez.");
            ShowWarning("Bu bankaya bağlı kesinti dosyaları var, silinemez.", "Uyarı");
            return;
        }
        if (!ConfirmDelete("Seçili banka hesabını silmek istiyor musunuz?"))
            return;
        await DataService.SoftDeleteAsync("ATA_T_ICRADAIRESIBANKA_KESTAKIP", id.Value);
        await LoadBanksAsync();
        PublishMessage("Banka silindi.");
    }
    /// <summary>
    /// SetResourceReference binds each brush dynamically, so the fields pick up a different theme
    /// brush when the named resource changes at runtime.
    /// </summary>
    private static void ApplyBrushes(Control control)
    {
        control.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
        control.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        control.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");
    }
}
