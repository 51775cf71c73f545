using System.Data;
using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Data;
using Calritix.Ded.Desktop.Modules.Dialogs;
using Calritix.Ded.Desktop.Security;
using Calritix.Platform.MessageBox.Ui;
using Syncfusion.UI.Xaml.Grid;

namespace Calritix.Ded.Desktop.Modules.Pages;

/// <summary>
/// Borç hakediş hesaplama: seçilen dönem için aktif dosyaların kesintileri ERP puantajından
/// hesaplanır, önizlemede onaylanırsa dönem kapatılır (hesap kayıtları ve ödeme dekontları yazılır)
/// ve ERP aktarım dosyaları oluşturulur. Kapatılmış bir dönemin kayıtları burada listelenir.
/// </summary>
public sealed class AccrualCalculationPage : ModulePageBase
{
    private readonly AccrualService _accrualService;
    private readonly SfDataGrid _grid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();
    private readonly ComboBox _year = new() { Width = 90, Height = 34, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly ComboBox _month = new() { Width = 70, Height = 34, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly TextBox _tc = new() { Width = 130, Height = 34, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "Boş bırakılırsa tüm personel hesaplanır; TC girilirse yalnızca önizleme yapılır" };
    private readonly TextBlock _gridTitle = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 6) };
    private readonly BusyOverlay _overlay = new();

    public AccrualCalculationPage(KestakipDataService ds, AccrualService accrual, Action<string> pub) : base(ds, pub)
    {
        _accrualService = accrual;
        var today = DateTime.Today;
        _year.ItemsSource = Enumerable.Range(today.Year - 5, 7).Select(y => y.ToString()).ToList();
        _year.SelectedItem = today.Year.ToString();
        _month.ItemsSource = Enumerable.Range(1, 12).Select(m => m.ToString()).ToList();
        _month.SelectedItem = today.Month.ToString();
        foreach (var control in new Control[] { _year, _month, _tc })
        {
            control.SetResourceReference(Control.BackgroundProperty, "ControlBackgroundBrush");
            control.SetResourceReference(Control.ForegroundProperty, "PrimaryTextBrush");
            control.SetResourceReference(Control.BorderBrushProperty, "ControlBorderBrush");
        }
        _gridTitle.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryTextBrush");
        _year.SelectionChanged += async (_, _) => { if (IsLoaded) await LoadAsync(); };
        _month.SelectionChanged += async (_, _) => { if (IsLoaded) await LoadAsync(); };

        var calculate = ActionButton("↻", "Hesapla");
        calculate.Click += async (_, _) => await CalculateAsync();

        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(Caption("Yıl"));
        left.Children.Add(_year);
        left.Children.Add(Caption("Ay"));
        left.Children.Add(_month);
        left.Children.Add(Caption("TC (isteğe bağlı)"));
        left.Children.Add(_tc);
        left.Children.Add(calculate);

        var layout = Root();
        layout.Children.Add(GridHeader(_searchBox, left,
            ColumnButton(_grid), PrintButton(_grid, "HakedisHesaplama"), ExportButton(_grid, "HakedisHesaplama"), RefreshButton(LoadAsync)));
        var body = new DockPanel();
        DockPanel.SetDock(_gridTitle, Dock.Top);
        body.Children.Add(_gridTitle);
        body.Children.Add(_grid);
        Grid.SetRow(body, 1);
        layout.Children.Add(body);
        var overlay = _overlay.Build();
        Grid.SetRowSpan(overlay, 2);
        layout.Children.Add(overlay);
        Content = layout;
        Loaded += async (_, _) => await LoadAsync();
    }

    private string Year => _year.SelectedItem as string ?? DateTime.Today.Year.ToString();
    private string Month => _month.SelectedItem as string ?? DateTime.Today.Month.ToString();

