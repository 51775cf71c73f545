/*
 * Backs a WPF screen that lists one tenant's users and lets the operator flip a user's admin role
 * or active status, delete a user, copy the activation key and export the list to CSV. The
 * constructor reads the tenant id and activation state once, wires the commands and starts a
 * refresh without awaiting it. Every remote action goes through the injected client and puts any
 * exception message into ErrorMessage. On success it patches Users in place through ReplaceUser or
 * Remove instead of reloading. SelectedUser drives which commands are enabled and the captions of
 * the toggle buttons.
 */
using System; using System.Collections.ObjectModel; using System.Globalization; using System.IO; using System.Linq; using System.Text; using System.Threading.Tasks; using Calritix.Platform.ActivationClient; using Calritix.Platform.Activation.Ui; using Calritix.Platform.Common.Mvvm;
namespace Calritix.Platform.TenantUsers.Ui;

public sealed class TenantUsersViewModel : ViewModelBase
{
    private readonly ISelfServiceTenantUserClient client;
    /// <summary>
    /// When null, refresh shows an error and every action returns early.
    /// </summary>
    private readonly Guid? tenantId;
    /// <summary>
    /// Sent as the acting user on role, status and delete calls; when it is blank those actions
    /// return silently.
    /// </summary>
    private readonly string? currentUserEmail;

    public TenantUsersViewModel(ISelfServiceTenantUserClient client, ICurrentTenantIdProvider tenantIdProvider, IActivationRuntimeStateStore runtimeStateStore)
    {
        this.client = client;
        this.tenantId = tenantIdProvider.TryGetCurrentTenantId();
        var state = runtimeStateStore.TryRead();
        this.currentUserEmail = state?.ActivatedUserEmail;
        this.IsCurrentUserAdmin = state is not null && state.IsTenantAdmin;
        // Kept only for a tenant admin with a non-blank key, otherwise null, which disables the
        // copy command.
        this.ActivationKey = state is not null && state.IsTenantAdmin && !string.IsNullOrWhiteSpace(state.ActivationKey) ? state.ActivationKey : null;
        this.RefreshCommand = new AsyncRelayCommand(this.RefreshAsync);
        // The predicates check only that a user is selected; the other preconditions are checked
        // inside each action.
        this.ToggleAdminCommand = new AsyncRelayCommand(this.ToggleAdminAsync, () => this.SelectedUser is not null);
        this.ToggleStatusCommand = new AsyncRelayCommand(this.ToggleStatusAsync, () => this.SelectedUser is not null);
        this.DeleteCommand = new AsyncRelayCommand(this.DeleteAsync, () => this.SelectedUser is not null);
        // ActivationKey is assigned only in the constructor, so this CanExecute never needs to be
        // re-raised.
        this.CopyActivationKeyCommand = new RelayCommand(() => System.Windows.Clipboard.SetText(this.ActivationKey ?? string.Empty), () => this.HasActivationKey);
        this.ExportCommand = new RelayCommand(this.Export);
        // The task is discarded, but RefreshAsync catches its own failures into ErrorMessage.
        _ = this.RefreshAsync(System.Threading.CancellationToken.None);
    }

    public ObservableCollection<SelfServiceTenantUser> Users { get; } = new();

    public bool IsLoading { get => this.isLoading; private set => this.SetProperty(ref this.isLoading, value); }
    /// <summary>
    /// HasError is computed, so its change is raised here and only when SetProperty reports a new
    /// message.
    /// </summary>
    public string? ErrorMessage { get => this.errorMessage; private set { if (this.SetProperty(ref this.errorMessage, value)) { this.OnPropertyChanged(nameof(this.HasError)); } } }
    public bool HasError => !string.IsNullOrWhiteSpace(this.ErrorMessage);

    public SelfServiceTenantUser? SelectedUser
    {
        get => this.selectedUser;
        set
        {
            // Command availability and both captions depend on the selection, so all are refreshed
            // together.
            if (this.SetProperty(ref this.selectedUser, value))
            {
                this.ToggleAdminCommand.RaiseCanExecuteChanged();
                this.ToggleStatusCommand.RaiseCanExecuteChanged();
                this.DeleteCommand.RaiseCanExecuteChanged();
                this.OnPropertyChanged(nameof(this.ToggleAdminButtonText));
                this.OnPropertyChanged(nameof(this.ToggleStatusButtonText));
            }
        }
    }

    /// <summary>
    /// With no selection, each caption falls back to the one for a non-admin or inactive user.
    /// </summary>
    public string ToggleAdminButtonText => this.SelectedUser?.IsTenantAdmin == true ? "Admin Yetkisini Al" : "Admin Yap";
    public string ToggleStatusButtonText => this.SelectedUser?.IsActive == true ? "Pasif Et" : "Aktif Et";

    public bool IsCurrentUserAdmin { get; }

    public string? ActivationKey { get => this.activationKey; private set => this.SetProperty(ref this.activationKey, value); }
    public bool HasActivationKey => !string.IsNullOrWhiteSpace(this.ActivationKey);

    public AsyncRelayCommand RefreshCommand { get; }
    public AsyncRelayCommand ToggleAdminCommand { get; }
    public AsyncRelayCommand ToggleStatusCommand { get; }
    public AsyncRelayCommand DeleteCommand { get; }
    public RelayCommand CopyActivationKeyCommand { get; }
    public RelayCommand ExportCommand { get; }

