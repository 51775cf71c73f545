/*
 * Lists workplace name variants and lets the user map them to a canonical workplace name. The user
 * can also remove one mapping, apply automatic suggestions, or remove every mapping. Each action
 * reads the grid selection or the cached _table and calls KestakipDataService, then runs LoadAsync
 * so the grid and _table match the stored state. A variant is identified by Kaynak, IsyeriKodu
 * (null when DBNull) and IsyeriAdi. A row counts as mapped when KanonikIsyeriAdi is not DBNull.
 * The buttons are wired in the constructor, and the first load runs on the Loaded event.
 */
using System.Data;
using System.Windows;
using System.Windows.Controls;
using Calritix.Ded.Desktop.Data;
using Calritix.Ded.Desktop.Modules.Dialogs;
using Syncfusion.UI.Xaml.Grid;
using Syncfusion.Windows.Tools.Controls;

namespace Calritix.Ded.Desktop.Modules.Pages;

public sealed class WorkplaceMappingPage : ModulePageBase
{
    private readonly SfDataGrid _grid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();
    /// <summary>
    /// This stays null until the first LoadAsync finishes. EditAsync, AutoSuggestAsync and
    /// ClearAllAsync read it for the full variant list, not only the filtered grid.
    /// </summary>
    private DataTable? _table;

    public WorkplaceMappingPage(KestakipDataService ds, Action<string> pub) : base(ds, pub)
    {
        // Extended selection lets EditAsync map several variants to one canonical name in a single
        // step.
        _grid.SelectionMode = GridSelectionMode.Extended;

        var editBtn = ActionButton("✎", "Eşleştir");
        var clearBtn = ActionButton("×", "Eşleşmeyi Kaldır");
        var autoBtn = ActionButton("⚡", "Otomatik Öner");
        var clearAllBtn = ActionButton("⌫", "Tüm Eşleşmeleri Kaldır");
        editBtn.Click += async (_, _) => await EditAsync();
        clearBtn.Click += async (_, _) => await ClearAsync();
        autoBtn.Click += async (_, _) => await AutoSuggestAsync();
        clearAllBtn.Click += async (_, _) => await ClearAllAsync();
        // Double-clicking a row runs the same EditAsync as the edit button.
        WireDoubleClickToEdit(_grid, EditAsync);

        var layout = Root();
        layout.Children.Add(GridHeader(_searchBox, new UIElement[] { editBtn, clearBtn, autoBtn, clearAllBtn }, new UIElement[] { ColumnButton(_grid), PrintButton(_grid, "IsyeriEslestirme"), ExportButton(_grid, "IsyeriEslestirme"), RefreshButton(LoadAsync) }));
        Grid.SetRow(_grid, 1);
        layout.Children.Add(_grid);
        Content = layout;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The table is replaced on every load, so code that read the old _table sees fresh data
        // only after the next LoadAsync.
        _table = await DataService.GetWorkplaceVariantsAsync();
        BindGrid(_grid, _table, _searchBox);
        PublishMessage("İşyeri varyasyonları yüklendi.");
    }