    /// <summary>
    /// A closed period lists its saved headers; an open one lists the active files the calculation
    /// will work on.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            if (await IsPeriodClosedAsync(Year, Month))
            {
                BindGrid(_grid, await DataService.GetKapatilmisDonemListesiAsync(Year, Month), _searchBox);
                _gridTitle.Text = $"{Year}/{Month} dönemi kapatılmış — kaydedilen hesaplama";
            }
            else
            {
                BindGrid(_grid, await DataService.GetAccrualCalculationPreviewAsync($"{Year}-{int.Parse(Month):00}"), _searchBox);
                _gridTitle.Text = $"{Year}/{Month} dönemi açık — hesaplamaya girecek aktif dosyalar";
            }
            PublishMessage("Hesaplama dönemi yüklendi.");
        }
        catch (Exception ex)
        {
            PublishMessage("Dönem bilgisi yüklenemedi: " + ex.Message);
        }
    }

    private async Task<bool> IsPeriodClosedAsync(string year, string month)
    {
        var history = await DataService.GetAccrualHistoryAsync();
        return history.AsEnumerable().Any(r =>
            int.TryParse(r["Yil"]?.ToString(), out var y) && y == int.Parse(year) &&
            int.TryParse(r["Ay"]?.ToString(), out var m) && m == int.Parse(month));
    }

    private async Task CalculateAsync()
    {
        var year = Year;
        var month = Month;
        var tc = string.IsNullOrWhiteSpace(_tc.Text) ? null : _tc.Text.Trim();

        if (await IsPeriodClosedAsync(year, month))
        {
            ShowWarning($"{year}/{month} dönemi zaten kapatılmış. Yeniden hesaplamak için önce Hakediş Geçmişi sayfasından dönemi silin.");
            return;
        }
        if (AppMessageBox.Show($"{year}/{month} dönemi için borç hakediş hesaplaması yapılsın mı?" + (tc is null ? string.Empty : $"\n\nYalnızca TC: {tc} (önizleme; dönem kaydedilmez)"),
                "Borç Hakediş Hesaplama", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        List<AccrualBaslik> result;
        _overlay.Show("Kesintiler ERP puantajından\nhesaplanıyor...\nLütfen bekleyiniz.....");
        try
        {
            // The calculation writes the period's entitlement rows; earlier rows of an unclosed
            // attempt are removed first so they are not counted twice.
            await DataService.DeleteHakedisVerileriAsync(year, month);
            result = await _accrualService.CalculateAsync(year, month, tc);
        }
        catch (Exception ex)
        {
            _overlay.Hide();
            PublishMessage("Hesaplama hatası: " + ex.Message);
            AppMessageBox.Show("Hesaplama yapılamadı:\n\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        _overlay.Hide();

        var preview = new AccrualPreviewDialog(result, year, month) { Owner = Window.GetWindow(this) };
        // One person's lines cannot close the period for everyone: a TC calculation is a preview only.
        if (tc is not null)
            preview.btnYukle.Visibility = Visibility.Collapsed;
        preview.ShowDialog();
        if (tc is not null || !preview.IsConfirmed)
        {
            // Nothing is kept from a cancelled calculation or a TC preview.
            await DataService.DeleteHakedisVerileriAsync(year, month);
            PublishMessage(tc is null ? "Hesaplama iptal edildi; kayıt yapılmadı." : "TC önizlemesi gösterildi; dönem kaydedilmedi.");
            return;
        }

        _overlay.Show("Dönem kaydediliyor ve\nERP dosyaları oluşturuluyor...");
        try
        {
            await _accrualService.SavePeriodAsync(year, month, result);
            var outputDir = Path.Combine(new ApplicationSettingsStore().Read().DocumentStoragePath, "DonemCikti", $"{month}{year}");
            PublishMessage($"{year}/{month} dönemi kaydedildi. ERP dosyaları: {outputDir}");
            _overlay.Hide();
            if (AppMessageBox.Show($"Dönem kaydedildi ve ERP dosyaları oluşturuldu:\n\n{outputDir}\n\nKlasör açılsın mı?",
                    "Borç Hakediş Hesaplama", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No) == MessageBoxResult.Yes
                && Directory.Exists(outputDir))
                System.Diagnostics.Process.Start("explorer.exe", outputDir);
        }
        catch (Exception ex)
        {
            _overlay.Hide();
            PublishMessage("Dönem kaydedilemedi: " + ex.Message);
            AppMessageBox.Show("Dönem kaydedilemedi:\n\n" + ex.Message, "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        await LoadAsync();
    }

    private static TextBlock Caption(string text)
    {
        var caption = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
        caption.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        return caption;
    }
}
