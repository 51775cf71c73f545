/*
 * Fills an About page with the app version, license status and expiry, activation contact details
 * and an activation key shown only to tenant admins. It also offers commands to reactivate, renew
 * or copy that key. InitializeAsync calls LoadInfo, which reads the settings store and checks the
 * license file's signature against the public key from the provisioning settings. It then derives
 * the expiry text and flags from the verified claims. The reactivate and renew commands call
 * LoadInfo again after their modal dialog closes, so the page shows any change the dialog made.
 */
using System.Windows;
using Calritix.Bvas.Core.Interfaces.Settings;
using Calritix.Bvas.Core.Settings;
using Calritix.Bvas.Ui.Activation;
using Calritix.Bvas.Ui.Common;
using Calritix.Bvas.Ui.Converters;
using Calritix.Bvas.Ui.Dialogs;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Calritix.Platform.Activation.Ui;

namespace Calritix.Bvas.Ui.ViewModels.Modules.Administration;

public partial class AboutViewModel : BaseViewModel
{
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IDialogService _dialogService;
    private readonly BvsaProvisioningSettingsReader _provisioningReader;
    private readonly IActivationRuntimeStateStore _runtimeStateStore;
    private readonly Func<ActivationDialog> _activationDialogFactory;
    private readonly Func<TenantActivationRenewalDialog> _renewalDialogFactory;

    [ObservableProperty] private string appTitle = "Calritix İş Uygulamaları";
    [ObservableProperty] private string subTitle = "Birleşik Veri Aktarım Sistemi";
    [ObservableProperty] private string appVersion = "-";
    [ObservableProperty] private string licenseStatusText = "-";
    [ObservableProperty] private string licenseStatusColor = "#6B7280";
    [ObservableProperty] private string licenseExpiryText = "-";
    /// <summary>
    /// Set together with LicenseExpiryText in LoadInfo; a license with no expiry clears both flags.
    /// </summary>
    [ObservableProperty] private bool licenseExpiryIsWarning;
    [ObservableProperty] private bool licenseExpiryIsExpired;
    /// <summary>
    /// Raising change notifications for the renew and copy commands makes their buttons re-query
    /// HasActivationKeyForAdmin whenever the key changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RenewActivationCommand))]
    [NotifyCanExecuteChangedFor(nameof(CopyActivationKeyCommand))]
    private string? activationKey;
    [ObservableProperty] private string companyText = "-";
    [ObservableProperty] private string authorizedText = "-";
    [ObservableProperty] private string phoneText = "-";
    [ObservableProperty] private string emailText = "-";
    [ObservableProperty] private string erpTypeText = "-";

