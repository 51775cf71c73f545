/*
 * A WPF settings page that binds to itself, loads the backup configuration from the service each
 * time it is shown, and writes the edited configuration back through the same client. One
 * in-memory Configuration object is shared state: every handler edits it in place and then sends
 * the whole object with SetConfigurationAsync. Free-text lists (e-mail recipients, phone numbers,
 * blocked extensions) live in string properties and are parsed into Configuration only by the Save
 * and test paths. Password actions save immediately on their own. The cloud application backup
 * section works in two steps: a check stores the offer it finds, and the restore step reads that
 * stored offer, with one busy flag disabling both buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using Calritix.Backup.Application.Backup;
using Calritix.Backup.Application.Databases.Operations;
using Calritix.Backup.Application.Notifications;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Application.Provisioning;
using Calritix.Backup.Application.Recovery;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.Security;
using Calritix.Backup.Shared.Storage;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Ui.Recovery;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Common.Email;
using Calritix.Platform.MessageBox.Ui;
using Calritix.Platform.ContactPreferences.Ui;

namespace Calritix.Backup.Ui.Views;

/// <summary>
/// Uygulama ayarlarını düzenlemek için kullanılan kullanıcı arayüzü.
/// </summary>
public partial class SettingsView : UserControl, INotifyPropertyChanged
{
    /// <summary>
    /// Source and sink for the configuration and for cloud recovery; every save path reports a
    /// false result from SetConfigurationAsync to the user as the service not running.
    /// </summary>
    private readonly IBackupServiceControlClient serviceControlClient;
    private readonly EmailBackupNotificationService emailNotificationService;
    private readonly SmsBackupNotificationService smsNotificationService;
    private readonly WhatsAppBackupNotificationService whatsAppNotificationService;
    private readonly IProvisioningSettingsReader provisioningReader;
    /// <summary>
    /// Shows the change-password and verify-password dialogs and every error dialog on this page.
    /// </summary>
    private readonly IConfigurationEditorDialogService dialogService;
    private readonly WindowThemeManager themeManager;
    private readonly ApplicationVersionProvider versionProvider;
    /// <summary>
    /// Backing field for IsEncryptionPasswordVisible; the show/hide button toggles it.
    /// </summary>
    private bool isEncryptionPasswordVisible;

    /// <summary>
    /// Sayfa yüklendiğinde kayıtlı bir şifreleme parolası olup olmadığı.
    /// </summary>
    private bool hadEncryptionPasswordOnLoad;

    /// <summary>
    /// Called once per restore to build a new confirmation dialog; the restore handler casts that
    /// dialog's DataContext to CloudRecoveryConfirmationViewModel, so the factory must supply one
    /// with that view model.
    /// </summary>
    private readonly Func<CloudRecoveryConfirmationDialog> cloudRecoveryConfirmDialogFactory;
    /// <summary>
    /// Checkbox state for restoring settings; the check step presets it from the offer, and the
    /// user can change it before restoring.
    /// </summary>
    private bool restoreConfigSelected;
    private bool restoreHistorySelected;
    /// <summary>
    /// True during both a cloud check and a cloud restore, so neither action can start while the
    /// other is running.
    /// </summary>
    private bool isCheckingApplicationBackup;
    private bool applicationBackupRestoreAvailable;
    /// <summary>
    /// Offer from the most recent successful check. The restore handler reads it; it is cleared
    /// when a new check starts and after a restore is accepted, so a restore always needs a fresh
    /// check.
    /// </summary>
    private CloudRecoveryOffer? lastApplicationBackupOffer;

    /// <summary>
    /// Receives every collaborator from the caller, because this view creates none of its services
    /// itself.
    /// </summary>
    public SettingsView(
        IBackupServiceControlClient serviceControlClient,
        EmailBackupNotificationService emailNotificationService,
        SmsBackupNotificationService smsNotificationService,
        WhatsAppBackupNotificationService whatsAppNotificationService,
        IProvisioningSettingsReader provisioningReader,
        IConfigurationEditorDialogService dialogService,
        WindowThemeManager themeManager,
        ApplicationVersionProvider versionProvider,
        Func<CloudRecoveryConfirmationDialog> cloudRecoveryConfirmDialogFactory,
        ContactPreferencesControl contactPreferencesControl)
    {
        this.serviceControlClient = serviceControlClient;
        this.emailNotificationService = emailNotificationService;
        this.smsNotificationService = smsNotificationService;
        this.whatsAppNotificationService = whatsAppNotificationService;
        this.provisioningReader = provisioningReader;
        this.dialogService = dialogService;
        this.themeManager = themeManager;
        this.versionProvider = versionProvider;
        this.cloudRecoveryConfirmDialogFactory = cloudRecoveryConfirmDialogFactory;
        ContactPreferencesControl = contactPreferencesControl;

        // Creates the named XAML controls (password boxes, SettingsTabs, EmailTab) that the
        // handlers below use directly.
        InitializeComponent();
        // Makes the XAML bindings resolve against this view's own properties instead of a separate
        // view model.
        DataContext = this;

        // Writes the field directly rather than the property, so no change event is raised for it
        // here.
        currentVersionText = $"Yüklü sürüm: {versionProvider.Version}";
    }

    /// <summary>
    /// "İletişim Tercihleri" sekmesinde gösterilen kontrol.
    /// </summary>
    public ContactPreferencesControl ContactPreferencesControl { get; }

    /// <summary>
    /// Raised only through OnPropertyChanged.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Starts as an empty instance so bindings and handlers have a non-null object before OnLoaded
    /// replaces it with the service's copy.
    /// </summary>
    private BackupConfiguration configuration = new();

    /// <summary>
    /// Editable text behind the e-mail recipients box; it reaches Configuration only when
    /// ApplyEmailRecipientsFromText parses it.
    /// </summary>
    private string recipientsText = string.Empty;

    /// <summary>
    /// Editable SMS numbers text; parsed into Configuration.Sms by ApplySmsRecipientsFromText.
    /// </summary>
    private string phoneNumbersText = string.Empty;

    /// <summary>
    /// Editable WhatsApp numbers text; parsed into Configuration.WhatsApp by
    /// ApplyWhatsAppRecipientsFromText.
    /// </summary>
    private string whatsAppNumbersText = string.Empty;

    /// <summary>
    /// Editable blocked-extension text; parsed only on Save by ApplyExtensionBlacklistFromText.
    /// </summary>
    private string extensionBlacklistText = string.Empty;

    /// <summary>
    /// Single status line shared by all handlers; each action overwrites the previous message.
    /// </summary>
    private string statusMessage = string.Empty;

    private string currentVersionText = string.Empty;

    private string provisioningStatusMessage = string.Empty;

    /// <summary>
    /// Initial prompt shown until the first cloud check replaces it.
    /// </summary>
    private string applicationBackupStatusText = "Bulutta uygulama yedeği olup olmadığını görmek için \"Kontrol Et\"e basın.";

    /// <summary>
    /// Depolama değişmezlik modu seçenekleri; XAML ComboBox kaynağı olarak kullanılır.
    /// </summary>
    public IReadOnlyCollection<StorageImmutabilityMode> ImmutabilityModeOptions { get; } = Enum.GetValues<StorageImmutabilityMode>();

    /// <summary>
    /// Yedek şifreleme biçimi seçenekleri; XAML ComboBox kaynağından okunur ve enum'a
    /// yeni değer eklendiğinde kod tarafındaki seçenek kataloğunu elle güncellemek
    /// gerekmez.
    /// </summary>
    public IReadOnlyCollection<BackupEncryptionFormat> EncryptionFormatOptions { get; } = Enum.GetValues<BackupEncryptionFormat>();

    /// <summary>
    /// Replacing the whole object raises one change event. Edits to nested members such as
    /// Configuration.Encryption.Password raise nothing, so handlers raise the derived property
    /// names themselves after such edits.
    /// </summary>
    public BackupConfiguration Configuration
    {
        get => configuration;
        private set
        {
            configuration = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Private setter: only this view's handlers report status.
    /// </summary>
    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            statusMessage = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Public setter so the text box can bind two-way; setting it does not touch Configuration.
    /// </summary>
    public string RecipientsText
    {
        get => recipientsText;
        set
        {
            recipientsText = value;
            OnPropertyChanged();
        }
    }

    public string PhoneNumbersText
    {
        get => phoneNumbersText;
        set
        {
            phoneNumbersText = value;
            OnPropertyChanged();
        }
    }

    public string WhatsAppNumbersText
    {
        get => whatsAppNumbersText;
        set
        {
            whatsAppNumbersText = value;
            OnPropertyChanged();
        }
    }

    public string ExtensionBlacklistText
    {
        get => extensionBlacklistText;
        set
        {
            extensionBlacklistText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Computed from the theme manager on every read; it has no change event of its own, so
    /// OnToggleThemeClick raises it after toggling.
    /// </summary>
    public string ThemeToggleText => themeManager.IsDarkTheme ? "Açık Temaya Geç" : "Koyu Temaya Geç";

    public string CurrentVersionText
    {
        get => currentVersionText;
        private set
        {
            currentVersionText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Reads Environment.ProcessorCount each time it is read; the value never changes while
    /// running, so no change event is raised for it.
    /// </summary>
    public string ProcessorCountText =>
        $"Bu makinede {Environment.ProcessorCount} mantıksal çekirdek var. Paralellik ağ/API bağlantı sayısıyla sınırlıdır, CPU ile değil - bu yüzden çekirdek sayısını aşan bir değer girmek yasak değildir, bazı hedeflerde (hızlı internet + çok sayıda küçük dosya) işe bile yarayabilir; ama çok yüksek değerler hedef sağlayıcının bağlantı/istek sınırlarına takılabilir. Varsayılanlar ilk kurulumda çekirdek sayısı - 1 ile önerildi, burada dilediğiniz gibi değiştirebilirsiniz.";

    /// <summary>
    /// Also raises EncryptionPasswordVisibilityText because that label is derived from this flag.
    /// </summary>
    public bool IsEncryptionPasswordVisible
    {
        get => isEncryptionPasswordVisible;
        set
        {
            isEncryptionPasswordVisible = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(EncryptionPasswordVisibilityText));
        }
    }

    public string EncryptionPasswordVisibilityText => IsEncryptionPasswordVisible ? "Gizle" : "Göster";

    /// <summary>
    /// Reflects the stored-password flag, not the live box content; typing a password does not
    /// change it until a save succeeds, a reset happens or the page reloads.
    /// </summary>
    public bool IsEncryptionPasswordConfigured => hadEncryptionPasswordOnLoad;

    /// <summary>
    /// Passes the current password to the dialog; a null result means the user cancelled and
    /// nothing changes. Otherwise the new password is written into Configuration and the whole
    /// object is saved. That save includes anything else already written into Configuration, but
    /// not unparsed text in the list boxes.
    /// </summary>
    private async void OnChangeEncryptionPasswordClick(object sender, RoutedEventArgs e)
    {
        string? newPassword = dialogService.ChangeEncryptionPassword(Configuration.Encryption.Password);
        if (newPassword is null)
        {
            StatusMessage = "Şifreleme parolası değiştirilmedi.";
            return;
        }

        Configuration.Encryption.Password = newPassword;
        // ConfigureAwait(true) resumes on the UI thread, which the following StatusMessage update
        // and dialog need.
        bool saved = await serviceControlClient.SetConfigurationAsync(Configuration).ConfigureAwait(true);
        StatusMessage = saved
            ? "Şifreleme parolası değiştirildi ve diske kaydedildi."
            : "Parola bellekte değiştirildi ama diske KAYDEDİLEMEDİ: Yedekleme servisi çalışmıyor.";

        // On failure the new password stays in memory, so a later successful save still stores it;
        // the error dialog repeats the status text.
        if (!saved)
        {
            dialogService.ShowError(StatusMessage, "Şifreleme Parolası Kaydedilemedi");
        }
    }

    private async void OnResetEncryptionPasswordClick(object sender, RoutedEventArgs e)
    {
        // Counts sources with Encrypt set, so the warning can name how many backups will start
        // failing; with three such sources the text names 3, and with none the extra paragraph is
        // left out.
        int encryptedSourceCount = Configuration.FileSystemSources.Count(source => source.Encrypt);
        string encryptedSourceWarning = encryptedSourceCount > 0
            ? $"{Environment.NewLine}{Environment.NewLine}Şu an \"Şifreleme\" açık olan {encryptedSourceCount} dosya kaynağı var - yeni bir parola tanımlayana kadar bu kaynakların yedeklemesi BAŞARISIZ olacak (sessizce şifresiz yedeklenmeyecek, net bir hata verecek)."
            : string.Empty;
        // MessageBoxResult.No is the default button, so pressing Enter does not confirm the reset.
        MessageBoxResult confirmation = AppMessageBox.Show(
            $"Yedekleme Şifreleme Parolasını sıfırlamak üzeresiniz.{Environment.NewLine}{Environment.NewLine}Bu parolayla şifrelenmiş MEVCUT yedekler, bu parolayı tekrar hatırlamadığınız sürece bir daha ASLA açılamaz - bu geri alınamaz.{encryptedSourceWarning}{Environment.NewLine}{Environment.NewLine}Devam edilsin mi?",
            "Parolayı Sıfırla",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);

        if (confirmation != MessageBoxResult.Yes)
        {
            StatusMessage = "Şifreleme parolası sıfırlanmadı.";
            return;
        }

        // Empties both the configuration value and the box, so OnEncryptionPasswordChanged cannot
        // later copy an old value back.
        Configuration.Encryption.Password = string.Empty;
        EncryptionPasswordBox.Clear();

        // Marks the password as not configured before the save is attempted, so the UI shows the
        // reset even if the save then fails.
        hadEncryptionPasswordOnLoad = false;
        OnPropertyChanged(nameof(IsEncryptionPasswordConfigured));

        // Saves at once, so the reset does not wait for the Save button.
        bool saved = await serviceControlClient.SetConfigurationAsync(Configuration).ConfigureAwait(true);
        StatusMessage = saved
            ? "Şifreleme parolası sıfırlandı - artık yeni bir parola tanımlayabilirsiniz."
            : "Parola bellekte sıfırlandı ama diske KAYDEDİLEMEDİ: Yedekleme servisi çalışmıyor.";

        if (!saved)
        {
            dialogService.ShowError(StatusMessage, "Şifreleme Parolası Kaydedilemedi");
        }
    }

    private void OnToggleEncryptionPasswordVisibilityClick(object sender, RoutedEventArgs e)
    {
        IsEncryptionPasswordVisible = !IsEncryptionPasswordVisible;
    }

    /// <summary>
    /// Copies the raw password into Configuration on every keystroke. Unlike the explorer and
    /// download passwords, it is not hashed before it is saved.
    /// </summary>
    private void OnEncryptionPasswordChanged(object sender, RoutedEventArgs e)
    {
        // The type check skips events from any sender that is not a PasswordBox.
        if (sender is PasswordBox passwordBox)
        {
            Configuration.Encryption.Password = passwordBox.Password;
        }
    }

    /// <summary>
    /// Computed from Configuration.Security on each read; since nested changes are not observed,
    /// every place that replaces these options raises this name explicitly.
    /// </summary>
    public string ExplorerAccessStatusText =>
        BackupPasswordHasher.IsConfigured(Configuration.Security.ExplorerAccess)
            ? "Parola tanımlı - Yedek Gezgini açılırken sorulacak."
            : "Parola tanımlı değil - Yedek Gezgini serbestçe açılır.";

    public string DownloadPasswordStatusText =>
        BackupPasswordHasher.IsConfigured(Configuration.Security.Download)
            ? "Parola tanımlı - indirme öncesi ayrıca sorulacak."
            : "Parola tanımlı değil - indirme serbesttir.";

    public bool IsExplorerAccessConfigured => BackupPasswordHasher.IsConfigured(Configuration.Security.ExplorerAccess);

    public bool IsDownloadPasswordConfigured => BackupPasswordHasher.IsConfigured(Configuration.Security.Download);

    /// <summary>
    /// When a password is stored, the user must first verify it against the stored options; when
    /// none is stored, verification is skipped and the options are still reset and saved.
    /// </summary>
    private async void OnClearExplorerAccessPasswordClick(object sender, RoutedEventArgs e)
    {
        if (BackupPasswordHasher.IsConfigured(Configuration.Security.ExplorerAccess) &&
            !dialogService.VerifyPassword(
                Configuration.Security.ExplorerAccess,
                "Yedek Gezgini Erişim Parolasını Kaldır",
                "Kaldırmak için mevcut parolayı girin."))
        {
            StatusMessage = "Parola kaldırma iptal edildi - mevcut parola doğrulanamadı.";
            return;
        }

        // Replaces the options with a fresh default instance instead of editing the old one.
        Configuration.Security.ExplorerAccess = new SecurityPasswordOptions();
        // Clears any new password typed but not yet saved; otherwise the next Save would hash it
        // and set a password again.
        ExplorerAccessPasswordBox.Clear();
        OnPropertyChanged(nameof(ExplorerAccessStatusText));
        OnPropertyChanged(nameof(IsExplorerAccessConfigured));

        // Saved immediately, like the other password actions, without waiting for the main Save.
        bool saved = await serviceControlClient.SetConfigurationAsync(Configuration).ConfigureAwait(true);
        StatusMessage = saved
            ? "Yedek Gezgini erişim parolası kaldırıldı ve diske kaydedildi."
            : "Parola bellekte kaldırıldı ama diske KAYDEDİLEMEDİ: Yedekleme servisi çalışmıyor.";
        if (!saved)
        {
            dialogService.ShowError(StatusMessage, "Parola Kaldırma Kaydedilemedi");
        }
    }

    /// <summary>
    /// Same verify, reset, clear-box and save steps as the explorer password, applied to the
    /// download password.
    /// </summary>
    private async void OnClearDownloadPasswordClick(object sender, RoutedEventArgs e)
    {
        if (BackupPasswordHasher.IsConfigured(Configuration.Security.Download) &&
            !dialogService.VerifyPassword(
                Configuration.Security.Download,
                "Yedek İndirme Parolasını Kaldır",
                "Kaldırmak için mevcut parolayı girin."))
        {
            StatusMessage = "Parola kaldırma iptal edildi - mevcut parola doğrulanamadı.";
            return;
        }

        Configuration.Security.Download = new SecurityPasswordOptions();
        DownloadPasswordBox.Clear();
        OnPropertyChanged(nameof(DownloadPasswordStatusText));
        OnPropertyChanged(nameof(IsDownloadPasswordConfigured));

        bool saved = await serviceControlClient.SetConfigurationAsync(Configuration).ConfigureAwait(true);
        StatusMessage = saved
            ? "Yedek indirme parolası kaldırıldı ve diske kaydedildi."
            : "Parola bellekte kaldırıldı ama diske KAYDEDİLEMEDİ: Yedekleme servisi çalışmıyor.";
        if (!saved)
        {
            dialogService.ShowError(StatusMessage, "Parola Kaldırma Kaydedilemedi");
        }
    }

    /// <summary>
    /// Kutulara girilen parolaları hash'leyerek yapılandırmaya taşır; ham değer yapılandırmaya yazılmaz.
    /// </summary>
    private void ApplySecurityPasswordsFromInput()
    {
        // An empty box means "keep the current value": only non-empty input replaces the stored
        // hash, and removal happens only through the Clear buttons.
        if (!string.IsNullOrEmpty(ExplorerAccessPasswordBox.Password))
        {
            Configuration.Security.ExplorerAccess = BackupPasswordHasher.Hash(ExplorerAccessPasswordBox.Password);
            // The box is cleared after hashing, so a second Save does not hash the same input
            // again.
            ExplorerAccessPasswordBox.Clear();
        }

        if (!string.IsNullOrEmpty(DownloadPasswordBox.Password))
        {
            Configuration.Security.Download = BackupPasswordHasher.Hash(DownloadPasswordBox.Password);
            DownloadPasswordBox.Clear();
        }

        // Raised whether or not anything changed, which keeps the status labels in step after
        // every Save.
        OnPropertyChanged(nameof(ExplorerAccessStatusText));
        OnPropertyChanged(nameof(DownloadPasswordStatusText));
        OnPropertyChanged(nameof(IsExplorerAccessConfigured));
        OnPropertyChanged(nameof(IsDownloadPasswordConfigured));
    }

    public string ProvisioningStatusMessage
    {
        get => provisioningStatusMessage;
        private set
        {
            provisioningStatusMessage = value;
            OnPropertyChanged();
        }
    }

    private void OnCheckProvisioningClick(object sender, RoutedEventArgs e)
    {
        // Runs the diagnostics synchronously on the UI thread when the button is clicked.
        ProvisioningDiagnosticsResult diagnostics = provisioningReader.Diagnose();
        ProvisioningStatusMessage = BuildProvisioningStatusMessage(diagnostics);
    }

    /// <summary>
    /// On failure it shows the error and the file path that was checked; on success it reports only
    /// whether the e-mail and storage blocks are present, not what they contain.
    /// </summary>
    private static string BuildProvisioningStatusMessage(ProvisioningDiagnosticsResult diagnostics)
    {
        if (!diagnostics.Success)
        {
            return $"Provizyon dosyası doğrulanamadı: {diagnostics.ErrorMessage}{Environment.NewLine}Kontrol edilen yol: {diagnostics.FilePath}";
        }

        ProvisioningEmailSettings? email = diagnostics.Email;
        ProvisioningStorageSettings? storage = diagnostics.Storage;

        return $"Provizyon dosyası başarıyla doğrulandı.{Environment.NewLine}Yol: {diagnostics.FilePath}{Environment.NewLine}E-posta bloğu: {(email is null ? "yok" : "var")}, Storage bloğu: {(storage is null ? "yok" : "var")}";
    }

    /// <summary>
    /// Sayfa her yüklendiğinde yapılandırma servisten yeniden okunur.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A null result means the service did not answer; Configuration then keeps its earlier
        // object, either the empty initial one or the last one loaded.
        BackupConfiguration? loaded = await serviceControlClient.GetConfigurationAsync().ConfigureAwait(true);
        if (loaded is null)
        {
            StatusMessage = "Yedekleme servisi çalışmıyor. Ayarlar yüklenemedi - lütfen servisin çalıştığından emin olup tekrar deneyin.";
            return;
        }

        // The loaded object replaces the old one entirely, and the text properties below are
        // rebuilt from it, so any unsaved text edits are discarded.
        Configuration = loaded;

        RecipientsText = FormatEmailRecipients(Configuration.Email.DefaultRecipients);
        PhoneNumbersText = FormatPhoneNumbers(Configuration.Sms.DefaultRecipients);
        WhatsAppNumbersText = FormatPhoneNumbers(Configuration.WhatsApp.DefaultRecipients);
        ExtensionBlacklistText = FormatExtensionBlacklist(Configuration.RansomwareProtection.BlacklistedExtensions);

        // Puts the stored encryption password into the box so it can be shown or edited.
        EncryptionPasswordBox.Password = Configuration.Encryption.Password;
        // A password made only of whitespace counts as not configured.
        hadEncryptionPasswordOnLoad = !string.IsNullOrWhiteSpace(Configuration.Encryption.Password);
        // Nested values changed without events, so every derived security property is raised here.
        OnPropertyChanged(nameof(IsEncryptionPasswordConfigured));
        OnPropertyChanged(nameof(ExplorerAccessStatusText));
        OnPropertyChanged(nameof(DownloadPasswordStatusText));
        OnPropertyChanged(nameof(IsExplorerAccessConfigured));
        OnPropertyChanged(nameof(IsDownloadPasswordConfigured));

        StatusMessage = "Ayarlar yüklendi.";
    }

    private async void OnToggleThemeClick(object sender, RoutedEventArgs e)
    {
        // The theme is applied per window; if this control is not hosted in a window yet, the
        // click does nothing.
        Window? window = Window.GetWindow(this);
        if (window is null)
        {
            return;
        }

        await themeManager.ToggleAsync(window).ConfigureAwait(true);
        OnPropertyChanged(nameof(ThemeToggleText));
    }

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        // Recipients are parsed first because ValidateEmailSettings reads the parsed list.
        ApplyEmailRecipientsFromText();

        // If validation fails, the method returns before the other lists are applied or passwords
        // hashed, so nothing is saved and the password boxes keep what was typed.
        if (!ValidateEmailSettings())
        {
            return;
        }

        ApplySmsRecipientsFromText();
        ApplyWhatsAppRecipientsFromText();
        ApplySecurityPasswordsFromInput();
        // All text and password input is folded into Configuration before the single save call
        // below.
        ApplyExtensionBlacklistFromText();

        bool saved = await serviceControlClient.SetConfigurationAsync(Configuration).ConfigureAwait(true);
        StatusMessage = saved
            ? "Ayarlar kaydedildi."
            : "Ayarlar KAYDEDİLEMEDİ: Yedekleme servisi çalışmıyor.";

        if (!saved)
        {
            dialogService.ShowError(StatusMessage, "Ayarlar Kaydedilemedi");
        }
        else if (!hadEncryptionPasswordOnLoad && !string.IsNullOrWhiteSpace(Configuration.Encryption.Password))
        {
            // After a successful save that stores a first encryption password, the page treats the
            // password as configured without reloading.
            hadEncryptionPasswordOnLoad = true;
            OnPropertyChanged(nameof(IsEncryptionPasswordConfigured));
        }
    }

    /// <summary>
    /// Always returns false, so it can be the right side of an || in a validation expression; it
    /// also switches to the e-mail tab to show the problem.
    /// </summary>
    private bool FailEmailSettings(string message)
    {
        StatusMessage = message;
        SettingsTabs.SelectedItem = EmailTab;

        return false;
    }

    /// <summary>
    /// When e-mail is disabled, validation always passes. When it is enabled, there must be at
    /// least one recipient: an empty list fails, and one recipient is enough.
    /// </summary>
    private bool ValidateEmailSettings()
    {
        if (!Configuration.Email.IsEnabled)
        {
            return true;
        }

        return Configuration.Email.DefaultRecipients.Count != 0 ||
               FailEmailSettings("E-posta bildirimi için en az bir alıcı tanımlanmalı.");
    }

    private async void OnTestEmailClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The parsed list, including any sender address added for the test, stays in
            // Configuration until the next Save parses RecipientsText again.
            ApplyEmailRecipientsFromText();
            EnsureTestEmailRecipient();

            // Checks run in order and the first failure writes its own message, so the user sees
            // one reason at a time.
            if (!CanSendTestEmail())
            {
                return;
            }

            if (!ValidateEmailSettings())
            {
                return;
            }

            // Sends a made-up successful run through the real notification service; any exception
            // is caught below and shown in the status line.
            await emailNotificationService.NotifyBackupCompletedAsync(Configuration, CreateTestBackupRunResult()).ConfigureAwait(true);
            StatusMessage = "Test e-postası gönderildi.";
        }
        catch (Exception exception)
        {
            StatusMessage = "E-posta testi başarısız: " + exception.Message;
        }
    }

    private async void OnTestSmsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The parsed numbers stay in Configuration after the test, just as in the e-mail test.
            ApplySmsRecipientsFromText();

            if (!CanSendTestSms())
            {
                return;
            }

            await smsNotificationService.NotifyBackupCompletedAsync(Configuration, CreateTestBackupRunResult()).ConfigureAwait(true);
            StatusMessage = "Test SMS'i gönderildi.";
        }
        catch (Exception exception)
        {
            StatusMessage = "SMS testi başarısız: " + exception.Message;
        }
    }

    /// <summary>
    /// Requires SMS enabled, at least one number and success notifications on, because the test run
    /// is reported as succeeded and would not use the success template otherwise.
    /// </summary>
    private bool CanSendTestSms()
    {
        if (!Configuration.Sms.IsEnabled)
        {
            StatusMessage = "Test için SMS bildirimi aktif olmalı.";
            return false;
        }

        if (Configuration.Sms.DefaultRecipients.Count == 0)
        {
            StatusMessage = "Test için en az bir telefon numarası tanımlanmalı.";
            return false;
        }

        if (!Configuration.Sms.NotifyOnSuccess)
        {
            StatusMessage = "Test SMS'i başarılı sonuç şablonunu kullandığı için başarılı bildirim aktif olmalı.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Same steps as the SMS test, using the WhatsApp settings and numbers.
    /// </summary>
    private async void OnTestWhatsAppClick(object sender, RoutedEventArgs e)
    {
        try
        {
            ApplyWhatsAppRecipientsFromText();

            if (!CanSendTestWhatsApp())
            {
                return;
            }

            await whatsAppNotificationService.NotifyBackupCompletedAsync(Configuration, CreateTestBackupRunResult()).ConfigureAwait(true);
            StatusMessage = "Test WhatsApp mesajı gönderildi.";
        }
        catch (Exception exception)
        {
            StatusMessage = "WhatsApp testi başarısız: " + exception.Message;
        }
    }

    /// <summary>
    /// Same three checks as CanSendTestSms, applied to the WhatsApp settings.
    /// </summary>
    private bool CanSendTestWhatsApp()
    {
        if (!Configuration.WhatsApp.IsEnabled)
        {
            StatusMessage = "Test için WhatsApp bildirimi aktif olmalı.";
            return false;
        }

        if (Configuration.WhatsApp.DefaultRecipients.Count == 0)
        {
            StatusMessage = "Test için en az bir telefon numarası tanımlanmalı.";
            return false;
        }

        if (!Configuration.WhatsApp.NotifyOnSuccess)
        {
            StatusMessage = "Test WhatsApp mesajı başarılı sonuç şablonunu kullandığı için başarılı bildirim aktif olmalı.";
            return false;
        }

        return true;
    }

    private void ApplyEmailRecipientsFromText()
    {
        // Replaces the list with a new one instead of merging, so entries deleted from the text
        // disappear.
        Configuration.Email.DefaultRecipients = ParseEmailRecipients(RecipientsText).ToList();
    }

    private void ApplySmsRecipientsFromText()
    {
        Configuration.Sms.DefaultRecipients = ParsePhoneNumbers(PhoneNumbersText).ToList();
    }

    private void ApplyWhatsAppRecipientsFromText()
    {
        Configuration.WhatsApp.DefaultRecipients = ParsePhoneNumbers(WhatsAppNumbersText).ToList();
    }

    /// <summary>
    /// Test e-postası için alıcı tanımlı değilse gönderici adresi alıcı olarak eklenir.
    /// </summary>
    private void EnsureTestEmailRecipient()
    {
        // Nothing is added when recipients already exist or the sender address is blank; if both
        // are empty, CanSendTestEmail then reports the missing recipient.
        if (Configuration.Email.DefaultRecipients.Count > 0 || string.IsNullOrWhiteSpace(Configuration.Email.FromAddress))
        {
            return;
        }

        Configuration.Email.DefaultRecipients.Add(new EmailRecipient(Configuration.Email.FromAddress));
    }

    private bool CanSendTestEmail()
    {
        if (!Configuration.Email.IsEnabled)
        {
            StatusMessage = "Test için e-posta bildirimi aktif olmalı.";
            return false;
        }

        if (Configuration.Email.DefaultRecipients.Count == 0)
        {
            StatusMessage = "Test için en az bir alıcı tanımlanmalı.";
            return false;
        }

        if (!Configuration.Email.NotifyOnSuccess)
        {
            StatusMessage = "Test e-postası başarılı sonuç şablonunu kullandığı için başarılı bildirim aktif olmalı.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds a made-up successful run that started two minutes ago, with one database result and
    /// one local target of 128 × 1024 × 1024 = 134,217,728 bytes. The id is "test-" followed by a
    /// GUID written as 32 hex digits.
    /// </summary>
    private static BackupRunResult CreateTestBackupRunResult()
    {
        DateTimeOffset startedAt = DateTimeOffset.UtcNow.AddMinutes(-2);
        DateTimeOffset finishedAt = DateTimeOffset.UtcNow;
        BackupRunResult testRun = new(
            $"test-{Guid.NewGuid():N}",
            BackupRunStatus.Succeeded,
            startedAt,
            finishedAt,
            [
                new DatabaseBackupResult(
                    "chrono-backup-test.bak",
                    128L * 1024 * 1024,
                    startedAt,
                    "Test",
                    "DemoDatabase"),
            ],
            [
                new BackupTargetResult(
                    "test-target",
                    "Test hedef",
                    StorageProviderKind.LocalFileSystem,
                    BackupTargetStatus.Succeeded,
                    "Test bildirimi başarıyla oluşturuldu.",
                    "chrono-backup-test.bak",
                    128L * 1024 * 1024),
            ],
            "Bu mesaj Chrono Backup HTML bildirim şablonunu test etmek için gönderildi.");
        return testRun;
    }

    private static IEnumerable<EmailRecipient> ParseEmailRecipients(string text)
    {
        // Keeps the first occurrence of each recipient in input order.
        List<EmailRecipient> recipients = [];
        HashSet<string> seenRecipients = new(StringComparer.OrdinalIgnoreCase);

        // Separators are CR, LF, semicolon and comma; entries are trimmed and empty ones dropped,
        // so blank lines and trailing commas are harmless.
        foreach (string value in text.Split(['\r', '\n', ';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            EmailRecipient recipient = ParseEmailRecipient(value);
            // An entry such as "cc:" with nothing after the prefix gives a blank address and is
            // skipped.
            if (string.IsNullOrWhiteSpace(recipient.Address))
            {
                continue;
            }

            if (seenRecipients.Add($"{recipient.Kind}:{recipient.Address}"))
            {
                recipients.Add(recipient);
            }
        }

        return recipients;
    }

    private static string FormatEmailRecipients(IEnumerable<EmailRecipient> recipients)
    {
        // One recipient per line, the same layout the parser accepts back.
        return string.Join(Environment.NewLine, recipients.Select(FormatEmailRecipient));
    }

    private static IEnumerable<string> ParsePhoneNumbers(string text)
    {
        List<string> numbers = [];
        HashSet<string> seenNumbers = new(StringComparer.OrdinalIgnoreCase);

        foreach (string value in text.Split(['\r', '\n', ';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Removes every space and every leading plus sign: "+90 555 123 4567" becomes
            // "905551234567". Other characters such as dashes or parentheses are kept.
            string phoneNumber = value.Replace(" ", string.Empty).TrimStart('+');
            // Duplicates are checked after normalizing, so "+90555…" and "90555…" collapse into
            // one number.
            if (!string.IsNullOrWhiteSpace(phoneNumber) && seenNumbers.Add(phoneNumber))
            {
                numbers.Add(phoneNumber);
            }
        }

        return numbers;
    }

    private static string FormatPhoneNumbers(IEnumerable<string> phones)
    {
        // One number per line, so loading and saving without edits keeps the list the same.
        return string.Join(Environment.NewLine, phones);
    }

    private void ApplyExtensionBlacklistFromText()
    {
        Configuration.RansomwareProtection.BlacklistedExtensions = ParseExtensionBlacklist(ExtensionBlacklistText).ToList();
    }

    private static IReadOnlyList<string> ParseExtensionBlacklist(string text)
    {
        HashSet<string> seenExtensions = new(StringComparer.OrdinalIgnoreCase);
        List<string> extensions = [];
        // Unlike the recipient parser, semicolons are not separators here, and trimming is done
        // below.
        foreach (string value in text.Split([',', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            string trimmed = value.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            // Adds a leading dot when missing and lower-cases the result: "EXE, .Exe\n locky"
            // gives ".exe" and ".locky", with the second ".exe" dropped as a duplicate.
            string normalized = (trimmed.StartsWith('.') ? trimmed : "." + trimmed).ToLowerInvariant();
            if (seenExtensions.Add(normalized))
            {
                extensions.Add(normalized);
            }
        }

        return extensions;
    }

    private static string FormatExtensionBlacklist(IEnumerable<string> extensions)
    {
        return string.Join(Environment.NewLine, extensions);
    }

    private static EmailRecipient ParseEmailRecipient(string value)
    {
        // Prefixes are matched ignoring case and the rest is trimmed: "BCC: ops@x" gives a Bcc
        // recipient "ops@x". "bcc:" does not start with "cc:", so the order of these checks does
        // not matter.
        if (value.StartsWith("cc:", StringComparison.OrdinalIgnoreCase))
        {
            return new EmailRecipient(value[3..].Trim(), null, EmailRecipientKind.Cc);
        }

        if (value.StartsWith("bcc:", StringComparison.OrdinalIgnoreCase))
        {
            return new EmailRecipient(value[4..].Trim(), null, EmailRecipientKind.Bcc);
        }

        if (value.StartsWith("to:", StringComparison.OrdinalIgnoreCase))
        {
            return new EmailRecipient(value[3..].Trim(), null, EmailRecipientKind.To);
        }

        // An entry without a prefix uses the one-argument constructor and keeps whatever default
        // kind it sets.
        return new EmailRecipient(value.Trim());
    }

    private static string FormatEmailRecipient(EmailRecipient recipient)
    {
        // Only Cc and Bcc get a prefix; To and any other kind are written bare, so a "to:" typed
        // by the user is not written back.
        string prefix = recipient.Kind switch
        {
            EmailRecipientKind.Cc => "cc:",
            EmailRecipientKind.Bcc => "bcc:",
            _ => string.Empty,
        };

        return prefix + recipient.Address;
    }

    public bool RestoreConfigSelected
    {
        get => restoreConfigSelected;
        set
        {
            restoreConfigSelected = value;
            OnPropertyChanged();
            // Restore availability depends on the selections, so that derived flag is raised too.
            OnPropertyChanged(nameof(CanRestoreApplicationBackup));
        }
    }

    public bool RestoreHistorySelected
    {
        get => restoreHistorySelected;
        set
        {
            restoreHistorySelected = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanRestoreApplicationBackup));
        }
    }

    public bool IsCheckingApplicationBackup
    {
        get => isCheckingApplicationBackup;
        private set
        {
            isCheckingApplicationBackup = value;
            // Raises both Can* properties, because each depends on the busy flag.
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanCheckApplicationBackup));
            OnPropertyChanged(nameof(CanRestoreApplicationBackup));
        }
    }

    public string ApplicationBackupStatusText
    {
        get => applicationBackupStatusText;
        private set
        {
            applicationBackupStatusText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Geri yükleme yalnızca "Kontrol Et" bulutta bir uygulama yedeği bulduktan sonra kullanılabilir.
    /// </summary>
    public bool ApplicationBackupRestoreAvailable
    {
        get => applicationBackupRestoreAvailable;
        private set
        {
            applicationBackupRestoreAvailable = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(CanRestoreApplicationBackup));
        }
    }

    /// <summary>
    /// Blocks a new check only while a check or restore is running.
    /// </summary>
    public bool CanCheckApplicationBackup => !IsCheckingApplicationBackup;

    /// <summary>
    /// All three conditions must hold: not busy, an offer found by the last check, and at least one
    /// box ticked. For example, an offer found with both boxes unticked keeps Restore disabled.
    /// </summary>
    public bool CanRestoreApplicationBackup =>
        !IsCheckingApplicationBackup &&
        ApplicationBackupRestoreAvailable &&
        (RestoreConfigSelected || RestoreHistorySelected);

    private void ResetApplicationBackupCheckState(string statusText)
    {
        // Sets the busy flag first and drops the stored offer, so a stale offer cannot be restored
        // while the new check runs or after it fails.
        IsCheckingApplicationBackup = true;
        ApplicationBackupStatusText = statusText;
        ApplicationBackupRestoreAvailable = false;
        lastApplicationBackupOffer = null;
    }

    private async void OnCheckApplicationBackupClick(object sender, RoutedEventArgs e)
    {
        ResetApplicationBackupCheckState("Bulutta uygulama yedeği aranıyor...");
        try
        {
            // forceCheck: true asks the service for a fresh check on every click.
            CloudRecoveryOffer? offer = await serviceControlClient.GetCloudRecoveryOfferAsync(forceCheck: true).ConfigureAwait(true);
            lastApplicationBackupOffer = offer;

            // When nothing is found, both boxes are unticked, so a later offer cannot inherit old
            // selections.
            if (offer is null || !offer.HasAnyOffer)
            {
                ApplicationBackupStatusText = "Bulutta uygulama yedeği bulunamadı.";
                RestoreConfigSelected = false;
                RestoreHistorySelected = false;
                return;
            }

            List<string> foundItems = [];
            if (offer.HasSettingsOffer)
            {
                foundItems.Add("uygulama ayarları");
            }

            if (offer.HasHistoryOffer)
            {
                foundItems.Add("yedekleme tarihçesi");
            }

            ApplicationBackupStatusText = "Bulutta bulundu: " + string.Join(", ", foundItems) +
                                          ". Geri yüklemek istediklerinizi seçip \"Geri Yükle\"ye basın.";
            // Ticks exactly the kinds that were found: a settings-only offer ticks the settings
            // box and leaves history unticked.
            RestoreConfigSelected = offer.HasSettingsOffer;
            RestoreHistorySelected = offer.HasHistoryOffer;
            ApplicationBackupRestoreAvailable = true;
        }
        catch (Exception exception)
        {
            // On error, availability stays false from the reset, so Restore stays disabled.
            ApplicationBackupStatusText = "Kontrol sırasında hata oluştu: " + exception.Message;
        }
        finally
        {
            // Clears the busy flag on every path, including early returns and errors.
            IsCheckingApplicationBackup = false;
        }
    }

    private async void OnRestoreApplicationBackupClick(object sender, RoutedEventArgs e)
    {
        // Uses the offer stored by the last check rather than asking the service again.
        CloudRecoveryOffer? offer = lastApplicationBackupOffer;
        if (offer is null || !offer.HasAnyOffer)
        {
            return;
        }

        // A ticked box counts only if the stored offer includes that kind, so ticking a kind that
        // was not found has no effect.
        bool restoreSettings = RestoreConfigSelected && offer.HasSettingsOffer;
        bool restoreHistory = RestoreHistorySelected && offer.HasHistoryOffer;
        if (!restoreSettings && !restoreHistory)
        {
            ApplicationBackupStatusText = "Geri yüklemek için en az bir tür seçin.";
            return;
        }

        Window? window = Window.GetWindow(this);
        if (window is null)
        {
            return;
        }

        List<string> selectedItems = [];
        if (restoreSettings)
        {
            selectedItems.Add("• Uygulama ayarları (kaynaklar/hedefler/işler)");
        }

        if (restoreHistory)
        {
            selectedItems.Add("• Yedekleme tarihçesi");
        }

        // The empty entry becomes a blank line between the list and the question when joined with
        // newlines.
        selectedItems.Add(string.Empty);
        selectedItems.Add("Bu makinedeki mevcut veriler seçtiğiniz türler için buluttaki kopyayla değiştirilecek. Devam edilsin mi?");

        CloudRecoveryConfirmationDialog dialog = cloudRecoveryConfirmDialogFactory();
        dialog.Owner = window;
        // The current theme is applied before the dialog is shown, so it opens in the same theme
        // as its owner.
        themeManager.ApplyCurrent(dialog);
        CloudRecoveryConfirmationViewModel viewModel = (CloudRecoveryConfirmationViewModel)dialog.DataContext;
        viewModel.HeaderText = "Uygulama Yedeğini Geri Yükle";
        viewModel.Message = string.Join(Environment.NewLine, selectedItems);

        // ShowDialog returns a nullable bool; both null and false count as cancel.
        if (!dialog.ShowDialog().GetValueOrDefault())
        {
            ApplicationBackupStatusText = "Geri yükleme iptal edildi.";
            return;
        }

        // A second confirmation, defaulting to No, is required before anything is overwritten.
        if (AppMessageBox.Show(
                "Bu işlem GERİ ALINAMAZ: seçtiğiniz veriler buluttaki kopyayla ÜZERİNE YAZILACAK. Emin misiniz?",
                "Son Onay",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
        {
            ApplicationBackupStatusText = "Geri yükleme iptal edildi.";
            return;
        }

        // Marks the view busy for the whole restore, which disables both the check and restore
        // buttons.
        IsCheckingApplicationBackup = true;

        ApplicationBackupStatusText = "Seçilen veriler geri yükleniyor, lütfen bekleyiniz...";
        try
        {
            BackupServiceCommandResult result = await serviceControlClient.ApplyCloudRecoveryAsync(restoreSettings, restoreHistory).ConfigureAwait(true);
            ApplicationBackupStatusText = result.Message;
            if (result.Accepted)
            {
                // After an accepted restore the offer is used up, so restoring again needs a new
                // check.
                ApplicationBackupRestoreAvailable = false;
                lastApplicationBackupOffer = null;
                if (restoreSettings)
                {
                    // The restored settings are read back so that a later Save starts from them.
                    OnLoaded(this, new RoutedEventArgs());
                }
            }
            else
            {
                // When the service refuses, its message is shown both in the status line and in an
                // error dialog.
                dialogService.ShowError(result.Message, "Uygulama Yedeği Geri Yüklenemedi");
            }
        }
        catch (Exception exception)
        {
            ApplicationBackupStatusText = "Geri yükleme sırasında hata oluştu: " + exception.Message;
            dialogService.ShowError(ApplicationBackupStatusText, "Uygulama Yedeği Geri Yüklenemedi");
        }
        finally
        {
            IsCheckingApplicationBackup = false;
        }
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when called from a setter without
    /// arguments; derived properties are raised by passing their names explicitly.
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
