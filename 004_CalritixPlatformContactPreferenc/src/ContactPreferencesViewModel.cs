/*
 * Drives a contact-preferences form whose data source depends on activation state read once at
 * construction. With no tenant id it only shows an error. For a tenant admin it loads and saves
 * through the self-service client. For anyone else it reads and writes the local runtime state
 * store. Every load or save writes the four form values through their backing fields, raises the
 * change notifications itself, and then runs Revalidate, whose result enables or disables Save
 * through CanSave. The constructor starts the first refresh without awaiting it, so values can
 * arrive after the view has already bound.
 */
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Platform.ContactPreferences.Ui;

/// <summary>
/// İletişim Tercihleri paneli.
///
/// Akış:
///   1. TenantId bilinmiyorsa (aktivasyon yok) → ErrorMessage gösterilir, form yüklenmez.
///   2. Tenant yöneticisi → SelfService API'sinden GET, gelen değerlerle formu doldur;
///      "Kaydet" sunucuya güncelleme gönderir ve dönen değerleri yerel state'e de yazar.
///   3. Yönetici değilse → değerler yerel activation state'ten okunur ve yalnızca
///      yerel olarak kaydedilir.
/// </summary>
public sealed partial class ContactPreferencesViewModel : ViewModelBase
{
    private readonly ISelfServiceTenantContactClient _client;
    private readonly IActivationRuntimeStateStore _runtimeStateStore;
    /// <summary>
    /// Null means no activation; every command body and both CanExecute checks test it first.
    /// </summary>
    private readonly Guid? _tenantId;
    /// <summary>
    /// Sent as the acting user on server updates; an empty string is passed instead when there is
    /// no runtime state or no stored e-mail.
    /// </summary>
    private readonly string? _currentUserEmail;
    private bool _isLoading;
    private string? _errorMessage;
    private string? _statusMessage;

    private string? _contactPersonName;
    private string? _contactPhone;
    private string? _contactEmail;
    private ContactMethodOption? _selectedContactMethod;
    private string? _validationMessage;

    public ContactPreferencesViewModel(
        ISelfServiceTenantContactClient client,
        ICurrentTenantIdProvider tenantIdProvider,
        IActivationRuntimeStateStore runtimeStateStore)
    {
        _client = client;
        _runtimeStateStore = runtimeStateStore;
        _tenantId = tenantIdProvider.TryGetCurrentTenantId();
        // Runtime state is read here only for the user e-mail and the admin flag, so IsTenantAdmin
        // never changes for this instance; with no stored state the user counts as non-admin.
        var runtime = runtimeStateStore.TryRead();
        _currentUserEmail = runtime?.ActivatedUserEmail;
        IsTenantAdmin = runtime is not null && runtime.IsTenantAdmin;

        ContactMethodOptions =
        [
            new ContactMethodOption("Email", "E-posta"),
            new ContactMethodOption("Sms", "SMS"),
            new ContactMethodOption("WhatsApp", "WhatsApp"),
        ];
        // Defaults to Email so that Revalidate, which dereferences SelectedContactMethod, has a
        // value before any load.
        _selectedContactMethod = ContactMethodOptions[0];

        // The commands must exist before Revalidate runs, because it calls
        // SaveCommand.RaiseCanExecuteChanged and would otherwise hit a null command.
        RefreshCommand = new AsyncRelayCommand(RefreshAsync, CanRefresh);
        SaveCommand = new AsyncRelayCommand(SaveAsync, CanSave);

        // Without a tenant the constructor stops here: no validation message is produced and no
        // refresh starts, so the form stays empty while CanRefresh and CanSave return false.
        if (_tenantId is null)
        {
            ErrorMessage = "Aktivasyon bilgisi okunamadı - bu bölüm sadece aktive edilmiş bir kurulumda kullanılabilir.";
            return;
        }

        // Validating the still-empty form marks it invalid (no e-mail), which keeps Save disabled
        // until a load fills the fields.
        Revalidate();

        // İlk yüklemeyi fire-and-forget. Yerel veri ve yetki durumu render
        // sonrasında dolar; sunucu değerleri geldiğinde aynı alanlar güncellenir.
        _ = RefreshAsync(CancellationToken.None);
    }

    public IReadOnlyList<ContactMethodOption> ContactMethodOptions { get; }

    /// <summary>
    /// Aktive edilmiş bilgisayardaki işlemi başlatan kullanıcı tenant yöneticisi mi?
    /// True → form sunucu API'sine bağlı (yazma + okuma). False → form yalnızca
    /// bu cihaz için yerel olarak kaydedilir.
    /// </summary>
    public bool IsTenantAdmin { get; }

    /// <summary>
    /// Inverse flag for bindings that show content only to non-admin users.
    /// </summary>
    public bool IsNotTenantAdmin => !IsTenantAdmin;

    public bool IsLoading
    {
        get => _isLoading;
        private set => SetProperty(ref _isLoading, value);
    }

