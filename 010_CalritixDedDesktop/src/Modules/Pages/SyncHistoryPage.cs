/*
 * Read-only view of sync history: a searchable grid with column, print, export and refresh buttons
 * but no action buttons, loaded on Loaded and on refresh.
 */
using Calritix.Ded.Desktop.Data;
using Syncfusion.Windows.Tools.Controls;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Ded.Desktop.Modules.Pages;

/// <summary>Yönetim > Senkronizasyon Geçmişi: yalnızca izleme, kayıt YOK.</summary>
public sealed class SyncHistoryPage : ModulePageBase
{
    private readonly Syncfusion.UI.Xaml.Grid.SfDataGrid _grid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();

    public SyncHistoryPage(KestakipDataService ds, Action<string> pub) : base(ds, pub)
    {
        var root = Root();
        // The empty left-button array keeps the shared header layout while offering no edit
        // actions.
        root.Children.Add(GridHeader(_searchBox,
            leftButtons: Array.Empty<SplitButtonAdv>(),
            rightButtons: new[]
            {
                ColumnButton(_grid),
                PrintButton(_grid, "SenkronizasyonGecmisi"),
                ExportButton(_grid, "SenkronizasyonGecmisi"),
                RefreshButton(LoadAsync)
            }));
        Grid.SetRow(_grid, 1);
        root.Children.Add(_grid);
        Content = root;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        BindGrid(_grid, await DataService.GetSyncHistoryAsync(), _searchBox);
        PublishMessage("Senkronizasyon geçmişi yüklendi.");
    }
}