    private async Task EditAsync()
    {
        // Çoklu seçim: SelectedItems önce; yoksa tek SelectedItem'a düş.
        var rows = _grid.SelectedItems.OfType<DataRowView>().ToList();
        if (rows.Count == 0 && _grid.SelectedItem is DataRowView cur) rows.Add(cur);
        if (rows.Count == 0) { PublishMessage("Eşleştirmek için bir veya daha fazla kayıt seçiniz."); return; }

        // Önceki eşleştirme (Kanonik) değeri varsa diyaloğa gösterilir; yoksa en uzun ham ad önerilir.
        var existingCanonical = rows.Select(r => r["KanonikIsyeriAdi"] == DBNull.Value ? null : r["KanonikIsyeriAdi"]?.ToString())
            .FirstOrDefault(k => !string.IsNullOrWhiteSpace(k));
        // When no selected row is mapped yet, the longest raw name is proposed. For example, with
        // names of 7 and 11 characters the 11-character one is proposed. On a tie the first in
        // selection order wins, because OrderByDescending is stable.
        if (string.IsNullOrWhiteSpace(existingCanonical))
            existingCanonical = rows.Select(r => r["IsyeriAdi"]?.ToString() ?? string.Empty)
                .OrderByDescending(a => a.Length).FirstOrDefault() ?? string.Empty;

        // Sistemdeki mevcut canonical isimler.
        var sistemdekiIsimler = new List<string>();
        if (_table is not null)
        {
            // Every mapped row adds its canonical name, so the list can hold the same name more
            // than once.
            foreach (DataRow row in _table.Rows)
            {
                if (row["KanonikIsyeriAdi"] != DBNull.Value)
                {
                    var k = row["KanonikIsyeriAdi"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(k)) sistemdekiIsimler.Add(k);
                }
            }
        }

        var dlg = new WorkplaceCanonicalNameEditDialog(existingCanonical, sistemdekiIsimler) { Owner = Window.GetWindow(this) };
        // Cancelling the dialog writes nothing and skips the reload.
        if (dlg.ShowDialog() != true) return;

        // Seçilen her varyasyona aynı canonical değer yazılır.
        foreach (var r in rows)
        {
            var kaynak = r["Kaynak"]?.ToString() ?? string.Empty;
            var kod = r["IsyeriKodu"] == DBNull.Value ? null : r["IsyeriKodu"]?.ToString();
            var ham = r["IsyeriAdi"]?.ToString() ?? string.Empty;
            await DataService.SaveWorkplaceMappingAsync(kaynak, kod, ham, dlg.Value);
        }
        await LoadAsync();
        PublishMessage(rows.Count == 1 ? "Eşleştirme kaydedildi." : $"{rows.Count} varyasyon eşleştirildi.");
    }

    private async Task ClearAsync()
    {
        // Only SelectedItem is used, so with several rows selected only the current one is
        // cleared.
        if (_grid.SelectedItem is not DataRowView row) { PublishMessage("Kaldırmak için bir kayıt seçiniz."); return; }
        // An unmapped row is rejected before the confirmation prompt, so no empty clear call is
        // sent.
        if (row["KanonikIsyeriAdi"] == DBNull.Value) { PublishMessage("Bu kayıt zaten eşleştirilmemiş."); return; }
        if (!ConfirmDelete("Bu işyeri için eşleştirmeyi kaldırmak istiyor musunuz? Rapor tekrar ham İşyeri Adı ile gösterecek.")) return;
        var kaynak = row["Kaynak"]?.ToString() ?? string.Empty;
        var kod = row["IsyeriKodu"] == DBNull.Value ? null : row["IsyeriKodu"]?.ToString();
        var ham = row["IsyeriAdi"]?.ToString() ?? string.Empty;
        await DataService.ClearWorkplaceMappingAsync(kaynak, kod, ham);
        await LoadAsync();
        PublishMessage("Eşleştirme kaldırıldı.");
    }

    private async Task AutoSuggestAsync()
    {
        if (_table is null || _table.Rows.Count == 0) { PublishMessage("Önce liste yüklenmeli."); return; }
        // Öneri listesi satır seçimine bağlı değil; tüm tablo dialog'a verilir.
        var dlg = new WorkplaceAutoMatchPreviewDialog(_table) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true) return;
        if (dlg.AcceptedMappings.Count == 0) { PublishMessage("Uygulanacak bir eşleştirme seçilmedi."); return; }
        // Each accepted suggestion is a tuple of Kaynak, IsyeriKodu, IsyeriAdi and the canonical
        // name. The tuples are saved in order through the same call that EditAsync uses.
        foreach (var (kaynak, kod, ham, kanonik) in dlg.AcceptedMappings)
            await DataService.SaveWorkplaceMappingAsync(kaynak, kod, ham, kanonik);
        await LoadAsync();
        PublishMessage($"{dlg.AcceptedMappings.Count} eşleştirme uygulandı.");
    }

    private async Task ClearAllAsync()
    {
        // The check runs against the cached table. When no row is mapped, the user is told so and
        // is not asked to confirm.
        if (_table is null || !_table.Rows.Cast<DataRow>().Any(r => r["KanonikIsyeriAdi"] != DBNull.Value)) { PublishMessage("Kaldırılacak bir eşleştirme yok."); return; }
        if (!ConfirmDelete("TÜM işyeri eşleştirmelerini kaldırmak istiyor musunuz? Rapor tekrar ham İşyeri Adı ile gösterecek.")) return;
        await DataService.ClearAllWorkplaceMappingsAsync();
        await LoadAsync();
        PublishMessage("Tüm eşleştirmeler kaldırıldı.");
    }
}
