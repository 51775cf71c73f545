/*
 * Provides period filtering shared by two report pages, along with those pages. ReportPeriodHelper
 * fills a combo box with an all-periods entry and a fifteen-month window, then turns the selection
 * back into optional year and month strings, where null means no filter. Both pages build the same
 * layout of search box, period filter, toolbar buttons, grid and busy overlay. They load once when
 * shown and again on Getir or refresh, and differ only in the data service call and the captions.
 */
using Calritix.Ded.Desktop.Data;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Ded.Desktop.Modules;

/// <summary>
/// Report period helpers shared by report filter pages.
/// </summary>
internal static class ReportPeriodHelper
{
    /// <summary>
    /// Sentinel item meaning no period filter; Resolve compares against it ordinally, so the
    /// displayed item and this constant must stay identical.
    /// </summary>
    public const string AllPeriods = "Tümü";

    /// <summary>
    /// Populates the combo box with "Tümü" + months past 12 .. 2 future, selecting "Tümü".
    /// </summary>
    public static void Seed(ComboBox box)
    {
        // The sentinel goes first so it heads the list, followed by months from twelve back to two
        // ahead, sixteen items in all.
        box.Items.Add(AllPeriods);
        var today = DateTime.Today;
        for (var i = -12; i <= 2; i++)
        {
            var d = today.AddMonths(i);
            box.Items.Add(d.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture));
        }
        // The default selection is the sentinel, so the first automatic load fetches every period.
        box.SelectedItem = AllPeriods;
    }

    /// <summary>
    /// Resolves the selected period; yil/ay null when "Tümü".
    /// </summary>
    public static (string? yil, string? ay) Resolve(ComboBox box)
    {
        // A missing selection is treated as the sentinel and gives (null, null).
        var selected = box.SelectedItem?.ToString() ?? AllPeriods;
        if (string.Equals(selected, AllPeriods, StringComparison.Ordinal))
        {
            return (null, null);
        }

        // For example "2024-03" yields ("2024", "03"); a text without a hyphen yields the whole
        // text as year and a null month.
        var parts = selected.Split('-');
        return (parts.Length > 0 ? parts[0] : null, parts.Length > 1 ? parts[1] : null);
    }
}

/// <summary>
/// Personel Kesinti Dosyaları report.
/// </summary>
public sealed class EmployeeDeductionReportPage : ModulePageBase
{
    private readonly Syncfusion.UI.Xaml.Grid.SfDataGrid _grid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();
    private readonly ComboBox _periodBox = new() { Width = 140, Height = 32 };
    private readonly BusyOverlay _overlay = new();

    public EmployeeDeductionReportPage(KestakipDataService ds, Action<string> pub)
        : base(ds, pub)
    {
        ReportPeriodHelper.Seed(_periodBox);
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
            ColumnButton(_grid), PrintButton(_grid, "PersonelKesintiDosyalari"), ExportButton(_grid, "PersonelKesintiDosyalari"), RefreshButton(LoadAsync)));
        Grid.SetRow(_grid, 1);
        root.Children.Add(_grid);

        var layout = new Grid();
        layout.Children.Add(root);
        layout.Children.Add(_overlay.Build());
        Content = layout;
        // Loading on Loaded fills the grid on first display with the all-periods default; WPF
        // raises Loaded again whenever the page is re-attached to the visual tree.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A null year means the sentinel was chosen, so the service is called without a period.
        var (yil, ay) = ReportPeriodHelper.Resolve(_periodBox);
        try
        {
            // The overlay text names the period only when one is chosen.
            _overlay.Show(yil is null
                ? "Personel kesinti dosyaları hazırlanıyor...\nLütfen bekleyiniz....."
                : $"{yil}/{ay} dönemine ait\nPersonel Kesinti Dosyaları hazırlanıyor...\nLütfen bekleyiniz.....");
            // Year and month are passed as nullable strings, so the all-periods choice reaches the
            // service as two nulls.
            var data = await DataService.GetPersonnelTrackingCasesAsync(true, yil, ay);
            BindGrid(_grid, data, _searchBox);
            // Only a specific period raises the modal no-data notice; with all periods selected,
            // an empty grid still falls through to the loaded message. The overlay is hidden
            // before the modal and hidden again by finally.
            if (data.Rows.Count == 0 && yil is { })
            {
                _overlay.Hide();
                PublishMessage($"{yil}/{ay} dönemine ait veri bulunamadı.");
                Calritix.Platform.MessageBox.Ui.AppMessageBox.Show($"{yil}/{ay} dönemine ait veri bulunamadı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            PublishMessage("Personel kesinti dosyaları yüklendi.");
        }
        catch (Exception ex)
        {
            // If the service call throws, the grid keeps its previous contents and only a status
            // message reports the error.
            PublishMessage($"Hata: {ex.Message}");
        }
        finally
        {
            _overlay.Hide();
        }
    }
}

/// <summary>
/// Ödeme Listesi report (deduction cases filtered by period).
/// </summary>
public sealed class PaymentListReportPage : ModulePageBase
{
    private readonly Syncfusion.UI.Xaml.Grid.SfDataGrid _grid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();
    private readonly ComboBox _periodBox = new() { Width = 140, Height = 32 };
    private readonly BusyOverlay _overlay = new();

    public PaymentListReportPage(KestakipDataService ds, Action<string> pub)
        : base(ds, pub)
    {
        // Uses the same shared period seeding as the employee page, so this page also starts on
        // the all-periods entry.
        ReportPeriodHelper.Seed(_periodBox);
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
            ColumnButton(_grid), PrintButton(_grid, "OdemeListesi"), ExportButton(_grid, "OdemeListesi"), RefreshButton(LoadAsync)));
        Grid.SetRow(_grid, 1);
        root.Children.Add(_grid);

        var layout = new Grid();
        layout.Children.Add(root);
        layout.Children.Add(_overlay.Build());
        Content = layout;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Follows the same resolve, overlay, load, bind and empty-check sequence as the employee
        // page, but reads deduction cases for the chosen period.
        var (yil, ay) = ReportPeriodHelper.Resolve(_periodBox);
        try
        {
            _overlay.Show(yil is null
                ? "Ödeme listesi hazırlanıyor...\nLütfen bekleyiniz....."
                : $"{yil}/{ay} dönemine ait\nÖdeme Listesi hazırlanıyor...\nLütfen bekleyiniz.....");
            var data = await DataService.GetDeductionCasesAsync(yil, ay);
            BindGrid(_grid, data, _searchBox);
            if (data.Rows.Count == 0 && yil is { })
            {
                _overlay.Hide();
                PublishMessage($"{yil}/{ay} dönemine ait veri bulunamadı.");
                Calritix.Platform.MessageBox.Ui.AppMessageBox.Show($"{yil}/{ay} dönemine ait veri bulunamadı.", "Bilgi", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            PublishMessage("Ödeme listesi yüklendi.");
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
