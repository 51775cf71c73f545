/*
 * One page class serves two definition lists, deduction types and enforcement offices, chosen by
 * the DefinitionKind given at construction. That kind decides the data loaded, the print and
 * export file name, the edit dialog and the table used for deletion. Add passes a null id, while
 * edit and double-click pass the selected id. After every save or delete the grid is reloaded.
 */
using Calritix.Platform.MessageBox.Ui;
using Calritix.Ded.Desktop.Data;
using Syncfusion.Windows.Tools.Controls;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Ded.Desktop.Modules.Pages;

/// <summary>Kesinti Tipleri / İcra Daireleri tanım sayfası: ekleme, düzenleme ve yumuşak silme.</summary>
public sealed class SimpleDefinitionPage : ModulePageBase
{
    /// <summary>
    /// Fixed for the page's lifetime; each branch below tests it.
    /// </summary>
    private readonly DefinitionKind _kind;
    private readonly Syncfusion.UI.Xaml.Grid.SfDataGrid _grid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();

    public SimpleDefinitionPage(KestakipDataService ds, Action<string> pub, DefinitionKind kind) : base(ds, pub)
    {
        _kind = kind;
        var add = ActionButton("+", "Ekle");
        var edit = ActionButton("✎", "Düzenle");
        var del = ActionButton("×", "Sil");
        add.Click += async (_, _) => await EditAsync(null);
        edit.Click += async (_, _) => await EditAsync(SelectedId(_grid));
        del.Click += async (_, _) => await DeleteAsync();
        WireDoubleClickToEdit(_grid, () => EditAsync(SelectedId(_grid)));

        // Any kind other than DeductionType uses the enforcement-office file name.
        var file = kind == DefinitionKind.DeductionType ? "KesintiTipleri" : "IcraDaireleri";
        var root = Root();
        root.Children.Add(GridHeader(_searchBox,
            leftButtons: new[] { add, edit, del },
            rightButtons: new[]
            {
                ColumnButton(_grid),
                PrintButton(_grid, file),
                ExportButton(_grid, file),
                RefreshButton(LoadAsync)
            }));
        Grid.SetRow(_grid, 1);
        root.Children.Add(_grid);
        Content = root;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        var source = _kind == DefinitionKind.DeductionType
            ? await DataService.GetDeductionTypesAsync()
            : await DataService.GetEnforcementOfficesAsync();
        BindGrid(_grid, source, _searchBox);
        PublishMessage("Tanım verileri yüklendi.");
    }

    private async Task EditAsync(int? id)
    {
        // Enforcement offices use a multi-field dialog; the rest of this method handles only
        // deduction types.
        if (_kind == DefinitionKind.EnforcementOffice) { await EditOfficeAsync(id); return; }

        // The dialog is prefilled from the selected row's KesintiTip column only when editing; an
        // add (null id) starts with empty text.
        var current = id.HasValue && _grid.SelectedItem is DataRowView row
            ? row["KesintiTip"].ToString() ?? ""
            : "";
        var dialog = new SingleTextEditDialog("Kesinti Tipi", current)
        { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        // The id from the click, null for an add, goes to the save call together with the edited
        // text.
        await DataService.SaveDeductionTypeAsync(id, dialog.Value);
        await LoadAsync();
        PublishMessage("Kayıt kaydedildi.");
    }

    private async Task EditOfficeAsync(int? id)
    {
        var row = _grid.SelectedItem as DataRowView;
        var dialog = new EnforcementOfficeDialog(row) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;
        // The last argument is always true for saves made from this page.
        await DataService.SaveEnforcementOfficeAsync(id, dialog.OfficeName, dialog.City,
            dialog.Phone, dialog.Email, dialog.ContactPerson, true);
        await LoadAsync();
        PublishMessage("İcra dairesi kaydedildi.");
    }

    private async Task DeleteAsync()
    {
        var id = SelectedId(_grid);
        if (!id.HasValue) { PublishMessage("Silmek için bir kayıt seçiniz."); return; }

        // A deduction type still referenced by deduction cases is rejected before any confirmation
        // is shown; offices have no such check.
        if (_kind == DefinitionKind.DeductionType &&
            await DataService.CountDeductionCasesForTypeAsync(id.Value) > 0)
        {
            PublishMessage("Bu kesinti tipine bağlı kesinti dosyaları var, silinemez.");
            ShowWarning("Bu kesinti tipine bağlı kesinti dosyaları var, silinemez.", "Uyarı");
            return;
        }

        if (!ConfirmDelete("Seçili kaydı silmek istiyor musunuz?"))
            return;

        // The table name is chosen by kind, so only these two literal names reach SoftDeleteAsync
        // from here.
        var table = _kind == DefinitionKind.DeductionType ? "ATA_T_KESINTITIP_KESTAKIP" : "ATA_T_ICRADAIRESI_KESTAKIP";
        await DataService.SoftDeleteAsync(table, id.Value);
        await LoadAsync();
        PublishMessage("Kayıt silindi.");
    }
}
