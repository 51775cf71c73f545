/*
 * Shows employees in a grid with workplace, KYK, active/passive and leaving-status filters, a
 * search box and a resizable summary panel for the selected row. When the page loads, LoadAsync
 * fetches a DataTable, binds it, rebuilds the workplace list and reapplies the current filters.
 * Every filter change turns all the controls into one RowFilter expression on the grid's DataView.
 * The sync button asks for confirmation, runs the ERP sync behind a busy overlay, records the
 * outcome in the sync history and then reloads.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Data;
using Calritix.Platform.MessageBox.Ui;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Windows.Tools.Controls;

namespace Calritix.Ded.Desktop.Modules.Pages;

public sealed class EmployeesPage : ModulePageBase
{
    /// <summary>
    /// Sentinel first item of the workplace combo meaning "no workplace filter"; it is compared by
    /// value wherever the selection is read.
    /// </summary>
    const string TumIsyerleri = "Tüm İşyerleri";

    readonly SfDataGrid _grid = WhiteGrid();
    readonly TextBox _searchBox = SearchBox();
    readonly ComboBoxAdv _isyeriFilter = FilterCombo(220);
    readonly ComboBoxAdv _kykFilter = FilterCombo(110);
    readonly ComboBoxAdv _aktifPasifFilter = FilterCombo(110);
    readonly ComboBoxAdv _ayrilisDurumuFilter = FilterCombo(120);
    readonly BusyOverlay _overlay = new();
    readonly StackPanel _summaryContent = new();
    /// <summary>
    /// Unfiltered table from the last successful load, null until then; it only feeds the workplace
    /// list, since filtering works on the grid's view.
    /// </summary>
    DataTable? _allData;
    /// <summary>
    /// Set while the workplace combo is rebuilt so the SelectionChanged events raised by Clear, Add
    /// and SelectedItem don't run ApplyFilters halfway through.
    /// </summary>
    bool _suppressFilterEvents;

    public EmployeesPage(KestakipDataService ds, Action<string> pub) : base(ds, pub)
    {
        var syncButton = ActionButton("↻", "Senkronize Et");
        syncButton.Click += async (_, _) => await RunSyncAsync();

        // AdSoyad zaten ayrı bir sütunda var; ADI/SOYADI ve Kaynak grid'de gizleniyor,
        // arama yine de ADI/SOYADI'nı görüyor.
        _grid.AutoGeneratingColumn += (_, e) =>
        {
            if (e.Column.MappingName is "ADI" or "SOYADI" or "Kaynak")
                e.Column.IsHidden = true;
        };

        // ApplyFilters reads these combos by SelectedIndex, so the item order (0 = all, 1, 2)
        // defines what each choice filters.
        _kykFilter.Items.Add("Tümü"); _kykFilter.Items.Add("KYK'lı"); _kykFilter.Items.Add("KYK'sız");
        _kykFilter.SelectedIndex = 0;
        _aktifPasifFilter.Items.Add("Tümü"); _aktifPasifFilter.Items.Add("Aktif"); _aktifPasifFilter.Items.Add("Pasif");
        _aktifPasifFilter.SelectedIndex = 0;
        _ayrilisDurumuFilter.Items.Add("Tümü"); _ayrilisDurumuFilter.Items.Add("Çalışıyor"); _ayrilisDurumuFilter.Items.Add("Ayrıldı");
        _ayrilisDurumuFilter.SelectedIndex = 0;
        _isyeriFilter.Items.Add(TumIsyerleri);
        _isyeriFilter.SelectedIndex = 0;
        // Each change rebuilds the whole RowFilter from every control, so filters always combine
        // rather than replace each other.
        _isyeriFilter.SelectionChanged += (_, _) => ApplyFilters();
        _kykFilter.SelectionChanged += (_, _) => ApplyFilters();
        _aktifPasifFilter.SelectionChanged += (_, _) => ApplyFilters();
        _ayrilisDurumuFilter.SelectionChanged += (_, _) => ApplyFilters();
        _searchBox.TextChanged += (_, _) => ApplyFilters();
        _grid.SelectionChanged += (_, _) => RefreshDetailPanel();

        // Three columns: the grid area takes the remaining width, a 5px splitter, and a 300px
        // summary panel the splitter lets the user resize.
        var table = new Grid();
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

        var left = Root();
        left.Children.Add(GridHeader(_searchBox,
            new UIElement[] { syncButton, _isyeriFilter, _kykFilter, _aktifPasifFilter, _ayrilisDurumuFilter },
            new UIElement[] { ColumnButton(_grid), PrintButton(_grid, "Personeller"), ExportButton(_grid, "Personeller"), RefreshButton(LoadAsync) }));
        Grid.SetRow(_grid, 1); left.Children.Add(_grid);
        Grid.SetColumn(left, 0); table.Children.Add(left);

        var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, ShowsPreview = true };
        splitter.SetResourceReference(Control.BackgroundProperty, "BorderBrush");
        Grid.SetColumn(splitter, 1); table.Children.Add(splitter);

        var panel = SummaryPanel("Personel Özeti", _summaryContent);
        Grid.SetColumn(panel, 2); table.Children.Add(panel);

        // The overlay shares the cell with the layout and is added after it, so when shown it
        // covers the whole page.
        Content = new Grid { Children = { table, _overlay.Build() } };
        // Loaded can fire again when the page is re-attached, which reloads the data each time.
        Loaded += async (_, _) => await LoadAsync();
        ShowEmptySummary();
    }

    /// <summary>
    /// SetResourceReference keeps the brushes tied to the theme dictionary, so they follow theme
    /// changes.
    /// </summary>
    static ComboBoxAdv FilterCombo(double minWidth)
    {
        var combo = new ComboBoxAdv
        {
            MinWidth = minWidth,
            Height = 36,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalContentAlignment = VerticalAlignment.Center,
        };
        combo.SetResourceReference(Control.BackgroundProperty, "ContentBackground");
        combo.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        combo.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
        return combo;
    }

    /// <summary>
    /// Order matters: the workplace list and filters need the new view bound first, and the summary
    /// is reset because the old selection is gone. Any failure is only published as a message and
    /// leaves the previous grid in place.
    /// </summary>
    async Task LoadAsync()
    {
        try
        {
            _allData = await DataService.GetEmployeesAsync();
            BindGrid(_grid, _allData);
            PopulateIsyeriFilterItems();
            ApplyFilters();
            ShowEmptySummary();
            PublishMessage($"Personel listesi yüklendi. {_allData.Rows.Count} kayıt.");
        }
        catch (Exception ex) { PublishMessage(ex.Message); }
    }

    void PopulateIsyeriFilterItems()
    {
        if (_allData is null || !_allData.Columns.Contains("IsyeriAdi")) return;
        // If the previously chosen workplace no longer appears after a reload, the selection falls
        // back to all workplaces.
        var previous = _isyeriFilter.SelectedItem as string ?? TumIsyerleri;
        _suppressFilterEvents = true;
        try
        {
            _isyeriFilter.Items.Clear();
            _isyeriFilter.Items.Add(TumIsyerleri);
            // Null and blank names are dropped; Distinct is case-sensitive while the sort ignores
            // case, so names differing only in case both appear.
            foreach (var name in _allData.AsEnumerable().Select(r => r["IsyeriAdi"]?.ToString() ?? string.Empty)
                .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().OrderBy(s => s, StringComparer.CurrentCultureIgnoreCase))
                _isyeriFilter.Items.Add(name);
            // Assigned while suppression is still on, so no filtering happens here; LoadAsync
            // calls ApplyFilters afterwards.
            _isyeriFilter.SelectedItem = _isyeriFilter.Items.Contains(previous) ? previous : TumIsyerleri;
        }
        finally { _suppressFilterEvents = false; }
    }

    void ApplyFilters()
    {
        // With no active filters, parts stays empty and the joined empty string clears RowFilter,
        // showing every row.
        if (_suppressFilterEvents || _grid.ItemsSource is not DataView view) return;
        var parts = new List<string>();
        // Quotes are doubled for the expression parser, e.g. Ali'nin becomes IsyeriAdi =
        // 'Ali''nin'.
        if (_isyeriFilter.SelectedItem is string isyeri && isyeri != TumIsyerleri) parts.Add($"IsyeriAdi = '{Escape(isyeri)}'");
        if (_kykFilter.SelectedIndex == 1) parts.Add("KYK = 'E'");
        else if (_kykFilter.SelectedIndex == 2) parts.Add("(KYK <> 'E' OR KYK IS NULL)");
        if (_aktifPasifFilter.SelectedIndex == 1) parts.Add("AP = 'E'");
        else if (_aktifPasifFilter.SelectedIndex == 2) parts.Add("AP = 'H'");
        // Leaving status depends only on whether a leaving date exists, independent of the AP
        // flag.
        if (_ayrilisDurumuFilter.SelectedIndex == 1) parts.Add("IstenAyrilisTarihi IS NULL");
        else if (_ayrilisDurumuFilter.SelectedIndex == 2) parts.Add("IstenAyrilisTarihi IS NOT NULL");
        if (!string.IsNullOrWhiteSpace(_searchBox.Text))
        {
            // Quotes are doubled first, then wildcards are bracketed; searching 50% gives LIKE
            // '%50[%]%', which matches a literal percent sign.
            var safe = EscapeLike(Escape(_searchBox.Text.Trim()));
            // Search also covers ADI and SOYADI, even though those columns are hidden in the grid.
            parts.Add($"(TC LIKE '%{safe}%' OR AdSoyad LIKE '%{safe}%' OR ADI LIKE '%{safe}%' OR SOYADI LIKE '%{safe}%')");
        }
        view.RowFilter = string.Join(" AND ", parts);
    }

    static string Escape(string s) => s.Replace("'", "''");

    /// <summary>
    /// In DataColumn LIKE, '*' and '%' are wildcards, and brackets are the escape syntax, so all
    /// four are wrapped to be read literally.
    /// </summary>
    static string EscapeLike(string s) =>
        string.Concat(s.Select(ch => ch is '*' or '%' or '[' or ']' ? $"[{ch}]" : ch.ToString()));

    void RefreshDetailPanel()
    {
        // No selection, or an item that isn't a DataRowView, shows the placeholder instead.
        if (_grid.SelectedItem is not DataRowView rowView) { ShowEmptySummary(); return; }
        ShowPersonelSummary(rowView.Row);
    }

    void ShowEmptySummary()
    {
        _summaryContent.Children.Clear();
        AddSummaryLine(_summaryContent, "Durum", "Bir personel seçiniz.");
    }

    void ShowPersonelSummary(DataRow row)
    {
        _summaryContent.Children.Clear();
        // A missing AP column, or any value other than E or H, displays "-".
        var ap = row.Table.Columns.Contains("AP") ? row["AP"]?.ToString() : null;
        var apText = ap == "E" ? "Aktif" : ap == "H" ? "İşten Ayrılmış (ERP)" : "-";
        // AdSoyad and TC are read without ColumnOrDash, so the row must contain both columns.
        AddSummaryLine(_summaryContent, "Ad Soyad", row["AdSoyad"], emphasize: true);
        AddSummaryLine(_summaryContent, "TC", row["TC"], emphasize: true);
        AddSummaryLine(_summaryContent, "Sicil No", ColumnOrDash(row, "SICILNO"));
        AddSummaryLine(_summaryContent, "İşyeri", ColumnOrDash(row, "IsyeriAdi"));
        AddSummaryLine(_summaryContent, "İşyeri Kodu", ColumnOrDash(row, "ISYERI"));
        // Only the exact string "E" shows "Var"; a missing column or DBNull becomes "-" and
        // therefore shows "Yok".
        AddSummaryLine(_summaryContent, "KYK", ColumnOrDash(row, "KYK") is "E" ? "Var" : "Yok");
        AddSummaryLine(_summaryContent, "Aktif/Pasif (ERP)", apText, emphasize: true);
        AddSummaryLine(_summaryContent, "İşe Giriş Tarihi", ColumnOrDash(row, "IseGirisTarihi"));
        AddSummaryLine(_summaryContent, "İşten Ayrılış Tarihi", ColumnOrDash(row, "IstenAyrilisTarihi"), emphasize: true);
        AddSummaryLine(_summaryContent, "Kaynak", ColumnOrDash(row, "Kaynak"));
    }

    /// <summary>
    /// Returns the raw cell value; only a missing column or DBNull gives "-".
    /// </summary>
    static object ColumnOrDash(DataRow row, string column) =>
        !row.Table.Columns.Contains(column) || row[column] == DBNull.Value ? "-" : row[column];

    async Task RunSyncAsync()
    {
        // No is the default button, and any answer other than Yes cancels the sync.
        if (AppMessageBox.Show("O an bağlı ERP'den güncel personel ad/soyad/aktif-pasif bilgisi çekilip senkronize edilsin mi?", "Personel Senkronizasyonu",
            MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // The same start time goes into both the success and the error history records.
        var start = DateTime.Now;
        _overlay.Show("Personel bilgileri ERP'den\nsenkronize ediliyor...\nLütfen bekleyiniz.....");
        // If saving the success record throws, control moves to the catch below, which logs a
        // failure record with count 0. The overlay is hidden in every case.
        try
        {
            var count = await DataService.SyncPersonelFromErpAsync();
            await DataService.SaveSyncHistoryAsync(Environment.UserName, start, DateTime.Now, "Başarılı",
                "Personel listesi (ad/soyad/aktif-pasif) ERP'den senkronize edildi.", count);
            PublishMessage($"Senkronizasyon tamamlandı. {count} personel güncellendi.");
        }
        catch (Exception ex)
        {
            // A failure while recording the error is swallowed so the original sync error still
            // gets published.
            try { await DataService.SaveSyncHistoryAsync(Environment.UserName, start, DateTime.Now, "Hata", ex.Message, 0); }
            catch (Exception) { }
            PublishMessage($"Senkronizasyon hatası: {ex.Message}");
        }
        finally { _overlay.Hide(); }

        // Reloads after the overlay is hidden, whether the sync succeeded or failed.
        await LoadAsync();
    }
}
