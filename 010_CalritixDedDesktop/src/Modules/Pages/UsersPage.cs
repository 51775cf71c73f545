/*
 * Manages user accounts in a searchable grid. Admin rights from CurrentSession disable the add,
 * edit and delete buttons at construction. They are checked again inside EditAsync and
 * DeactivateOrDeleteAsync, which double-click also reaches. Delete works in two stages: an active
 * user is deactivated and an inactive one is removed permanently. Both stages refuse the user's
 * own account, and deactivating an admin is refused when no other active admin remains.
 */
using Calritix.Platform.MessageBox.Ui;
using Calritix.Ded.Desktop.Data;
using Calritix.Ded.Desktop.Security;
using Syncfusion.Windows.Tools.Controls;
using Syncfusion.UI.Xaml.Grid;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace Calritix.Ded.Desktop.Modules.Pages;

/// <summary>Yönetim > Kullanıcı Ekle. Aktif kullanıcı pasifleştirilir, pasif kullanıcı silinir; işlemler yönetici ile sınırlı.</summary>
public sealed class UsersPage : ModulePageBase
{
    private readonly Syncfusion.UI.Xaml.Grid.SfDataGrid _grid = WhiteGrid();
    private readonly TextBox _searchBox = SearchBox();

    public UsersPage(KestakipDataService ds, Action<string> pub) : base(ds, pub)
    {
        var add = ActionButton("+", "Ekle");
        var edit = ActionButton("✎", "Düzenle");
        var del = ActionButton("×", "Sil");
        // Disabling affects only the toolbar buttons; the double-click path depends on the admin
        // checks inside the handlers.
        if (!CurrentSession.IsAdmin) { add.IsEnabled = edit.IsEnabled = del.IsEnabled = false; }
        add.Click += async (_, _) => await EditAsync(null);
        edit.Click += async (_, _) => await EditAsync(SelectedId(_grid));
        del.Click += async (_, _) => await DeactivateOrDeleteAsync();
        WireDoubleClickToEdit(_grid, () => EditAsync(SelectedId(_grid)));

        var root = Root();
        root.Children.Add(GridHeader(_searchBox,
            leftButtons: new[] { add, edit, del },
            rightButtons: new[]
            {
                ColumnButton(_grid),
                PrintButton(_grid, "Kullanicilar"),
                ExportButton(_grid, "Kullanicilar"),
                RefreshButton(LoadAsync)
            }));
        Grid.SetRow(_grid, 1);
        root.Children.Add(_grid);
        Content = root;
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        BindGrid(_grid, await DataService.GetUsersAsync(), _searchBox);
        PublishMessage("Kullanıcılar yüklendi.");
    }

    private async Task EditAsync(int? id)
    {
        if (!CurrentSession.IsAdmin)
        {
            PublishMessage("Bu işlem için yönetici yetkisi gereklidir.");
            return;
        }

        // Editing passes the selected row to prefill the dialog, while adding passes null so the
        // dialog starts blank.
        var row = id is null ? null : _grid.SelectedItem as DataRowView;
        var dialog = new UserEditDialog(row) { Owner = Window.GetWindow(this) };
        if (dialog.ShowDialog() != true) return;

        // The dialog turns its fields and the id (null for a new user) into save parameters.
        await DataService.SaveUserAsync(dialog.ToParameters(id));
        await LoadAsync();
        PublishMessage("Kullanıcı kaydedildi.");
    }

    private async Task DeactivateOrDeleteAsync()
    {
        if (!CurrentSession.IsAdmin)
        {
            PublishMessage("Bu işlem için yönetici yetkisi gereklidir.");
            return;
        }
        // Both the row (for Aktif, UsersName and Yetki5) and its id are needed, and missing either
        // gives the same message.
        if (_grid.SelectedItem is not DataRowView row)
        {
            PublishMessage("İşlem için kullanıcı seçiniz.");
            return;
        }
        var id = SelectedId(_grid);
        if (id is null)
        {
            PublishMessage("İşlem için kullanıcı seçiniz.");
            return;
        }

        // A DBNull Aktif counts as inactive, which sends the row to the permanent-delete branch.
        var isActive = row["Aktif"] != DBNull.Value && Convert.ToBoolean(row["Aktif"]);
        // Names are compared case-insensitively, so a difference in letter case still counts as
        // the same account.
        var isSelf = string.Equals(row["UsersName"]?.ToString() ?? string.Empty, CurrentSession.UserName, StringComparison.OrdinalIgnoreCase);
        if (isSelf)
        {
            ShowWarning(isActive ? "Kendi hesabınızı pasifleştiremezsiniz." : "Kendi hesabınızı silemezsiniz.",
                        "Uyarı");
            return;
        }

        if (isActive)
        {
            if (!ConfirmDelete("Seçili kullanıcıyı pasifleştirmek istiyor musunuz?"))
                return;

            // Yetki5 is read as the admin flag here, and DBNull counts as not admin.
            var isAdmin = row["Yetki5"] != DBNull.Value && Convert.ToBoolean(row["Yetki5"]);
            if (isAdmin)
            {
                // Counts active admins other than this user; zero means deactivation would leave
                // none, so it is refused. For example, with two active admins, deactivating one
                // gives a count of 1 and proceeds.
                var activeAdminsLeft = await DataService.CountOtherActiveAdminsAsync(id.Value);
                if (activeAdminsLeft == 0)
                {
                    ShowWarning("Sistemde en az bir aktif yönetici kalmalı.", "Uyarı");
                    return;
                }
            }

            // The id is bound as the @id parameter rather than written into the SQL text.
            await DataService.ExecuteAsync("update dbo.USERTABLE set Aktif = 0 where ID = @id",
                new Dictionary<string, object?> { ["@id"] = id.Value });
            await LoadAsync();
            PublishMessage("Kullanıcı pasifleştirildi.");
            return;
        }

        // Kalıcı silme: pasif kullanıcı için DELETE sorulur.
        if (!ConfirmDelete("Bu kullanıcı KALICI olarak silinecek. Bu işlem GERİ ALINAMAZ. Emin misiniz?"))
            return;

        // Reached only for an inactive user who is not the current user, after the second
        // confirmation.
        await DataService.ExecuteAsync("delete from dbo.USERTABLE where ID = @id",
            new Dictionary<string, object?> { ["@id"] = id.Value });
        await LoadAsync();
        PublishMessage("Kullanıcı kalıcı olarak silindi.");
    }
}
