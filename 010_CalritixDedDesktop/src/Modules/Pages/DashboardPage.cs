/*
 * Builds a dashboard page that, on load or on a refresh click, reads deduction cases and accrual
 * history from the data service and rebuilds four summary cards and a detail table. LoadAsync adds
 * up the debt, paid and remaining amount columns over every case row, and takes the first history
 * row for the period section. It also reads a settings flag to choose the calculation-mode card.
 * Both panels are cleared before being refilled, and any exception is passed to the
 * publish-message callback instead of propagating.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Calritix.Ded.Desktop.Data;
using Calritix.Ded.Desktop.Security;

namespace Calritix.Ded.Desktop.Modules.Pages;

public sealed class DashboardPage : ModulePageBase
{
    private readonly ApplicationSettingsStore _settingsStore;
    private readonly UniformGrid _cardPanel;
    private readonly StackPanel _periodPanel;

    public DashboardPage(KestakipDataService dataService, Action<string> publishMessage)
        : base(dataService, publishMessage)
    {
        _settingsStore = new ApplicationSettingsStore();
        // Four columns match the four cards LoadAsync adds, so the cards share one row at equal
        // widths.
        _cardPanel = new UniformGrid { Columns = 4, Margin = new Thickness(0, 0, 0, 24) };
        _periodPanel = new StackPanel();

        var refresh = ActionButton("↻", "Yenile");
        refresh.Click += async (_, _) => await LoadAsync();

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Margin = new Thickness(24),
                Children =
                {
                    Toolbar(refresh),
                    _cardPanel,
                    SectionTitle("Son Dönem Özeti"),
                    _periodPanel
                }
            }
        };

        // Loaded can fire again when the page is re-attached to the visual tree, and each firing
        // reloads. The Clear calls in LoadAsync keep the panels from duplicating content.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var cases = await DataService.GetDeductionCasesAsync();
            // The DataTable filter counts only rows whose Aktif column is true, while toplam also
            // counts inactive rows.
            var aktif = cases.Select("Aktif = True").Length;
            var toplam = cases.Rows.Count;

            decimal toplamBorc = 0, toplamOdenen = 0, toplamKalan = 0;
            foreach (DataRow r in cases.Rows)
            {
                // A DBNull cell counts as zero rather than throwing. For example, BorcTutar values
                // 100, DBNull and 50.5 give 150.5.
                toplamBorc += r["BorcTutar"] == DBNull.Value ? 0 : Convert.ToDecimal(r["BorcTutar"], System.Globalization.CultureInfo.InvariantCulture);
                toplamOdenen += r["OdenenTutar"] == DBNull.Value ? 0 : Convert.ToDecimal(r["OdenenTutar"], System.Globalization.CultureInfo.InvariantCulture);
                toplamKalan += r["KalanTutar"] == DBNull.Value ? 0 : Convert.ToDecimal(r["KalanTutar"], System.Globalization.CultureInfo.InvariantCulture);
            }

            var history = await DataService.GetAccrualHistoryAsync();
            // These dashes are only placeholders, because with empty history the period panel
            // shows a text message instead of the table.
            var lastPeriod = "—";
            var lastTotal = "—";
            if (history.Rows.Count > 0)
            {
                var row = history.Rows[0];
                lastPeriod = $"{row["Yil"]}/{row["Ay"]}";
                // A null total shows the fixed text "0,00 TL". Otherwise N2 uses the current
                // culture, so 1234.5 shows as "1.234,50" under tr-TR.
                lastTotal = row["Toplam"] == DBNull.Value ? "0,00 TL" : $"{Convert.ToDecimal(row["Toplam"], System.Globalization.CultureInfo.InvariantCulture):N2} TL";
            }

            // Settings are read again on every load, so the mode card follows changes made since
            // the last refresh.
            var settings = _settingsStore.Read();
            var calcMode = settings.IncludeTip2InCalculation ? "TIP=2 Dahil ✓" : "TIP=2 Hariç ✗";

            // Clearing first makes each load replace the cards rather than append four more.
            _cardPanel.Children.Clear();
            _cardPanel.Children.Add(Card("Aktif Dosya", aktif.ToString(System.Globalization.CultureInfo.CurrentCulture), "#1E408A"));
            _cardPanel.Children.Add(Card("Toplam Dosya", toplam.ToString(System.Globalization.CultureInfo.CurrentCulture), "#2E75B6"));
            _cardPanel.Children.Add(Card("Toplam Kalan Borç", $"{toplamKalan:N2} TL", "#C0392B"));
            _cardPanel.Children.Add(Card("Hesaplama Modu", calcMode, settings.IncludeTip2InCalculation ? "#27AE60" : "#E67E22"));

            _periodPanel.Children.Clear();
            if (history.Rows.Count > 0)
            {
                var table = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(160) });
                table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                AddDetailRow(table, 0, "Son Dönem", lastPeriod);
                AddDetailRow(table, 1, "Toplam Kesinti", lastTotal);
                AddDetailRow(table, 2, "Toplam Borç", $"{toplamBorc:N2} TL");
                AddDetailRow(table, 3, "Toplam Ödenen", $"{toplamOdenen:N2} TL");
                AddDetailRow(table, 4, "Kalan", $"{toplamKalan:N2} TL");
                _periodPanel.Children.Add(table);
            }
            else
            {
                _periodPanel.Children.Add(new TextBlock { Text = "Henüz dönem hesaplaması yapılmamış.", Margin = new Thickness(0, 8, 0, 0) });
            }

            PublishMessage("Ana sayfa verileri yüklendi.");
        }
        catch (Exception ex)
        {
            // Only the message text is shown. If the failure happens after a panel was cleared,
            // that panel stays partly rebuilt.
            PublishMessage(ex.Message);
        }
    }

    private static Border Card(string caption, string value, string hexColor)
    {
        var color = (Color)ColorConverter.ConvertFromString(hexColor);
        var stack = new StackPanel { Margin = new Thickness(18) };
        // White at alpha 200 makes the caption slightly dimmer than the fully white value text.
        stack.Children.Add(new TextBlock { Text = caption, FontSize = 12, Foreground = new SolidColorBrush(Color.FromArgb(200, 255, 255, 255)) });
        stack.Children.Add(new TextBlock { Text = value, FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap });
        // The right margin of 12 separates adjacent cards and also applies to the last card.
        return new Border
        {
            Background = new SolidColorBrush(color),
            CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 12, 0),
            Child = stack
        };
    }

    private static void AddDetailRow(Grid grid, int row, string label, string value)
    {
        // Auto-height rows are added until the requested index exists, so calling with row 4 on an
        // empty grid creates rows 0 through 4.
        while (grid.RowDefinitions.Count <= row)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        var labelText = new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 16, 8) };
        var valueText = new TextBlock { Text = value, Margin = new Thickness(0, 0, 0, 8) };
        // The label keeps the default column 0, which is the fixed 160-wide column. The value goes
        // to column 1, which takes the remaining star width.
        Grid.SetRow(labelText, row);
        grid.Children.Add(labelText);
        Grid.SetRow(valueText, row);
        Grid.SetColumn(valueText, 1);
        grid.Children.Add(valueText);
    }

    private static TextBlock SectionTitle(string t) =>
        new() { Text = t, FontSize = 15, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
}
