/*
 * Shows deduction cases in a searchable, groupable grid, with a payment-movements grid below it
 * and a summary panel on the right. LoadAsync fetches the cases and, in one query, every Tip 3
 * document row into _detailTable. When the selection changes, the summary is requested from the
 * service for the selected case, and the detail grid is filtered locally from that table by case
 * ID. Add, edit and delete open a dialog or run a stored procedure, then call LoadAsync again.
 * PassiveRowStyleSelector paints rows whose Aktif value is false with the danger banner brushes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Calritix.Ded.Desktop.Data;
using SfDataGrid = Syncfusion.UI.Xaml.Grid.SfDataGrid;
using DataRow = System.Data.DataRow;

namespace Calritix.Ded.Desktop.Modules.Pages;

public sealed class DeductionCasesPage : ModulePageBase
{
    private readonly SfDataGrid _grid = WhiteGrid();
    private readonly SfDataGrid _detailGrid;
    private readonly TextBox _searchBox = SearchBox();
    private readonly StackPanel _summaryContent = new();
    /// <summary>
    /// Holds the document rows for all cases and is replaced on each load. It starts empty, so
    /// RefreshDetailPanel clears the detail grid until the first load has finished.
    /// </summary>
    private DataTable _detailTable = new();

    public DeductionCasesPage(KestakipDataService ds, Action<string> pub) : base(ds, pub)
    {
        _detailGrid = WhiteGrid();
        _detailGrid.MaxHeight = 999;
        _detailGrid.Margin = new Thickness(0);

        var addButton    = ActionButton("+", "Yeni Dosya");
        var editButton   = ActionButton("✎", "Düzenle");
        var deleteButton = ActionButton("×", "Sil");
        addButton.Click    += async (_, _) => await EditAsync();
        // With no row selected, SelectedId yields null and the dialog opens just as it does for
        // the add button.
        editButton.Click   += async (_, _) => await EditAsync(SelectedId(_grid));
        deleteButton.Click += async (_, _) => await DeleteAsync();
        // The summary is awaited first; the detail refresh then runs synchronously from the cached
        // table without another database call.
        _grid.SelectionChanged += async (_, _) =>
        {
            await LoadSummaryAsync();
            RefreshDetailPanel();
        };
        WireDoubleClickToEdit(_grid, () => EditAsync(SelectedId(_grid)));
        _grid.RowStyleSelector = new PassiveRowStyleSelector();
        _grid.AutoGeneratingColumn += (_, e) =>
        {
            // Only the header text changes; the column still maps to Aktif, which the row style
            // selector reads.
            if (e.Column.MappingName == "Aktif") e.Column.HeaderText = "DURUM";
        };
        _grid.ShowGroupDropArea = true;
        _grid.GroupDropAreaText  = "Gruplamak için sütun başlığını buraya sürükleyin";
        _grid.AllowGrouping      = true;

        // Three columns: the case and detail area takes the remaining width, then a 5-pixel
        // splitter, then a 300-pixel summary panel.
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });

        // Rows are the toolbar at auto height, the case grid taking the remaining height, a
        // 5-pixel splitter and a 200-pixel detail grid.
        var leftPanel = new Grid();
        leftPanel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        leftPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        leftPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(5) });
        leftPanel.RowDefinitions.Add(new RowDefinition { Height = new GridLength(200) });

        var topBar = GridHeader(_searchBox,
            new UIElement[] { addButton, editButton, deleteButton },
            new UIElement[] { ColumnButton(_grid), PrintButton(_grid, "KesintiDosyalari"), ExportButton(_grid, "KesintiDosyalari"), RefreshButton(LoadAsync) });
        Grid.SetRow(topBar, 0);
        leftPanel.Children.Add(topBar);

        var caseGroupBox = new GroupBox
        {
            Header    = "Kesinti Dosyaları",
            Margin    = new Thickness(0, 4, 0, 0),
            Content   = _grid
        };
        caseGroupBox.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
        Grid.SetRow(caseGroupBox, 1);
        leftPanel.Children.Add(caseGroupBox);

        var leftSplitter = new GridSplitter
        {
            Height = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            ShowsPreview = true
        };
        leftSplitter.SetResourceReference(Control.BackgroundProperty, "BorderBrush");
        Grid.SetRow(leftSplitter, 2);
        leftPanel.Children.Add(leftSplitter);

        var detailGroup = new GroupBox
        {
            Header = "Ödeme Hareketleri",
            Margin = new Thickness(0, 0, 0, 4),
            Content = _detailGrid
        };
        Grid.SetRow(detailGroup, 3);
        leftPanel.Children.Add(detailGroup);

        Grid.SetColumn(leftPanel, 0);
        content.Children.Add(leftPanel);

        var splitter = new GridSplitter
        {
            Width = 5,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment   = VerticalAlignment.Stretch,
            Background = new SolidColorBrush(Color.FromRgb(209, 213, 219)),
            ShowsPreview = true
        };
        // This resource reference replaces the fixed colour from the initializer, so the splitter
        // follows the theme's BorderBrush.
        splitter.SetResourceReference(Control.BackgroundProperty, "BorderBrush");
        Grid.SetColumn(splitter, 1);
        content.Children.Add(splitter);

        var summaryBorder = SummaryPanel("Dosya Özeti", _summaryContent);
        Grid.SetColumn(summaryBorder, 2);
        content.Children.Add(summaryBorder);

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(content, 0);
        // Spanning both rows lets the content fill the whole page.
        Grid.SetRowSpan(content, 2);
        root.Children.Add(content);

        Content = root;
        // Loaded can fire again when the page is re-added to the visual tree, and each time it
        // reloads all data.
        Loaded += async (_, _) => await LoadAsync();
        // Shows the placeholder line before any case is selected.
        ShowEmptySummary();
    }

    private void RefreshDetailPanel()
    {
        // Clears the detail grid when nothing is selected. Otherwise the case's ID is written into
        // a DataTable filter, so ID 42 becomes "IcraDosya_ID = 42".
        if (_grid.SelectedItem is not DataRowView rowView) { _detailGrid.ItemsSource = null; return; }
        var caseId = rowView["ID"]?.ToString() ?? string.Empty;
        // An empty cache, before the first load or after a load with no matching documents, also
        // leaves the grid empty.
        if (string.IsNullOrWhiteSpace(caseId) || _detailTable.Rows.Count == 0)
        {
            _detailGrid.ItemsSource = null;
            return;
        }
        try
        {
            var rows = _detailTable.Select($"IcraDosya_ID = {caseId}");
            // CopyToDataTable throws on an empty row set, hence the length check. Copying gives
            // the grid its own table, separate from the cache.
            _detailGrid.ItemsSource = rows.Length == 0 ? null : rows.CopyToDataTable().DefaultView;
        }
        catch { _detailGrid.ItemsSource = null; }
    }

    private async Task LoadAsync()
    {
        var data = await DataService.GetDeductionCasesAsync(null, null);
        BindGrid(_grid, data, _searchBox);
        // Loads the Tip 3 rows for every case at once, newest date first, with Tutar cast to two
        // decimal places. RefreshDetailPanel then filters these rows in memory per selection.
        var detail = await DataService.QueryAsync("""
select
    doc.IcraDosya_ID,
    doc.Tarih,
    doc.[DosyaAdı]                   as DosyaAdi,
    doc.Aciklama,
    cast(doc.Tutar as decimal(18,2)) as Tutar
from dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP doc
where doc.Tip = 3
order by doc.Tarih desc
""", null);
        _detailTable = detail;
        PublishMessage("Kesinti dosyaları yüklendi.");
    }

    private async Task EditAsync(int? id = null)
    {
        var dialog = new DeductionCaseDialog(DataService, id) { Owner = Window.GetWindow(this) };
        // ShowDialog returns true only when the dialog confirms. False or null ends the call
        // without reloading or showing a message.
        if (dialog.ShowDialog() != true) return;
        await LoadAsync();
        PublishMessage("Kesinti dosyası kaydedildi.");
    }

    private async Task DeleteAsync()
    {
        var id = SelectedId(_grid);
        // Returns before any confirmation prompt when no case is selected.
        if (id is null) { PublishMessage("Silmek için bir dosya seçiniz."); return; }
        if (!ConfirmDelete("Seçili kesinti dosyasını silmek istiyor musunuz?")) return;
        // The selected ID goes to the stored procedure as the @id parameter. The list is then
        // reloaded so the deleted case disappears.
        await DataService.ExecuteAsync("exec dbo.ATA_P_DOSYA_SIL @id", new Dictionary<string, object?> { ["@id"] = id.Value });
        await LoadAsync();
        PublishMessage("Kesinti dosyası silindi.");
    }

    private async Task LoadSummaryAsync()
    {
        // The pattern unwraps the nullable ID; null shows the placeholder instead of querying.
        if (SelectedId(_grid) is not { } id) { ShowEmptySummary(); return; }
        try
        {
            var data = await DataService.GetDeductionCaseSummaryAsync(id);
            // Only the first row of the result is used; an empty result shows the placeholder.
            if (data.Rows.Count == 0) { ShowEmptySummary(); return; }
            var row = data.Rows[0];
            ShowCaseSummary(row);
        }
        catch (Exception exc)
        {
            _summaryContent.Children.Clear();
            AddSummaryLine(_summaryContent, "Hata", exc.Message);
        }
    }

    private void ShowEmptySummary()
    {
        _summaryContent.Children.Clear();
        AddSummaryLine(_summaryContent, "Durum", "Bir dosya seçiniz.");
    }

    private void ShowCaseSummary(DataRow row)
    {
        // Prefers the grid's AdSoyad and falls back to the summary's TC only when the selection is
        // not a DataRowView. A DBNull name gives an empty string and does not fall through.
        var personName = (_grid.SelectedItem as DataRowView)?["AdSoyad"]?.ToString()
                           ?? row["TC"]?.ToString()
                           ?? string.Empty;
        _summaryContent.Children.Clear();
        AddSummaryLine(_summaryContent, "Personel", personName, emphasize: true);
        AddSummaryLine(_summaryContent, "Dosya No",       row["DosyaNo"],  emphasize: true);
        // Oncelik is optional: a missing column or DBNull shows "-". Every other field is read
        // directly and must be present in the summary result.
        AddSummaryLine(_summaryContent, "Öncelik",        row.Table.Columns.Contains("Oncelik") && row["Oncelik"] != DBNull.Value ? row["Oncelik"] : "-", emphasize: true);
        AddSummaryLine(_summaryContent, "Kesinti Tipi",   row["KesintiTip"]);
        AddSummaryLine(_summaryContent, "İcra Dairesi",   row["IcraDai"]);
        AddSummaryLine(_summaryContent, "Banka",           row["Banka"]);
        AddSummaryLine(_summaryContent, "Gelen Evrak",    row["GelenEvrakAdedi"]);
        AddSummaryLine(_summaryContent, "Giden Evrak",    row["GidenEvrakAdedi"]);
        AddSummaryLine(_summaryContent, "Dekont",         row["OdemeDekontAdedi"]);
        AddSummaryLine(_summaryContent, "Borç",           row["BorcTutar"],   emphasize: true);
        AddSummaryLine(_summaryContent, "Ek Tutar",       row["EkTutar"]);
        AddSummaryLine(_summaryContent, "Ödenen",         row["OdenenTutar"]);
        AddSummaryLine(_summaryContent, "Kalan",          row["KalanTutar"],  emphasize: true);
        AddSummaryLine(_summaryContent, "Not",            row["DosyaNot"]);
    }
}

internal sealed class PassiveRowStyleSelector : StyleSelector
{
    /// <summary>
    /// Built once and shared by all instances and rows.
    /// </summary>
    private static readonly Style PassiveStyle = BuildPassiveStyle();

    private static Style BuildPassiveStyle()
    {
        var style = new Style(typeof(Syncfusion.UI.Xaml.Grid.VirtualizingCellsControl));
        // DynamicResourceExtension resolves the brushes at run time, so they follow theme resource
        // changes.
        style.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("DangerBannerBackgroundBrush")));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("DangerBannerTextBrush")));
        return style;
    }

    public override Style? SelectStyle(object? item, DependencyObject container)
    {
        // The item may be the DataRowView itself or a Syncfusion row wrapper that carries it in
        // RowData.
        var row = item as System.Data.DataRowView
               ?? (item as Syncfusion.UI.Xaml.Grid.DataRowBase)?.RowData as System.Data.DataRowView;
        // Only an explicit false gets the passive style; for example Aktif = 0 converts to false.
        // A missing column, DBNull or true returns null, which keeps the default row style.
        if (row is not null
            && row.Row.Table.Columns.Contains("Aktif")
            && row["Aktif"] != DBNull.Value
            && !Convert.ToBoolean(row["Aktif"]))
            return PassiveStyle;
        return null;
    }
}