    public string? ErrorMessage
    {
        get => _errorMessage;
        private set
        {
            // HasError is computed from ErrorMessage, so its change is announced only when the
            // message itself changed.
            if (SetProperty(ref _errorMessage, value))
            {
                OnPropertyChanged(nameof(HasError));
            }
        }
    }

    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);

    public string? StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public string? ContactPersonName
    {
        get => _contactPersonName;
        set { if (SetProperty(ref _contactPersonName, value)) { Revalidate(); } }
    }

    public string? ContactPhone
    {
        get => _contactPhone;
        set { if (SetProperty(ref _contactPhone, value)) { Revalidate(); } }
    }

    public string? ContactEmail
    {
        get => _contactEmail;
        set { if (SetProperty(ref _contactEmail, value)) { Revalidate(); } }
    }

    public ContactMethodOption? SelectedContactMethod
    {
        get => _selectedContactMethod;
        set { if (SetProperty(ref _selectedContactMethod, value)) { Revalidate(); } }
    }

    public string? ValidationMessage
    {
        get => _validationMessage;
        private set
        {
            if (SetProperty(ref _validationMessage, value))
            {
                OnPropertyChanged(nameof(HasValidationMessage));
            }
        }
    }

    public bool HasValidationMessage => !string.IsNullOrWhiteSpace(ValidationMessage);

    /// <summary>
    /// Every message Revalidate sets is non-blank, so this is the inverse of HasValidationMessage
    /// for the values this class assigns.
    /// </summary>
    public bool IsValid => string.IsNullOrEmpty(ValidationMessage);

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand SaveCommand { get; }

    private async Task RefreshAsync(CancellationToken cancellationToken)
    {
        if (_tenantId is null)
        {
            return;
        }

        // Non-admin users: the form is filled from local state only.
        if (!IsTenantAdmin)
        {
            // The non-admin refresh never sets IsLoading or ErrorMessage; missing local state
            // simply yields null fields.
            ErrorMessage = null;
            StatusMessage = null;

            // Load contact info from local state (what was saved on this computer last time).
            var localState = _runtimeStateStore.TryRead();
            // Fields are written directly with manual notifications so that Revalidate runs once
            // at the end instead of after every setter.
            _contactPersonName = localState?.LocalContactPersonName;
            OnPropertyChanged(nameof(ContactPersonName));
            _contactPhone = localState?.LocalContactPhone;
            OnPropertyChanged(nameof(ContactPhone));
            _contactEmail = localState?.LocalContactEmail;
            OnPropertyChanged(nameof(ContactEmail));
            // An unknown or missing stored method falls back to the first option; for example, a
            // stored value of null or "Fax" selects Email.
            _selectedContactMethod = ContactMethodOptions.FirstOrDefault(o =>
                    o.Value == localState?.LocalPreferredContactMethod)
                ?? ContactMethodOptions[0];
            OnPropertyChanged(nameof(SelectedContactMethod));

            // If no local email is stored, pre-fill it from the server. Failures are
            // ignored silently — the empty form is also valid.
            if (string.IsNullOrWhiteSpace(_contactEmail) && _tenantId is { } tid)
            {
                try
                {
                    // ConfigureAwait(true) resumes on the captured context, so the property
                    // notifications that follow are raised there rather than on a pool thread.
                    var pre = await _client.GetAsync(tid, cancellationToken).ConfigureAwait(true);
                    _contactEmail = pre.ContactEmail;
                    OnPropertyChanged(nameof(ContactEmail));
                }
                catch (Exception)
                {
                    // Fresh-install fallback: empty form, user fills it in.
                }
            }

            Revalidate();
            return;
        }

        ErrorMessage = null;
        StatusMessage = null;
        // IsLoading is cleared in the finally block, so it resets after success, after a failed
        // GET, and after the early return alike.
        IsLoading = true;
        try
        {
            SelfServiceTenantContactPreferences preferences;
            try
            {
                preferences = await _client.GetAsync(_tenantId.Value, cancellationToken)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A failed GET leaves the form values and validation state untouched and shows
                // only the exception message.
                ErrorMessage = ex.Message;
                return;
            }

            // Server values replace whatever is in the form, including edits the user has not
            // saved.
            _contactPersonName = preferences.ContactPersonName;
            OnPropertyChanged(nameof(ContactPersonName));
            _contactPhone = preferences.ContactPhone;
            OnPropertyChanged(nameof(ContactPhone));
            _contactEmail = preferences.ContactEmail;
            OnPropertyChanged(nameof(ContactEmail));
            _selectedContactMethod = ContactMethodOptions.FirstOrDefault(o =>
                    o.Value == preferences.PreferredContactMethod)
                ?? ContactMethodOptions[0];
            OnPropertyChanged(nameof(SelectedContactMethod));

            Revalidate();
        }
        finally
        {
            IsLoading = false;
        }
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        // Repeats the CanSave conditions, so a missing tenant or an invalid form returns without
        // touching the server or the store.
        if (_tenantId is null || !IsValid)
        {
            return;
        }

        // Yönetici değil — tercihleri sadece yerel activation state'e kaydeder.
        // Sunucu çağrısı YOK.
        if (!IsTenantAdmin)
        {
            ErrorMessage = null;
            StatusMessage = null;
            // When no runtime state exists, a blank state with null, zero and false values is
            // built so that the local contact fields can still be saved.
            var current = _runtimeStateStore.TryRead()
                ?? new ActivationRuntimeState(
                    null, 0, null,
                    null, null,
                    null, false,
                    0, null, null,
                    false, null, null, null, null);
            // The with expression copies the current state and replaces only the four local
            // contact fields, leaving the rest of the activation data as it was read.
            _runtimeStateStore.Save(
                current with
                {
                    LocalContactPersonName = ContactPersonName,
                    LocalContactPhone = ContactPhone,
                    LocalContactEmail = ContactEmail,
                    LocalPreferredContactMethod = SelectedContactMethod!.Value,
                });
            StatusMessage = "İletişim tercihi bu bilgisayara özel olarak kaydedildi.";
            return;
        }

        ErrorMessage = null;
        StatusMessage = null;
        IsLoading = true;
        try
        {
            SelfServiceTenantContactPreferences updated;
            try
            {
                // Sends the form with the acting user's e-mail; a failure returns before the form
                // or the local store changes.
                updated = await _client.UpdateAsync(
                        _tenantId.Value,
                        _currentUserEmail ?? string.Empty,
                        ContactPersonName,
                        ContactPhone,
                        ContactEmail,
                        SelectedContactMethod!.Value,
                        cancellationToken)
                    .ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
                return;
            }

            // The form is refilled from the response, so it shows what the server returned rather
            // than what was typed.
            _contactPersonName = updated.ContactPersonName;
            OnPropertyChanged(nameof(ContactPersonName));
            _contactPhone = updated.ContactPhone;
            OnPropertyChanged(nameof(ContactPhone));
            _contactEmail = updated.ContactEmail;
            OnPropertyChanged(nameof(ContactEmail));
            _selectedContactMethod = ContactMethodOptions.FirstOrDefault(o =>
                    o.Value == updated.PreferredContactMethod)
                ?? ContactMethodOptions[0];
            OnPropertyChanged(nameof(SelectedContactMethod));

            // Sunucudan dönen değerleri (kullanıcının girdisini değil) yerel
            // activation state'e de yaz.
            var current = _runtimeStateStore.TryRead()
                ?? new ActivationRuntimeState(
                    null, 0, null,
                    null, null,
                    null, false,
                    0, null, null,
                    false, null, null, null, null);
            // Keeps the local contact fields equal to the server's copy, so the non-admin path,
            // which reads only these fields, sees the same values.
            _runtimeStateStore.Save(
                current with
                {
                    LocalContactPersonName = updated.ContactPersonName,
                    LocalContactPhone = updated.ContactPhone,
                    LocalContactEmail = updated.ContactEmail,
                    LocalPreferredContactMethod = updated.PreferredContactMethod,
                });

            StatusMessage = "İletişim tercihleri kaydedildi.";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Checks run in order, and the first one that fails sets the message. For example, e-mail
    /// "a@b" with method Sms and a blank phone gives the phone-required message. The same input
    /// with phone " 12345 " trims to 5 characters, which is under 7, so it gives the too-short
    /// message. The e-mail check only requires a non-blank value that contains '@'.
    /// </summary>
    private void Revalidate()
    {
        // E-posta zorunlu; SMS/WhatsApp seçiliyse telefon da zorunlu.
        // Telefon girildiyse asgari uzunluk kontrolü yapılır.
        if (string.IsNullOrWhiteSpace(ContactEmail) || !ContactEmail.Contains('@'))
        {
            ValidationMessage = "Geçerli bir e-posta adresi girilmelidir.";
        }
        else if (SelectedContactMethod!.Value is "Sms" or "WhatsApp"
                 && string.IsNullOrWhiteSpace(ContactPhone))
        {
            ValidationMessage = "SMS veya WhatsApp seçiliyken telefon numarası girilmelidir.";
        }
        else if (!string.IsNullOrWhiteSpace(ContactPhone) && ContactPhone.Trim().Length < 7)
        {
            ValidationMessage = "Telefon numarası çok kısa.";
        }
        else
        {
            ValidationMessage = null;
        }

        // Raised after every validation so the Save button re-queries CanSave, which depends on
        // IsValid.
        SaveCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Without an activation there is nothing to load. A running refresh is already kept from
    /// starting twice by the command itself.
    /// </summary>
    private bool CanRefresh()
    {
        return _tenantId is not null;
    }

    private bool CanSave()
    {
        // Aktivasyon yoksa ya da form geçersizse devre dışı.
        return _tenantId is not null && IsValid;
    }
}