    public AboutViewModel(
        IApplicationSettingsStore settingsStore,
        IDialogService dialogService,
        BvsaProvisioningSettingsReader provisioningReader,
        IActivationRuntimeStateStore runtimeStateStore,
        Func<ActivationDialog> activationDialogFactory,
        Func<TenantActivationRenewalDialog> renewalDialogFactory)
    {
        _settingsStore = settingsStore;
        _dialogService = dialogService;
        _provisioningReader = provisioningReader;
        _runtimeStateStore = runtimeStateStore;
        _activationDialogFactory = activationDialogFactory;
        _renewalDialogFactory = renewalDialogFactory;
        Title = "Hakkında";
    }

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        LoadInfo();
        Status = "Hazır";
    }

    private void LoadInfo()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        AppVersion = version != null
            ? $"{version.Major}.{version.Minor}.{version.Build}"
            : "-";

        var settings = _settingsStore.Read();
        var (isActive, expiresAtUtc) = TryReadActivationStatus();

        if (isActive)
        {
            LicenseStatusText = "✓ Aktif";
            LicenseStatusColor = "#16A34A";
        }
        else
        {
            LicenseStatusText = "✗ Aktif Değil";
            LicenseStatusColor = "#DC2626";
        }

        // Casting to int truncates toward zero: an expiry 10.5 days away gives days = 10, so the
        // text shows 10 days left and the warning flag is set (1 to 14 days). Any value of zero or
        // below marks the license as expired.
        if (expiresAtUtc is { } exp)
        {
            var expLocal = exp.ToLocalTime();
            var days = (int)(expLocal - DateTime.Now).TotalDays;
            LicenseExpiryText = days > 0
                ? $"{expLocal:dd.MM.yyyy}  ({days} gün kaldı)"
                : $"{expLocal:dd.MM.yyyy}  (Süresi doldu)";
            LicenseExpiryIsExpired = days <= 0;
            LicenseExpiryIsWarning = days > 0 && days <= 14;
        }
        else
        {
            LicenseExpiryText = "Süresiz";
            LicenseExpiryIsExpired = false;
            LicenseExpiryIsWarning = false;
        }

        // Title and name are joined with " / ", and blank parts are skipped; if both are blank the
        // field shows "-".
        CompanyText = FormatField(settings.ActivationCompanyTitle, settings.ActivationCompanyName);
        AuthorizedText = string.IsNullOrWhiteSpace(settings.ActivationAuthorizedPerson) ? "-" : settings.ActivationAuthorizedPerson;
        PhoneText = string.IsNullOrWhiteSpace(settings.ActivationPhone) ? "-" : settings.ActivationPhone;
        EmailText = string.IsNullOrWhiteSpace(settings.ActivationEmail) ? "-" : settings.ActivationEmail;
        ErpTypeText = EnumDisplayNameConverter.GetDisplayName(settings.ErpType);
        RefreshActivationKeyFromState();
    }

    /// <summary>
    /// Returns (false, null) when the license file is missing, when the settings or the public key
    /// are absent, or when the signature fails. It does the same when an IO, access, data, JSON or
    /// crypto exception is thrown. Other exception types are not caught and reach the caller.
    /// </summary>
    private static (bool IsActive, DateTimeOffset? ExpiresAtUtc) TryReadActivationStatusCore(BvsaProvisioningSettingsReader provisioningReader)
    {
        try
        {
            if (!File.Exists(ActivationFileLocator.FilePath))
                return (false, null);

            var platformSettings = provisioningReader.TryReadGeneralSettings();
            if (platformSettings == null || string.IsNullOrWhiteSpace(platformSettings.ActivationPublicKeyPem))
                return (false, null);

            var licenseFile = File.ReadAllBytes(ActivationFileLocator.FilePath);
            var license = ActivationLicenseFileFormat.Read(licenseFile);
            var verifier = new RsaActivationLicenseVerifier(platformSettings.ActivationPublicKeyPem);
            // The inner try lets the verifier be disposed on every path, including the early
            // return when verification fails and a throw while the claims are parsed.
            try
            {
                if (!verifier.Verify(license))
                    return (false, null);

                // The claims are parsed only after the signature check passes, so the expiry comes
                // only from a verified payload.
                var claims = ActivationLicenseClaims.FromJsonBytes(license.Payload);
                return (true, claims.ExpiresAtUtc);
            }
            finally
            {
                verifier.Dispose();
            }
        }
        catch (Exception ex) when (ex is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or JsonException
            or CryptographicException)
        {
            return (false, null);
        }
    }

    /// <summary>
    /// Binds the static core to this instance's provisioning reader.
    /// </summary>
    private (bool IsActive, DateTimeOffset? ExpiresAtUtc) TryReadActivationStatus()
        => TryReadActivationStatusCore(_provisioningReader);

    /// <summary>
    /// The key is kept only when the stored state marks a tenant admin and holds a non-blank key;
    /// otherwise it is set to null. HasActivationKeyForAdmin is a computed property with no backing
    /// field, so its change is raised by hand.
    /// </summary>
    private void RefreshActivationKeyFromState()
    {
        var state = _runtimeStateStore.TryRead();
        ActivationKey = state != null && state.IsTenantAdmin && !string.IsNullOrWhiteSpace(state.ActivationKey)
            ? state.ActivationKey
            : null;
        OnPropertyChanged(nameof(HasActivationKeyForAdmin));
    }

    public bool HasActivationKeyForAdmin => !string.IsNullOrWhiteSpace(ActivationKey);

    [RelayCommand]
    private void Reactivate()
    {
        // ShowDialog blocks until the dialog closes, so LoadInfo reads whatever state the dialog
        // left behind.
        _activationDialogFactory().ShowDialog();
        LoadInfo();
    }

    [RelayCommand(CanExecute = nameof(HasActivationKeyForAdmin))]
    private void RenewActivation()
    {
        _renewalDialogFactory().ShowDialog();
        LoadInfo();
    }

    [RelayCommand(CanExecute = nameof(HasActivationKeyForAdmin))]
    private void CopyActivationKey()
    {
        // CanExecute keeps this from running without a key; the fallback to an empty string keeps
        // null out of SetText.
        System.Windows.Clipboard.SetText(ActivationKey ?? string.Empty);
    }

    /// <summary>
    /// Computed on each read, so the year follows the current clock.
    /// </summary>
    public string CopyrightText => $"© {DateTime.Now.Year} CALRITIX BVAS. Tüm hakları saklıdır.";

    /// <summary>
    /// For example ("A", " ", "B") gives "A / B", and all-blank input gives "-".
    /// </summary>
    private static string FormatField(params string[] parts)
    {
        var result = string.Join(" / ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        return result.Length > 0 ? result : "-";
    }
}
