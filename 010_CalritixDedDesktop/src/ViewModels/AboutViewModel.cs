using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Calritix.Ded.Desktop.Activation;
using Calritix.Ded.Desktop.Security;
using Calritix.Ded.Domain.Erp;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;
using Calritix.Platform.Common.Mvvm;

namespace Calritix.Ded.Desktop.ViewModels;

/// <summary>
/// Hakkında sayfası: ürün ve sürüm, imzalı lisans dosyasından okunan lisans durumu ve geçerlilik
/// tarihi, aktivasyon bilgileri ve yalnızca tenant yöneticisine gösterilen aktivasyon anahtarı.
/// Yeniden aktivasyon ve yenileme pencereleri App fabrikalarından açılır.
/// </summary>
public sealed class AboutViewModel : ViewModelBase
{
    private const int LicenseExpiryWarnDays = 14;

    private readonly ApplicationSettingsStore _settingsStore;
    private readonly DedProvisioningSettingsReader _provisioningReader;
    private readonly IActivationRuntimeStateStore _runtimeStateStore;

    public AboutViewModel(
        ApplicationSettingsStore settingsStore,
        DedProvisioningSettingsReader provisioningReader,
        IActivationRuntimeStateStore runtimeStateStore)
    {
        _settingsStore = settingsStore;
        _provisioningReader = provisioningReader;
        _runtimeStateStore = runtimeStateStore;

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        AppVersion = version != null ? $"{version.Major}.{version.Minor}.{version.Build}" : "-";

        ReactivateCommand = new RelayCommand(() =>
        {
            var dialog = App.CreateActivationDialog();
            dialog.Owner = System.Windows.Application.Current?.MainWindow;
            dialog.ShowDialog();
            // The dialog blocks until closed, so the reload sees a licence it may have written.
            Refresh();
        });
        RenewActivationCommand = new RelayCommand(() =>
        {
            var dialog = App.CreateTenantActivationRenewalDialog();
            dialog.Owner = System.Windows.Application.Current?.MainWindow;
            dialog.ShowDialog();
            Refresh();
        }, () => HasActivationKeyForAdmin);
        CopyActivationKeyCommand = new RelayCommand(
            () => System.Windows.Clipboard.SetText(ActivationKey ?? string.Empty),
            () => HasActivationKeyForAdmin);

        Refresh();
    }

    public string ProductName => "Calritix Kesinti Takip";
    public string ProductTagline => "İcra ve nafaka kesinti takip sistemi";
    public string AppVersion { get; }
    public string CopyrightText => $"© {DateTime.Now.Year} Calritix. Tüm hakları saklıdır.";

    private string _licenseStatusText = "-";
    public string LicenseStatusText { get => _licenseStatusText; private set => SetProperty(ref _licenseStatusText, value); }

    private string _licenseStatusColor = "#6B7280";
    public string LicenseStatusColor { get => _licenseStatusColor; private set => SetProperty(ref _licenseStatusColor, value); }

    private string _licenseExpiryText = "-";
    public string LicenseExpiryText { get => _licenseExpiryText; private set => SetProperty(ref _licenseExpiryText, value); }

    private bool _licenseExpiryIsWarning;
    public bool LicenseExpiryIsWarning { get => _licenseExpiryIsWarning; private set => SetProperty(ref _licenseExpiryIsWarning, value); }

    private bool _licenseExpiryIsExpired;
    public bool LicenseExpiryIsExpired { get => _licenseExpiryIsExpired; private set => SetProperty(ref _licenseExpiryIsExpired, value); }

    private string _companyText = "-";
    public string CompanyText { get => _companyText; private set => SetProperty(ref _companyText, value); }

    private string _authorizedText = "-";
    public string AuthorizedText { get => _authorizedText; private set => SetProperty(ref _authorizedText, value); }

    private string _phoneText = "-";
    public string PhoneText { get => _phoneText; private set => SetProperty(ref _phoneText, value); }

    private string _emailText = "-";
    public string EmailText { get => _emailText; private set => SetProperty(ref _emailText, value); }

    private string _erpTypeText = "-";
    public string ErpTypeText { get => _erpTypeText; private set => SetProperty(ref _erpTypeText, value); }

    private string? _activationKey;
    public string? ActivationKey
    {
        get => _activationKey;
        private set
        {
            if (!SetProperty(ref _activationKey, value)) return;
            OnPropertyChanged(nameof(HasActivationKeyForAdmin));
            RenewActivationCommand?.RaiseCanExecuteChanged();
            CopyActivationKeyCommand?.RaiseCanExecuteChanged();
        }
    }

    public bool HasActivationKeyForAdmin => !string.IsNullOrWhiteSpace(ActivationKey);

    public RelayCommand ReactivateCommand { get; }
    public RelayCommand RenewActivationCommand { get; }
    public RelayCommand CopyActivationKeyCommand { get; }

    /// <summary>
    /// Re-reads settings, licence and runtime state; the view calls it each time it is shown.
    /// </summary>
    public void Refresh()
    {
        var (active, expiresAt) = TryReadActivationStatus();
        // Active means the signature verified; a signed licence past its expiry stays active with
        // the expiry row flagged.
        LicenseStatusText = active ? "✓ Aktif" : "✗ Aktif Değil";
        LicenseStatusColor = active ? "#16A34A" : "#DC2626";
        if (expiresAt is { } exp)
        {
            var expLocal = exp.ToLocalTime();
            var days = (int)(expLocal - DateTimeOffset.Now).TotalDays;
            LicenseExpiryText = days > 0 ? $"{expLocal:dd.MM.yyyy}  ({days} gün kaldı)" : $"{expLocal:dd.MM.yyyy}  (Süresi doldu)";
            LicenseExpiryIsExpired = days <= 0;
            LicenseExpiryIsWarning = days > 0 && days <= LicenseExpiryWarnDays;
        }
        else
        {
            LicenseExpiryText = "Süresiz";
            LicenseExpiryIsExpired = false;
            LicenseExpiryIsWarning = false;
        }

        var settings = _settingsStore.Read();
        CompanyText = FormatField(settings.ActivationCompanyTitle, settings.ActivationCompanyName);
        AuthorizedText = FormatField(settings.ActivationAuthorizedPerson);
        PhoneText = FormatField(settings.ActivationPhone);
        EmailText = FormatField(settings.ActivationEmail);
        ErpTypeText = settings.ErpType.ToDisplayString();

        var state = _runtimeStateStore.TryRead();
        ActivationKey = state is { IsTenantAdmin: true } && !string.IsNullOrWhiteSpace(state.ActivationKey) ? state.ActivationKey : null;
    }

    private (bool IsActive, DateTimeOffset? ExpiresAt) TryReadActivationStatus()
    {
        try
        {
            if (!File.Exists(ActivationFileLocator.FilePath)) return (false, null);
            var general = _provisioningReader.TryReadGeneralSettings();
            if (general is null || string.IsNullOrWhiteSpace(general.ActivationPublicKeyPem)) return (false, null);

            var license = ActivationLicenseFileFormat.Read(File.ReadAllBytes(ActivationFileLocator.FilePath));
            using var verifier = new RsaActivationLicenseVerifier(general.ActivationPublicKeyPem);
            if (!verifier.Verify(license)) return (false, null);
            return (true, ActivationLicenseClaims.FromJsonBytes(license.Payload).ExpiresAtUtc);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException or CryptographicException)
        {
            return (false, null);
        }
    }

    private static string FormatField(params string[] parts)
    {
        var result = string.Join(" / ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
        return result.Length > 0 ? result : "-";
    }
}
