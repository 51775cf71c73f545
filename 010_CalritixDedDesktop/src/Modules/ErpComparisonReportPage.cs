/*
 * Shows the ERP comparison report for a single month chosen from a combo box. The header holds
 * search, column chooser, print, export and refresh. The Getir and refresh buttons both run the
 * same load routine, and no load happens when the page appears. Loading shows the busy overlay and
 * fetches the report for the chosen year and month. It binds the result to the grid, filtered by
 * the search box, then publishes either a loaded message with the period or a no-data notice.
 */
using Calritix.Ded.Desktop.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Ded.Desktop.Modules;

/// <summary>
/// ERP Karşılaştırma Raporu with period filter.
/// </summary>
public sealed class ErpComparisonReportPage : ModulePageBase
{
    private readonly Syncfusion.UI.Xaml.Grid.SfDataGrid _grid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();
    private readonly ComboBox _periodBox = new() { Width = 140, Height = 32 };
    private readonly BusyOverlay _overlay = new();

    public ErpComparisonReportPage(KestakipDataService ds, Action<string> pub)
        : base(ds, pub)
    {
        SeedPeriods();
        var refreshButton = ActionButton("⌕", "Getir");
        refreshButton.Click += async (_, _) => await LoadAsync();

        var filters = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        var periodLabel = new TextBlock { Text = "Dönem", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        _periodBox.VerticalAlignment = VerticalAlignment.Center;
        _periodBox.Margin = new Thickness(0, 0, 10, 0);
        filters.Children.Add(periodLabel);
        filters.Children.Add(_periodBox);
        filters.Children.Add(refreshButton);

        var root = Root();
        root.Children.Add(GridHeader(_searchBox, filters,
            ColumnButton(_grid), PrintButton(_grid, "ErpKarsilastirmaRaporu"), ExportButton(_grid, "ErpKarsilastirmaRaporu"), RefreshButton(LoadAsync)));
        Grid.SetRow(_grid, 1);
        root.Children.Add(_grid);

        var layout = new Grid();
        layout.Children.Add(root);
        layout.Children.Add(_overlay.Build());
        Content = layout;
    }

    /// <summary>
    /// Unlike the shared helper there is no all-periods entry: fifteen months from twelve back to
    /// two ahead, with the current month selected, so LoadAsync always passes a non-null year and
    /// month.
    /// </summary>
    private void SeedPeriods()
    {
        var today = DateTime.Today;
        for (var i = -12; i <= 2; i++)
        {
            var d = today.AddMonths(i);
            _periodBox.Items.Add(d.ToString("yyyy-MM", CultureInfo.InvariantCulture));
        }
        _periodBox.SelectedItem = today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    private async Task LoadAsync()
    {
        // For "2024-03" the split gives year "2024" and month "03"; with no selection the single
        // empty part leaves the year empty, and only the month falls back to today.
        var value = _periodBox.SelectedItem?.ToString() ?? string.Empty;
        var parts = value.Split('-');
        var yil = parts.Length > 0 ? parts[0] : DateTime.Today.Year.ToString();
        var ay = parts.Length > 1 ? parts[1] : DateTime.Today.Month.ToString("00");

        try
        {
            _overlay.Show($"{yil}/{ay} dönemine ait\nERP Karşılaştırma Raporu hazırlanıyor...\nLütfen bekleyiniz.....");
            var data = await DataService.GetErpComparisonReportAsync(yil, ay);
            BindGrid(_grid, data, _searchBox);
            // No rows: the overlay is hidden first so the modal notice is not covered, then the
            // method returns before the success message; finally hides the overlay again.
            if (data.Rows.Count == 0)
            {
                _overlay.Hide();
                PublishMessage($"{yil}/{ay} dönemine ait veri bulunamadı.");
                Calritix.Platform.MessageBox.Ui.AppMessageBox.Show($"{yil}/{ay} dönemine ait veri bulunamadı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            PublishMessage($"ERP karşılaştırma raporu yüklendi. {yil}/{ay}");
        }
        catch (Exception ex)
        {
            // Errors are only published as a status message; the grid is left as it was if the
            // service call threw.
            PublishMessage($"Hata: {ex.Message}");
        }
        finally
        {
            _overlay.Hide();
        }
    }
}
