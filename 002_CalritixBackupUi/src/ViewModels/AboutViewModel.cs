/*
 * Shows the about window's product details, version, license state and, only for tenant admins,
 * the activation key. License state comes from reading and RSA-verifying the license file on disk,
 * using a public key from the provisioning general settings. The activation key and admin flag
 * come from the runtime state store. Both commands open a themed modal dialog and then re-read the
 * key and license state, so changes made in the dialog appear once it closes.
 */
using Calritix.Backup.Ui.Activation;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;
using Calritix.Platform.Common.Mvvm;
using Microsoft.Extensions.Logging;

namespace Calritix.Backup.Ui.ViewModels;

/// <summary>
/// İstemci uygulamasının (Chrono Backup) hakkında penceresi için VM: ürün bilgisi, sürüm, imzalı lisans dosyasından okunan
/// lisans durumu/geçerlilik tarihi ve yalnızca tenant yöneticisine gösterilen aktivasyon anahtarı; yeniden aktive etme ve yenileme pencerelerini açar.
/// </summary>
public sealed class AboutViewModel : ViewModelBase
{
    /// <summary>
    /// A future expiry at most this many whole days away sets LicenseExpiryIsWarning. For example,
    /// 14.9 days truncates to 14 and warns, while 15.2 becomes 15 and does not.
    /// </summary>
    private const int LicenseExpiryWarnDays = 14;

    /// <summary>
    /// Each command invocation calls its factory, so every click gets a new dialog instance.
    /// </summary>
    private readonly Func<ActivationDialog> activationDialogFactory;
    private readonly Func<TenantActivationRenewalDialog> renewalDialogFactory;
    private readonly IActivationRuntimeStateStore runtimeStateStore;
    private readonly WindowThemeManager themeManager;

    public AboutViewModel(
        ApplicationVersionProvider versionProvider,
        Func<ActivationDialog> activationDialogFactory,
        Func<TenantActivationRenewalDialog> renewalDialogFactory,
        IActivationRuntimeStateStore runtimeStateStore,
        WindowThemeManager themeManager)
    {
        DisplayVersion = versionProvider.DisplayVersion;
        this.activationDialogFactory = activationDialogFactory;
        this.renewalDialogFactory = renewalDialogFactory;
        this.runtimeStateStore = runtimeStateStore;
        this.themeManager = themeManager;
        ReactivateCommand = new RelayCommand(() =>
        {
            // ShowDialog blocks until the dialog closes, so the two refresh calls after it see
            // whatever the dialog wrote to the state store or license file.
            var dialog = activationDialogFactory();
            themeManager.ApplyCurrent(dialog);
            dialog.ShowDialog();
            RefreshActivationKeyFromState();
            RefreshLicenseStatus();
        });
        RenewActivationCommand = new RelayCommand(() =>
        {
            var dialog = renewalDialogFactory();
            themeManager.ApplyCurrent(dialog);
            dialog.ShowDialog();
            RefreshActivationKeyFromState();
            RefreshLicenseStatus();
        });
        // Fills the key and license fields once at construction; afterwards they change only when
        // one of the two dialogs closes.
        RefreshActivationKeyFromState();
        RefreshLicenseStatus();
    }

    public string ProductName => "Chrono Backup";
    public string ProductTagline => "Veritabanı ve Dosya yedekleyici istemcisi";
    public string CompanyName => "Calritix Sistem Araçları";
    public string DisplayVersion { get; }
    /// <summary>
    /// The year is read from the clock on every get, not fixed at construction.
    /// </summary>
    public string CopyrightText => $"© {DateTime.Now.Year} Calritix Sistem Araçları. Tüm hakları saklıdır.";

    private string licenseStatusText = "-";
    public string LicenseStatusText
    {
        get => licenseStatusText;
        private set => SetProperty(ref licenseStatusText, value);
    }

    private string licenseStatusColor = "#6B7280";
    public string LicenseStatusColor
    {
        get => licenseStatusColor;
        private set => SetProperty(ref licenseStatusColor, value);
    }

    private string licenseExpiryText = "-";
    public string LicenseExpiryText
    {
        get => licenseExpiryText;
        private set => SetProperty(ref licenseExpiryText, value);
    }

    private bool licenseExpiryIsWarning;
    public bool LicenseExpiryIsWarning
    {
        get => licenseExpiryIsWarning;
        private set => SetProperty(ref licenseExpiryIsWarning, value);
    }