    private async Task RefreshAsync(System.Threading.CancellationToken cancellationToken)
    {
        // A missing tenant is reported rather than thrown, and IsLoading is never set.
        if (this.tenantId is not Guid tenant) { this.ErrorMessage = "Aktivasyon bilgisi okunamadı - kullanıcı listesi getirilemiyor."; return; }
        this.ErrorMessage = null; this.IsLoading = true;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the collection and bound
            // properties below require.
            var users = await this.client.ListUsersAsync(tenant, cancellationToken).ConfigureAwait(true);
            // The selection is remembered by Id because Clear discards the old instances. A user
            // still listed is reselected as its new object; otherwise the selection becomes null.
            var selectedId = this.SelectedUser?.Id;
            this.Users.Clear();
            foreach (var user in users) { this.Users.Add(user); }
            this.SelectedUser = selectedId is Guid id ? this.Users.FirstOrDefault(u => u.Id == id) : null;
        }
        catch (Exception exception) { this.ErrorMessage = exception.Message; }
        finally { this.IsLoading = false; }
    }

    private async Task ToggleAdminAsync(System.Threading.CancellationToken cancellationToken)
    {
        // Without a tenant, a selection or the current user's email, the action silently does
        // nothing.
        if (this.tenantId is not Guid tenant || this.SelectedUser is not { } user || string.IsNullOrWhiteSpace(this.currentUserEmail)) { return; }
        this.ErrorMessage = null;
        // Sends the inverse of the current flag, and the user returned by the server replaces the
        // local copy.
        try { this.ReplaceUser(await this.client.SetRoleAsync(tenant, user.Id, this.currentUserEmail, !user.IsTenantAdmin, cancellationToken).ConfigureAwait(true)); }
        catch (Exception exception) { this.ErrorMessage = exception.Message; }
    }

    private async Task ToggleStatusAsync(System.Threading.CancellationToken cancellationToken)
    {
        if (this.tenantId is not Guid tenant || this.SelectedUser is not { } user || string.IsNullOrWhiteSpace(this.currentUserEmail)) { return; }
        this.ErrorMessage = null;
        try { this.ReplaceUser(await this.client.SetStatusAsync(tenant, user.Id, this.currentUserEmail, !user.IsActive, null, cancellationToken).ConfigureAwait(true)); }
        catch (Exception exception) { this.ErrorMessage = exception.Message; }
    }

    private async Task DeleteAsync(System.Threading.CancellationToken cancellationToken)
    {
        if (this.tenantId is not Guid tenant || this.SelectedUser is not { } user || string.IsNullOrWhiteSpace(this.currentUserEmail)) { return; }
        // Only an explicit Yes continues; any other answer cancels before the server is called.
        if (System.Windows.MessageBox.Show($"'{user.FullName}' kullanıcısını KALICI olarak silmek istediğinize emin misiniz? Bu işlem geri alınamaz.", "Kullanıcıyı Sil", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes) { return; }
        this.ErrorMessage = null;
        try
        {
            await this.client.DeleteUserAsync(tenant, user.Id, this.currentUserEmail, cancellationToken).ConfigureAwait(true);
            // The local list changes only after the server delete succeeds, so a failure leaves it
            // intact.
            this.Users.Remove(user);
            // Compared by Id because the selection may have changed while the delete was awaited.
            if (this.SelectedUser?.Id == user.Id) { this.SelectedUser = null; }
        }
        catch (Exception exception) { this.ErrorMessage = exception.Message; }
    }

    private void Export()
    {
        // The suggested file name carries the current local date.
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "Kullanıcıları Dışa Aktar", Filter = "CSV dosyası (*.csv)|*.csv", FileName = $"kullanicilar-{DateTimeOffset.Now:yyyy-MM-dd}.csv" };
        if (dialog.ShowDialog() != true) { return; }
        try
        {
            // Overwrites any existing file, and Encoding.UTF8 makes the writer emit a byte-order
            // mark first.
            using var writer = new StreamWriter(dialog.FileName, false, Encoding.UTF8);
            writer.WriteLine("AdSoyad;Eposta;Admin;Durum;KayitTarihi");
            foreach (var user in this.Users)
            {
                writer.WriteLine(string.Join(';', CsvField(user.FullName), CsvField(user.Email), CsvField(user.IsTenantAdminText), CsvField(user.IsActiveText), CsvField(user.RegisteredAtUtcText)));
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { this.ErrorMessage = "Dışa aktarılamadı: " + exception.Message; }
    }

    /// <summary>
    /// A value with a semicolon, quote or newline is wrapped in quotes with inner quotes doubled,
    /// e.g. Ali "A" becomes "Ali ""A""". Other values are written unchanged.
    /// </summary>
    private static string CsvField(string value) => value.Contains(';') || value.Contains('"') || value.Contains('\n') ? "\"" + value.Replace("\"", "\"\"", System.StringComparison.Ordinal) + "\"" : value;

    /// <summary>
    /// Swaps the first user with a matching Id in place, so the list raises a replace notification.
    /// If no Id matches, the list is left unchanged.
    /// </summary>
    private void ReplaceUser(SelfServiceTenantUser updated)
    {
        for (var i = 0; i < this.Users.Count; i++)
        {
            if (this.Users[i].Id == updated.Id) { this.Users[i] = updated; break; }
        }
        // Selecting the updated object refreshes the captions, for example after an admin grant
        // the button switches to "Admin Yetkisini Al".
        this.SelectedUser = updated;
    }
    private bool isLoading;
    private string? errorMessage;
    private SelfServiceTenantUser? selectedUser;
    private string? activationKey;
}
