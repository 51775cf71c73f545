/*
 * Lists sync history in a searchable grid and lets the user start an ERP personnel sync by hand.
 * RunSyncAsync asks for confirmation, shows a busy overlay and runs the sync. It then writes a
 * history row for either success or failure, hides the overlay and reloads the grid so the new row
 * appears. LoadAsync runs on Loaded and from the refresh button.
 */
using Calritix.Platform.MessageBox.Ui;
using Calritix.Ded.Desktop.Data;
using Syncfusion.Windows.Tools.Controls;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Ded.Desktop.Modules.Pages;

/// <summary>"Senkronizasyon Geçmişi" sayfası: ERP'den elle personel (ad/soyad/aktif) senkronizasyonu.</summary>
public sealed class ManualSyncPage : ModulePageBase
{
    private readonly Syncfusion.UI.Xaml.Grid.SfDataGrid _grid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();
    private readonly BusyOverlay _overlay = new();

    public ManualSyncPage(KestakipDataService ds, Action<string> pub) : base(ds, pub)
    {
        var run = ActionButton("↻", "Senkronize Et");
        run.Click += async (_, _) => await RunSyncAsync();

        var root = Root();
        root.Children.Add(GridHeader(_searchBox,
            leftButtons: new[] { run },
            rightButtons: new[]
            {
                ColumnButton(_grid),
                PrintButton(_grid, "SenkronizasyonGecmisi"),
                ExportButton(_grid, "SenkronizasyonGecmisi"),
                RefreshButton(LoadAsync)
            }));
        Grid.SetRow(_grid, 1);
        root.Children.Add(_grid);
        // The overlay element is added to the root last, so it draws above the grid when shown.
        root.Children.Add(_overlay.Build());
        Content = root;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        BindGrid(_grid, await DataService.GetSyncHistoryAsync(), _searchBox);
        PublishMessage("Senkronizasyon geçmişi yüklendi.");
    }

    private async Task RunSyncAsync()
    {
        // The default result is No, so anything other than an explicit Yes cancels.
        if (AppMessageBox.Show("ERP personel verileri şimdi senkronize edilsin mi?", "Manuel Senkronizasyon",
                MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;

        // The start time is taken before the sync and stored, with the end time, in both the
        // success and the failure history rows.
        var start = DateTime.Now;
        _overlay.Show("Personel bilgileri ERP'den\nsenkronize ediliyor...\nLütfen bekleyiniz.....");
        try
        {
            var count = await DataService.SyncPersonelFromErpAsync();
            await DataService.SaveSyncHistoryAsync(Environment.UserName, start, DateTime.Now, "Başarılı",
                "ERP personel listesi (ad/soyad/aktif-pasif) senkronize edildi.", count);
            PublishMessage($"Senkronizasyon tamamlandı. Güncellenen personel: {count}");
        }
        catch (Exception ex)
        {
            // A failure is recorded with zero updated personnel and the exception message, and the
            // exception is not rethrown.
            await DataService.SaveSyncHistoryAsync(Environment.UserName, start, DateTime.Now, "Hata", ex.Message, 0);
            PublishMessage("Senkronizasyon hatası: " + ex.Message);
        }
        finally
        {
            // The finally block hides the overlay even if writing the failure history row throws.
            _overlay.Hide();
        }
        // The reload runs after either outcome, so the history row just written is listed.
        await LoadAsync();
    }
}
