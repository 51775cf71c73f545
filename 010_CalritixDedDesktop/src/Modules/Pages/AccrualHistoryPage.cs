/*
 * Shows accrual periods in a left grid and, for the selected period, a payment-list preview in a
 * right grid. It also offers actions to export that list to Excel, generate ERP files, open an ERP
 * comparison report and delete the period. The history grid's selection drives everything: the
 * SelectionChanged handler enables the actions and reloads the preview from the row's Yil and Ay
 * columns. Each action re-reads the current selection instead of caching it. Data comes from the
 * base-class DataService, except ERP file generation, which goes through the injected
 * AccrualService. The history loads on the Loaded event, from the refresh button and again after a
 * delete.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Data;
using Calritix.Ded.Desktop.Modules.Dialogs;
using Calritix.Ded.Desktop.Security;
using Syncfusion.UI.Xaml.Grid;

namespace Calritix.Ded.Desktop.Modules.Pages;

public sealed class AccrualHistoryPage : ModulePageBase
{
    private readonly AccrualService _accrualService;
    /// <summary>
    /// Both grids share OnAutoGeneratingColumn, so a numeric column named Toplam gets the same
    /// number format in either grid.
    /// </summary>
    private readonly SfDataGrid _grid = WhiteGrid();
    private readonly SfDataGrid _previewGrid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();
    private readonly TextBox _previewSearchBox = SearchBox();

    public AccrualHistoryPage(
        KestakipDataService ds,
        AccrualService accrualService,
        Action<string> pub)
        : base(ds, pub)
    {
        _accrualService = accrualService;
        _grid.AutoGeneratingColumn += OnAutoGeneratingColumn;
        _previewGrid.AutoGeneratingColumn += OnAutoGeneratingColumn;

        // Each menu entry awaits a method that catches and reports its own failures inside its try
        // block.
        var exportDropDown = DropDownButton("⇩", "Dışa Aktar",
            ("⇩", "Ödeme Listesi Excel", async (_, _) => await PaymentExportAsync()),
            ("⇩", "ERP Dosyalarını Aktar", async (_, _) => await ErpExportAsync()),
            ("⌕", "ERP Karşılaştırma Raporu", async (_, _) => await ShowComparisonAsync())
        );
        var delPeriod = ActionButton("×", "Dönemi Sil");
        // DeletePeriodAsync has no try of its own, so this handler is where its failures,
        // including a DateTime constructor exception, become a status message.
        delPeriod.Click += async (_, _) =>
        {
            try { await DeletePeriodAsync(); }
            catch (Exception ex) { PublishMessage($"Dönem silme hatası: {ex.Message}"); }
        };

        var layout = Root();
        layout.Children.Add(GridHeader(_searchBox,
            new UIElement[] { exportDropDown, delPeriod },
            new UIElement[] { ColumnButton(_grid), PrintButton(_grid, "HakedisGecmisleri"), ExportButton(_grid, "HakedisGecmisleri"), RefreshButton(LoadAsync) }));

        // The history grid gets 4 star parts, the splitter a fixed 5-pixel track and the preview 6
        // star parts. At 1005 pixels wide, the grids start at 400 and 600.
        var splitLayout = new Grid();
        splitLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(4, GridUnitType.Star) });
        splitLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(5) });
        splitLayout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6, GridUnitType.Star) });
        Grid.SetColumn(_grid, 0);
        splitLayout.Children.Add(_grid);
        // Centered in its 5-pixel column and stretched vertically, so dragging it redistributes
        // width between the two star columns.
        var splitter = new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Stretch };
        splitter.SetResourceReference(BackgroundProperty, "BorderBrush");
        Grid.SetColumn(splitter, 1);
        splitLayout.Children.Add(splitter);

        var payPanel = new DockPanel();
        var payLabel = new TextBlock { Text = "Ödeme Listesi Önizlemesi", FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
        payLabel.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        var btnPreviewExport = ActionButton("⇩", "Excel Aktar");
        btnPreviewExport.IsEnabled = false;
        btnPreviewExport.Click += async (_, _) => await PaymentExportAsync();
        var previewToolbar = Toolbar(btnPreviewExport);
        // LastChildFill is false so the label keeps its natural width instead of stretching toward
        // the toolbar.
        var previewHeader = new DockPanel { Height = 42, LastChildFill = false };
        previewHeader.SetResourceReference(System.Windows.Controls.Panel.BackgroundProperty, "HeaderBackgroundBrush");
        // The toolbar is added before the label and docked right, so it claims its space first.
        DockPanel.SetDock(previewToolbar, Dock.Right);
        previewHeader.Children.Add(previewToolbar);
        DockPanel.SetDock(payLabel, Dock.Left);
        previewHeader.Children.Add(payLabel);
        // The header docks top, and the preview grid, added last with the DockPanel's default fill
        // behaviour, takes the remaining space.
        DockPanel.SetDock(previewHeader, Dock.Top);
        payPanel.Children.Add(previewHeader);
        payPanel.Children.Add(_previewGrid);
        Grid.SetColumn(payPanel, 2);
        splitLayout.Children.Add(payPanel);

        Grid.SetRow(splitLayout, 1);
        layout.Children.Add(splitLayout);
        Content = layout;

        // Both start disabled; the SelectionChanged handler below is the only place that enables
        // them.
        exportDropDown.IsEnabled = false;
        delPeriod.IsEnabled = false;
        // The actions are enabled for any non-null selection. The preview reloads only when the
        // item is a DataRowView with non-blank Yil and Ay. Otherwise a DataRowView with a blank
        // value leaves the previous preview in place.
        _grid.SelectionChanged += async (_, _) =>
        {
            var sel = _grid.SelectedItem != null;
            exportDropDown.IsEnabled = sel;
            delPeriod.IsEnabled = sel;
            btnPreviewExport.IsEnabled = sel;
            if (_grid.SelectedItem is DataRowView row)
            {
                var year = row["Yil"]?.ToString() ?? string.Empty;
                var month = row["Ay"]?.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(year) && !string.IsNullOrWhiteSpace(month))
                {
                    try
                    {
                        var preview = await DataService.GetOdemeListesiAsync(year, month);
                        BindGrid(_previewGrid, preview, _previewSearchBox);
                    }
                    catch (Exception ex) { PublishMessage($"Önizleme yüklenemedi: {ex.Message}"); }
                }
            }
            else
            {
                // A cleared or non-row selection empties the preview so it never shows a period
                // that is no longer selected.
                _previewGrid.ItemsSource = null;
            }
        };
        // Loading waits until the page is in the visual tree, and it runs again each time Loaded
        // fires.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // Rebinding the history grid with its search box is shared by the Loaded event, the
            // refresh button and the post-delete reload.
            BindGrid(_grid, await DataService.GetAccrualHistoryAsync(), _searchBox);
            PublishMessage("Hakediş geçmişleri yüklendi.");
        }
        catch (Exception ex) { PublishMessage($"Hakediş geçmişleri yüklenemedi: {ex.Message}"); }
    }

    private static void OnAutoGeneratingColumn(object? sender, AutoGeneratingColumnArgs e)
    {
        // Only a numeric column named Toplam is changed. For example, 1234567.5 displays as
        // 1.234.567,50; every other column keeps its default format.
        if (e.Column.MappingName == "Toplam" && e.Column is GridNumericColumn numericColumn)
        {
            numericColumn.NumberDecimalDigits = 2;
            numericColumn.NumberDecimalSeparator = ",";
            numericColumn.NumberGroupSeparator = ".";
            numericColumn.NumberGroupSizes = new System.Windows.Media.Int32Collection { 3 };
        }
    }

    private async Task PaymentExportAsync()
    {
        if (_grid.SelectedItem is not DataRowView row)
        {
            PublishMessage("Ödeme listesi için bir dönem seçiniz.");
            return;
        }

        var year = row["Yil"]?.ToString() ?? string.Empty;
        var month = row["Ay"]?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(year) || string.IsNullOrWhiteSpace(month))
        {
            PublishMessage("Seçili dönemin yıl/ay bilgisi okunamadı.");
            return;
        }

        try
        {
            PublishMessage($"Ödeme listesi hazırlanıyor... {year}/{month}");
            // The list is fetched again rather than taken from the preview grid, so the export
            // reflects current data even if the preview failed to load.
            var table = await DataService.GetOdemeListesiAsync(year, month);
            // An empty list stops here, before the save dialog is shown.
            if (table.Rows.Count == 0)
            {
                PublishMessage("Ödeme listesi boş.");
                return;
            }

            var settings = new ApplicationSettingsStore().Read();
            // Falls back to a fixed title when no activation company name is stored.
            var companyName = !string.IsNullOrWhiteSpace(settings.ActivationCompanyName) ? settings.ActivationCompanyName : "Calritix Kesinti Takip";
            // The HHmm suffix keeps files for the same period exported in different minutes from
            // sharing a default name.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Ödeme Listesi Kaydet",
                Filter = "Excel Dosyası (*.xlsx)|*.xlsx",
                FileName = $"OdemeListesi-{year}{month}-{DateTime.Now:HHmm}.xlsx"
            };
            // Cancelling the dialog returns without a status message.
            if (dialog.ShowDialog() != true)
                return;

            await DataService.ExportOdemeListesiAsync(table, dialog.FileName, companyName, year, month);
            PublishMessage($"Ödeme listesi oluşturuldu: {System.IO.Path.GetFileName(dialog.FileName)}");

            if (Calritix.Platform.MessageBox.Ui.AppMessageBox.Show(
                    "Ödeme listesi oluşturuldu. Excel'de açılsın mı?",
                    "Ödeme Listesi", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information, MessageBoxResult.Yes) == MessageBoxResult.Yes)
            {
                // UseShellExecute lets Windows open the .xlsx in whatever application is
                // associated with it.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(dialog.FileName) { UseShellExecute = true });
            }
        }
        catch (Exception ex) { PublishMessage($"Ödeme listesi hatası: {ex.Message}"); }
    }

    private async Task ShowComparisonAsync()
    {
        if (_grid.SelectedItem is not DataRowView row)
        {
            PublishMessage("Karşılaştırma raporu için bir dönem seçiniz.");
            return;
        }

        var year = row["Yil"]?.ToString() ?? string.Empty;
        var month = row["Ay"]?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(year) || string.IsNullOrWhiteSpace(month))
        {
            PublishMessage("Seçili dönemin yıl/ay bilgisi okunamadı.");
            return;
        }

        try
        {
            PublishMessage($"Karşılaştırma raporu yükleniyor... {year}/{month}");
            var report = await DataService.GetErpComparisonReportAsync(year, month);
            // The dialog is owned by this page's window but shown modelessly, so the page stays
            // usable while the report is open.
            var dialog = new ErpComparisonDialog(report, year, month);
            dialog.Owner = Window.GetWindow(this);
            dialog.Show();
            PublishMessage($"Karşılaştırma raporu açıldı. {report.Rows.Count} kayıt.");
        }
        catch (Exception ex) { PublishMessage($"Karşılaştırma raporu hatası: {ex.Message}"); }
    }

    private async Task ErpExportAsync()
    {
        if (_grid.SelectedItem is not DataRowView row)
        {
            PublishMessage("ERP dosyası oluşturmak için bir dönem seçiniz.");
            return;
        }

        var year = row["Yil"]?.ToString() ?? string.Empty;
        var month = row["Ay"]?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(year) || string.IsNullOrWhiteSpace(month))
        {
            PublishMessage("Seçili dönemin yıl/ay bilgisi okunamadı.");
            return;
        }

        try
        {
            var appSettings = new ApplicationSettingsStore().Read();
            // The path puts the month before the year. It is used only for messages and the
            // open-folder prompt, since the export call receives just year and month.
            var outputDir = System.IO.Path.Combine(appSettings.DocumentStoragePath, "DonemCikti", $"{month}{year}");

            PublishMessage($"ERP dosyaları oluşturuluyor... {year}/{month}");
            await _accrualService.ExportPayrollFilesAsync(year, month);
            PublishMessage($"ERP dosyaları oluşturuldu: {outputDir}");

            if (Calritix.Platform.MessageBox.Ui.AppMessageBox.Show(
                    $"ERP dosyaları şu klasöre aktarıldı:\n\n{outputDir}\n\nKlasör açılsın mı?",
                    "ERP Dosyaları", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Information, MessageBoxResult.Yes) == MessageBoxResult.Yes
                && System.IO.Directory.Exists(outputDir))
            {
                System.Diagnostics.Process.Start("explorer.exe", outputDir);
            }
        }
        catch (Exception ex) { PublishMessage($"ERP export hatası: {ex.Message}"); }
    }

    private async Task DeletePeriodAsync()
    {
        // Both a row and an id from SelectedId are required; either missing produces the same
        // prompt.
        if (_grid.SelectedItem is not DataRowView row || SelectedId(_grid) is not { } id)
        {
            PublishMessage("Silmek için bir hakediş dönemi seçiniz.");
            return;
        }

        // Declining the confirmation returns silently.
        if (!ConfirmDelete("Seçili hakediş dönemini hesaplama kayıtlarıyla birlikte silmek istiyor musunuz?"))
        {
            return;
        }

        // Unlike the export methods, this checks for the column first, so a missing Yil or Ay
        // yields an empty string instead of throwing.
        var year = row.Row.Table.Columns.Contains("Yil") ? row["Yil"]?.ToString() ?? "" : "";
        var month = row.Row.Table.Columns.Contains("Ay") ? row["Ay"]?.ToString() ?? "" : "";
        // When year or month does not parse as an integer, the age check is skipped entirely and
        // the delete goes ahead. A parsed month outside 1–12 makes the DateTime constructor throw,
        // and the click handler catches and reports it.
        if (int.TryParse(year, out var selectedYear) && int.TryParse(month, out var selectedMonth))
        {
            var selectedPeriodStart = new DateTime(selectedYear, selectedMonth, 1);
            // If today is the 15th, the cutoff is the 15th three months back. The period starting
            // on the 1st of that month is refused, while the next month's period is allowed.
            var minimumPeriodStart = DateTime.Today.AddMonths(-3);
            if (selectedPeriodStart < minimumPeriodStart)
            {
                PublishMessage("Geçmiş dönem silinemez.");
                ShowWarning("Geçmiş dönem silinemez.", "Uyarı");
                return;
            }
        }

        // Year and month go through as read, even when they did not parse. The history is then
        // reloaded so the deleted period disappears.
        await DataService.DeleteAccrualPeriodAsync(id, year, month);
        await LoadAsync();
        PublishMessage("Hakediş dönemi hesaplama dahil silindi.");
    }
}