    private bool licenseExpiryIsExpired;
    public bool LicenseExpiryIsExpired
    {
        get => licenseExpiryIsExpired;
        private set => SetProperty(ref licenseExpiryIsExpired, value);
    }

    // Kurulumun aktivasyon anahtarı; yalnızca tenant yöneticisine gösterilir.
    private string? activationKey;
    public string? ActivationKey
    {
        get => activationKey;
        private set
        {
            // SetProperty reports true only when the value actually changed, and only then is the
            // dependent HasActivationKeyForAdmin change raised.
            if (SetProperty(ref activationKey, value))
                OnPropertyChanged(nameof(HasActivationKeyForAdmin));
        }
    }

    public bool HasActivationKeyForAdmin => !string.IsNullOrWhiteSpace(ActivationKey);

    private void RefreshActivationKeyFromState()
    {
        var state = runtimeStateStore.TryRead();
        // A missing state, a non-admin state, or a blank key all clear the key, which also turns
        // HasActivationKeyForAdmin false.
        ActivationKey = state is { IsTenantAdmin: true } && !string.IsNullOrWhiteSpace(state.ActivationKey) ? state.ActivationKey : null;
    }

    private void RefreshLicenseStatus()
    {
        // An inactive result always comes with a null expiry, so it shows the no-expiry text and
        // clears both flags.
        var (active, expiresAt) = TryReadActivationStatus();
        LicenseStatusText = active ? "✓ Aktif" : "✗ Aktif Değil";
        LicenseStatusColor = active ? "#16A34A" : "#DC2626";
        if (expiresAt.HasValue)
        {
            var exp = expiresAt.Value.ToLocalTime();
            // The cast truncates toward zero: 20.7 days gives 20 and "20 gün kaldı", and -3.2
            // gives -3, which shows the expired text and sets LicenseExpiryIsExpired.
            var days = (int)(exp - DateTimeOffset.Now).TotalDays;
            LicenseExpiryText = days > 0 ? $"{exp:dd.MM.yyyy}  ({days} gün kaldı)" : $"{exp:dd.MM.yyyy}  (Süresi doldu)";
            LicenseExpiryIsExpired = days <= 0;
            LicenseExpiryIsWarning = days > 0 && days <= LicenseExpiryWarnDays;
        }
        else
        {
            LicenseExpiryText = "Süresiz";
            LicenseExpiryIsExpired = false;
            LicenseExpiryIsWarning = false;
        }
    }

    /// <summary>
    /// Reports active only when the file exists, a public key is configured, and the signature
    /// verifies. The expiry comes from the claims, and null means no expiry. The listed read,
    /// format, JSON and crypto exceptions map to (false, null); any other exception reaches the
    /// caller.
    /// </summary>
    private static (bool IsActive, DateTimeOffset? ExpiresAt) TryReadActivationStatus()
    {
        try
        {
            if (!File.Exists(ActivationFileLocator.FilePath))
                return (false, null);
            // Doğrulama için açık anahtar provisioning genel ayarlarından okunur.
            var general = new Calritix.Backup.Infrastructure.Provisioning.ProvisioningSettingsReader().TryReadGeneralSettings();
            // Without a public key the signature cannot be checked, so the license is reported as
            // not active.
            if (general is null || string.IsNullOrWhiteSpace(general.ActivationPublicKeyPem))
                return (false, null);

            var file = ActivationLicenseFileFormat.Read(File.ReadAllBytes(ActivationFileLocator.FilePath));
            using var verifier = new RsaActivationLicenseVerifier(general.ActivationPublicKeyPem);
            if (!verifier.Verify(file))
                return (false, null);

            var claims = ActivationLicenseClaims.FromJsonBytes(file.Payload);
            // The claims are parsed only after verification succeeds; a null ExpiresAtUtc is shown
            // as "Süresiz".
            return (true, claims.ExpiresAtUtc);
        }
        catch (Exception ex) when (ex is IOException
                                    or UnauthorizedAccessException
                                    or InvalidDataException
                                    or System.Text.Json.JsonException
                                    or System.Security.Cryptography.CryptographicException)
        {
            // Bilinen okuma/doğrulama hataları lisansı "Aktif Değil" olarak gösterir.
            return (false, null);
        }
    }

    public RelayCommand ReactivateCommand { get; }

    public RelayCommand RenewActivationCommand { get; }
}
