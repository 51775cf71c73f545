/*
 * Manages the user list on top of a generic CRUD base by supplying repository calls, the edit
 * dialog and confirmation text. Deleting an active user only sets it inactive, and only an already
 * inactive user can be removed for good. The delete paths and updates refuse to act on the
 * signed-in user or to drop the last active administrator, judged against the loaded Items list.
 * Two commands handle Excel: one writes a template, the other parses the first worksheet on a
 * worker thread, creates users row by row, links them to a chosen company, refreshes and shows a
 * per-row report.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Models;
using Calritix.Bvas.Core.Interfaces.Authentication;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Bvas.Ui.Services;
using CommunityToolkit.Mvvm.Input;

namespace Calritix.Bvas.Ui.ViewModels.Modules.Administration;

public partial class UsersViewModel : CrudViewModel<User>
{
    private readonly IUserRepository _userRepository;
    private readonly IUserEditDialogService _editDialogService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IFileDialogService _fileDialogService;
    private readonly IDialogService _dialogService;
    private readonly IImportReportDialogService _importReportDialogService;
    private readonly IImportSourceDialogService _importSourceDialogService;

    protected override IDialogService DialogService => _dialogService;
    protected override IFileDialogService FileDialogService => _fileDialogService;

    public UsersViewModel(
        IUserRepository userRepository,
        IUserEditDialogService editDialogService,
        ICurrentUserService currentUserService,
        IFileDialogService fileDialogService,
        IDialogService dialogService,
        IImportReportDialogService importReportDialogService,
        IImportSourceDialogService importSourceDialogService)
    {
        _userRepository = userRepository;
        _editDialogService = editDialogService;
        _currentUserService = currentUserService;
        _fileDialogService = fileDialogService;
        _dialogService = dialogService;
        _importReportDialogService = importReportDialogService;
        _importSourceDialogService = importSourceDialogService;
        Title = "Kullanıcılar";
    }

    protected override async Task<IReadOnlyList<User>> GetAllAsync()
        => await _userRepository.GetAllUsersAsync();

    protected override Task AddAsync(User entity)
        => System.Threading.Tasks.Task.CompletedTask;

    protected override Task UpdateAsync(User entity)
    {
        // Both guards run before the repository call, so an edit that breaks a rule throws
        // InvalidOperationException and nothing is saved.
        GuardAgainstLastActiveAdminLoss(entity);
        GuardAgainstSelfDeactivation(entity);
        return _userRepository.UpdateAsync(entity);
    }

    /// <summary>
    /// This path skips the guards in UpdateAsync, so the checks in DeleteAsync are its only
    /// protection. The flag is set on the passed instance before saving, so it stays changed in
    /// memory even if the save fails.
    /// </summary>
    protected override Task DeleteEntityAsync(User entity)
    {
        // Kalici silme yerine kullaniciyi pasiflestiriyoruz.
        entity.IsActive = false;
        return _userRepository.UpdateAsync(entity);
    }

    protected override Task<User?> ShowEditDialogAsync(User? existing)
        => _editDialogService.ShowAsync(existing);

    protected override string GetDeleteConfirmationMessage(User entity)
        => $"'{entity.UserName}' kullanıcısı pasifleştirilsin mi?";

    protected override int GetEntityId(User entity) => entity.Id;

    [RelayCommand]
    private async Task ImportFromExcelAsync()
    {
        // The selection carries the file path and the target company id. A null selection ends the
        // command with nothing changed.
        var selection = await _importSourceDialogService.ShowAsync(
            fileFilter: "Excel Dosyaları (*.xlsx;*.xls)|*.xlsx;*.xls",
            title: "Kullanıcılar İçe Aktar");
        if (selection == null) return;

        var filePath = selection.FilePath;
        IsBusy = true;
        BusyMessage = "İçe aktarılıyor...";

        try
        {
            // Only parsing runs on a worker thread. The users are then created one at a time, and
            // the parse errors list keeps growing with creation failures.
            var (dataRows, errors, totalRows) = await Task.Run(() => ReadImportRows(filePath));

            var successCount = 0;
            foreach (var (row, userName, password, isAdmin) in dataRows)
            {
                try
                {
                    // A failing create adds an error for its row and the loop moves on, so one bad
                    // row never stops the rest.
                    await _userRepository.CreateUserAsync(userName, password, isAdmin);
                    successCount++;
                }
                catch (System.Exception ex)
                {
                    errors.Add(new ImportRowError { RowNumber = row, Message = $"'{userName}': {ex.Message}" });
                }
            }

            // Linking and refreshing happen only when at least one user was created. The chosen
            // company id goes to the repository so it can link users that are not yet assigned.
            if (successCount > 0)
            {
                // Yeni kullanıcılar seçilen müşteriye bağlanır
                var userCompanyRepo = this.GetService<Calritix.Bvas.Core.Interfaces.Persistence.IUserCompanyRepository>();
                await userCompanyRepo.LinkUnassignedUsersAsync(selection.CompanyId);
                await RefreshAsync();
            }

            // TotalRows counts every sheet row below the header, skipped blank rows included. So
            // with LastRow 10 and two blank rows, success plus errors can add up to 7 while
            // TotalRows is 9.
            var result = new ImportResult { TotalRows = totalRows, SuccessCount = successCount, Errors = errors };
            await _importReportDialogService.ShowAsync("Kullanıcılar İçe Aktarma Sonucu", result);
        }
        catch (System.Exception ex)
        {
            // A failure here, such as an unreadable file or a failed link, shows one error. Users
            // created before the failure stay created.
            await DialogService.ShowErrorAsync("CALRITIX BVAS", $"İçe aktarma başarısız: {ex.Message}");
        }
        finally
        {
            // IsBusy is reset on every path. BusyMessage is left as it was.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Returns the rows ready to create, the validation errors found while reading, and the number
    /// of rows below the header.
    /// </summary>
    private static (List<(int Row, string UserName, string Password, bool IsAdmin)> Rows, List<ImportRowError> Errors, int TotalRows) ReadImportRows(string filePath)
    {
        using var engine = new Syncfusion.XlsIO.ExcelEngine();
        // Only the first worksheet is read. The engine, and the workbook with it, is disposed when
        // the method returns.
        var sheet = engine.Excel.Workbooks.Open(filePath).Worksheets[0];
        var errors = new List<ImportRowError>();
        var dataRows = new List<(int Row, string UserName, string Password, bool IsAdmin)>();

        var lastRow = sheet.UsedRange.LastRow;
        // Row 1 is the header. Columns 1 to 3 hold user name, password and admin flag, in the
        // order the template writes them.
        for (var row = 2; row <= lastRow; row++)
        {
            var userName = sheet.Range[row, 1].Text?.Trim();
            var password = sheet.Range[row, 2].Text?.Trim();
            var adminText = sheet.Range[row, 3].Text?.Trim();
            // A row with both name and password blank is skipped silently, even if the admin cell
            // is filled. It is not reported as an error.
            if (string.IsNullOrWhiteSpace(userName) && string.IsNullOrWhiteSpace(password)) continue;

            if (string.IsNullOrWhiteSpace(userName))
            {
                errors.Add(new ImportRowError { RowNumber = row, Message = "Kullanıcı adı boş olamaz." });
                continue;
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                errors.Add(new ImportRowError { RowNumber = row, Message = "Parola boş olamaz." });
                continue;
            }

            // Only "E" or "Evet" in any letter case makes an admin. For example, "evet" gives
            // true, while "H", "Yes" or a blank cell gives false.
            var admin = string.Equals(adminText, "E", System.StringComparison.OrdinalIgnoreCase)
                        || string.Equals(adminText, "Evet", System.StringComparison.OrdinalIgnoreCase);
            dataRows.Add((row, userName, password, admin));
        }

        // A sheet with only the header has LastRow 1, which gives a total of 0.
        return (dataRows, errors, lastRow - 1);
    }

    [RelayCommand]
    private async Task DownloadTemplateAsync()
    {
        var filePath = _fileDialogService.SaveFile(
            filter: "Excel Dosyaları (*.xlsx)|*.xlsx",
            defaultFileName: "KullanicilarSablon.xlsx",
            title: "Kullanıcılar Şablonu Kaydet");
        // A null or empty path means the save dialog was cancelled.
        if (string.IsNullOrEmpty(filePath)) return;

        try
        {
            // Status is set only after the file has been written. A failure shows an error dialog
            // instead.
            await Task.Run(() => BuildTemplateFile(filePath));
            Status = "Şablon oluşturuldu.";
        }
        catch (System.Exception ex)
        {
            await DialogService.ShowErrorAsync("CALRITIX BVAS", $"Şablon oluşturulamadı: {ex.Message}");
        }
    }

    private static void BuildTemplateFile(string filePath)
    {
        using var engine = new Syncfusion.XlsIO.ExcelEngine();
        engine.Excel.DefaultVersion = Syncfusion.XlsIO.ExcelVersion.Xlsx;

        var workbook = engine.Excel.Workbooks.Create(1);
        var sheet = workbook.Worksheets[0];
        sheet.Name = "Kullanıcılar";

        // The column order must match what ReadImportRows reads: name, password, admin flag.
        string[] headers = ["Kullanıcı Adı", "Parola", "Yönetici (E/H)"];
        for (var col = 0; col < headers.Length; col++)
            sheet.Range[1, col + 1].Text = headers[col];

        var headerRange = sheet.Range[1, 1, 1, headers.Length];
        headerRange.CellStyle.Font.Bold = true;
        headerRange.CellStyle.Color = System.Drawing.Color.FromArgb(221, 235, 247);
        headerRange.CellStyle.Borders.LineStyle = Syncfusion.XlsIO.ExcelLineStyle.Thin;

        // The sample sits in row 2, which the import reads as data. If it is left in the file, it
        // will be created as a user.
        sheet.Range[2, 1].Text = "ornek.kullanici";
        sheet.Range[2, 2].Text = "Ornek.2026!";
        sheet.Range[2, 3].Text = "H";
        sheet.Range[2, 1, 2, headers.Length].CellStyle.Font.Italic = true;

        // Freezing at A2 keeps the header row visible while scrolling.
        sheet.Range["A2"].FreezePanes();
        sheet.UsedRange.AutofitColumns();

        workbook.SaveAs(filePath);
    }

    /// <summary>
    /// An inactive selection goes to permanent deletion. An active one is checked against the self
    /// and last-admin rules, confirmed, then deactivated.
    /// </summary>
    public override async System.Threading.Tasks.Task DeleteAsync()
    {
        if (SelectedItem == null) return;

        // Zaten pasif olanlar icin "Kalici Sil" secenegi
        if (!SelectedItem.IsActive)
        {
            await DeletePermanentlyAsync(SelectedItem);
            return;
        }

        if (IsCurrentUser(SelectedItem))
        {
            await DialogService.ShowWarningAsync("CALRITIX BVAS", "Kendi hesabınızı pasifleştiremezsiniz.");
            return;
        }

        // The count comes from the loaded Items, so it is only as current as the last refresh.
        if (SelectedItem.IsAdmin && SelectedItem.IsActive && CountOtherActiveAdmins(SelectedItem) == 0)
        {
            await DialogService.ShowWarningAsync("CALRITIX BVAS", "Sistemde en az bir aktif yönetici kalmalıdır.");
            return;
        }

        var confirm = await DialogService.ShowQuestionAsync("CALRITIX BVAS",
            GetDeleteConfirmationMessage(SelectedItem), "Pasifleştir", "Vazgeç");
        if (confirm != MessageDialogResult.Yes) return;

        IsBusy = true;
        BusyMessage = "Pasifleştiriliyor...";
        try
        {
            // Deactivation does not pass through UpdateAsync, so its guards do not run here. That
            // is why the same checks are made above.
            await DeleteEntityAsync(SelectedItem);
            await RefreshAsync();
            Status = "Kullanıcı pasifleştirildi.";
        }
        catch (System.Exception ex)
        {
            await DialogService.ShowErrorAsync("CALRITIX BVAS", $"Pasifleştirilemedi: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Only the self check applies here. This method is reached only for inactive users, who never
    /// count as active administrators.
    /// </summary>
    private async System.Threading.Tasks.Task DeletePermanentlyAsync(User user)
    {
        if (IsCurrentUser(user))
        {
            await DialogService.ShowWarningAsync("CALRITIX BVAS", "Kendi hesabınızı silemezsiniz.");
            return;
        }

        var confirm = await DialogService.ShowQuestionAsync("CALRITIX BVAS",
            $"'{user.UserName}' kullanıcısı KALICI OLARAK silinsin mi? Bu işlem geri alınamaz.",
            "Kalıcı Olarak Sil", "Vazgeç");
        if (confirm != MessageDialogResult.Yes) return;

        IsBusy = true;
        BusyMessage = "Siliniyor...";
        try
        {
            await _userRepository.DeleteUserAsync(user.Id);
            await RefreshAsync();
            Status = "Kullanıcı kalıcı olarak silindi.";
        }
        catch (System.Exception ex)
        {
            await DialogService.ShowErrorAsync("CALRITIX BVAS", $"Silinemedi: {ex.Message}");
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Users are matched by user name, ignoring case. A blank current user name matches nobody, so
    /// the self checks then let everything through.
    /// </summary>
    private bool IsCurrentUser(User user)
        => !string.IsNullOrWhiteSpace(_currentUserService.UserName)
           && string.Equals(user.UserName, _currentUserService.UserName, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Counts from Items rather than the repository, leaving out the given user by Id.
    /// </summary>
    private int CountOtherActiveAdmins(User excluded)
        => Items.Count(u => u.Id != excluded.Id && u.IsAdmin && u.IsActive);

    private void GuardAgainstLastActiveAdminLoss(User updated)
    {
        var existing = Items.FirstOrDefault(u => u.Id == updated.Id);
        // The admin role is lost when the copy in Items was an active admin and the edited one is
        // not both admin and active. For example, existing {admin, active} and updated {not admin}
        // gives true. When no copy is found in Items, the result is false.
        var lostAdmin = existing is { IsAdmin: true, IsActive: true } && updated is not { IsAdmin: true, IsActive: true };
        if (lostAdmin && CountOtherActiveAdmins(updated) == 0)
            throw new System.InvalidOperationException("Sistemde en az bir aktif yönetici kalmalıdır.");
    }

    private void GuardAgainstSelfDeactivation(User updated)
    {
        // Only deactivation of your own account is blocked. Other edits to your own account pass.
        if (!updated.IsActive && IsCurrentUser(updated))
            throw new System.InvalidOperationException("Kendi hesabınızı pasifleştiremezsiniz.");
    }
}
