/*
 * Builds a report page whose grid is filled from the ERP comparison data service call for one
 * chosen year and month. The constructor seeds a month combo box and wires the Getir button and
 * the header refresh button to the same load routine. It also stacks a busy overlay above the
 * grid. Nothing loads when the page opens; data arrives only after a button press. Each load shows
 * the overlay, binds the result to the grid with the search box as filter, and reports success, no
 * data or an error through the publish callback.
 */
using Calritix.Ded.Desktop.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Ded.Desktop.Modules;

/// <summary>
/// Kesinti Kontrol Raporu.
/// </summary>
public sealed class DeductionControlReportPage : ModulePageBase
{
    private readonly Syncfusion.UI.Xaml.Grid.SfDataGrid _grid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();
    private readonly ComboBox _periodBox = new() { Width = 140, Height = 32 };
    private readonly BusyOverlay _overlay = new();

    public DeductionControlReportPage(KestakipDataService ds, Action<string> pub)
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
            ColumnButton(_grid), PrintButton(_grid, "KesintiKontrolRaporu"), ExportButton(_grid, "KesintiKontrolRaporu"), RefreshButton(LoadAsync)));
        Grid.SetRow(_grid, 1);
        root.Children.Add(_grid);

        var layout = new Grid();
        layout.Children.Add(root);
        layout.Children.Add(_overlay.Build());
        Content = layout;
    }

    /// <summary>
    /// Adds fifteen yyyy-MM entries, from twelve months back through two months ahead. The
    /// invariant culture gives the hyphen split in LoadAsync a four-digit year and a two-digit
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
        // Selects the current month; this string matches one added in the loop because both use
        // the same format.
        _periodBox.SelectedItem = today.ToString("yyyy-MM", CultureInfo.InvariantCulture);
    }

    private async Task LoadAsync()
    {
        // With no selection the empty string splits into one empty part, so yil becomes empty
        // rather than today's year, while ay falls back to today's month.
        var value = _periodBox.SelectedItem?.ToString() ?? string.Empty;
        var parts = value.Split('-');
        var yil = parts.Length > 0 ? parts[0] : DateTime.Today.Year.ToString();
        var ay = parts.Length > 1 ? parts[1] : DateTime.Today.Month.ToString("00");

        try
        {
            _overlay.Show($"{yil}/{ay} dönemine ait\nKesinti Kontrol Raporu hazırlanıyor...\nLütfen bekleyiniz.....");
            var data = await DataService.GetErpComparisonReportAsync(yil, ay);
            BindGrid(_grid, data, _searchBox);
            // On no rows the overlay is hidden before the modal notice so it does not cover the
            // page, and the return skips the success message; finally hides it again.
            if (data.Rows.Count == 0)
            {
                _overlay.Hide();
                PublishMessage($"{yil}/{ay} dönemine ait veri bulunamadı.");
                Calritix.Platform.MessageBox.Ui.AppMessageBox.Show($"{yil}/{ay} dönemine ait veri bulunamadı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            PublishMessage($"Kesinti kontrol raporu yüklendi. {yil}/{ay}");
        }
        catch (Exception ex)
        {
            PublishMessage($"Hata: {ex.Message}");
        }
        finally
        {
            _overlay.Hide();
        }
    }
}
