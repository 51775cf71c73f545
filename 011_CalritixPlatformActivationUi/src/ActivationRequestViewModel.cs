/*
 * Drives a multi-step WPF activation form. Tabs 0 to 3 collect an optional activation key, company
 * and tax details (new tenants only), user details, and a final submit step. Tab 4 handles OTP
 * entry and tab 5 handles subscription choice. SubmitAsync validates the fields into a submission,
 * saves a draft, and sends it through the request client. The reply is either a signed license
 * accepted at once, a prompt to choose a subscription (which resubmits), or a pending request
 * completed later by OTP or by importing a license file. Pending and draft state go through
 * runtimeStateStore and are restored in the constructor. A dispatcher timer polls service health.
 */
using System.Collections.ObjectModel;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Activation;
using Calritix.Platform.Common.Phone;
using Calritix.Platform.Validation;
using Calritix.Platform.Common.Mvvm;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace Calritix.Platform.Activation.Ui;

public sealed partial class ActivationRequestViewModel : ViewModelBase
{
    /// <summary>
    /// The first entry is the default for SelectedEntityTypeOption. When Value is "Individual", tax
    /// identity validation runs in individual (national ID) mode; any other value runs in company
    /// tax-number mode.
    /// </summary>
    public static readonly IReadOnlyList<ActivationSelectOption> EntityTypeOptions = new[]
    {
        new ActivationSelectOption("Corporate", "Tüzel"),
        new ActivationSelectOption("Individual", "Özel")
    };

    /// <summary>
    /// The first entry is the default for SelectedContactMethodOption. Its Value goes into the
    /// submission as PreferredContactMethod, and only for new-tenant requests.
    /// </summary>
    public static readonly IReadOnlyList<ActivationSelectOption> ContactMethodOptions = new[]
    {
        new ActivationSelectOption("Email", "E-posta"),
        new ActivationSelectOption("Sms", "SMS"),
        new ActivationSelectOption("WhatsApp", "WhatsApp")
    };

    private readonly ActivationRequestFormOptions options;
    private readonly IActivationRequestClient requestClient;
    private readonly IActivationFileImporter licenseFileImporter;
    private readonly IActivationLicenseAcceptor licenseAcceptor;
    private readonly IMachineFingerprintProvider fingerprintProvider;
    private readonly IActivationOfflineDeliveryService offlineDeliveryService;
    private readonly IActivationRuntimeStateStore runtimeStateStore;
    private readonly IServiceActivationInfoStore serviceActivationInfoStore;
    /// <summary>
    /// Optional. When null, LaunchPurchaseCommand stays disabled, and the zero-subscription case
    /// shows a message instead of opening a purchase flow.
    /// </summary>
    private readonly ISubscriptionPurchaseLauncher? subscriptionPurchaseLauncher;
    /// <summary>
    /// Optional callback. It runs fire-and-forget after an activation that carries a tenant id has
    /// been persisted, and any exception it throws is swallowed.
    /// </summary>
    private readonly Func<Task>? onActivationCompletedAsync;
    private bool hasPendingSubscriptionSelection;
    /// <summary>
    /// Tenant id from a submit reply that requires subscription selection. While it is null, the
    /// purchase and refresh commands are disabled and their methods return at once. It is cleared
    /// on activation or reset.
    /// </summary>
    private Guid? subscriptionSelectionTenantId;
    private TenantSubscriptionOptionViewModel? selectedSubscriptionOption;
    /// <summary>
    /// One-shot subscription id for the next submission. BuildSubmissionAsync copies it into the
    /// request and clears it, but only once every validation has passed. A failed validation leaves
    /// it set for the next attempt.
    /// </summary>
    private Guid? selectedSubscriptionIdForResubmission;
    /// <summary>
    /// Server request id used by the OTP verify, resend and e-mail paths. While it is null, those
    /// methods return without doing anything.
    /// </summary>
    private Guid? pendingRequestId;
    /// <summary>
    /// Chooses between the self-service user OTP endpoint and the admin-approved OTP endpoint in
    /// VerifyOtpAsync. It is restored from persisted state on startup.
    /// </summary>
    private bool pendingOtpIsSelfServiceUser;

    /// <summary>
    /// Every collaborator except the purchase launcher and the completion callback is required.
    /// Construction starts fingerprint computation and service polling, and restores any persisted
    /// pending or draft state.
    /// </summary>
    public ActivationRequestViewModel(
        ActivationRequestFormOptions options,
        IActivationRequestClient requestClient,
        IActivationFileImporter licenseFileImporter,
        IActivationLicenseAcceptor licenseAcceptor,
        IMachineFingerprintProvider fingerprintProvider,
        IActivationOfflineDeliveryService offlineDeliveryService,
        IActivationRuntimeStateStore runtimeStateStore,
        IServiceActivationInfoStore serviceActivationInfoStore,
        ISubscriptionPurchaseLauncher? subscriptionPurchaseLauncher = null,
        Func<Task>? onActivationCompletedAsync = null)
    {
        this.options = options;
        this.requestClient = requestClient;
        this.licenseFileImporter = licenseFileImporter;
        this.licenseAcceptor = licenseAcceptor;
        this.fingerprintProvider = fingerprintProvider;
        this.offlineDeliveryService = offlineDeliveryService;
        this.runtimeStateStore = runtimeStateStore;
        this.serviceActivationInfoStore = serviceActivationInfoStore;
        this.subscriptionPurchaseLauncher = subscriptionPurchaseLauncher;
        this.onActivationCompletedAsync = onActivationCompletedAsync;

        // The collection is created once and only ever cleared and refilled. Bindings therefore
        // keep the same instance for the lifetime of the view model.
        SubscriptionOptions = new ObservableCollection<TenantSubscriptionOptionViewModel>();
        NextCommand = new RelayCommand(GoNext);
        BackCommand = new RelayCommand(GoBack);
        SubmitCommand = new AsyncRelayCommand(SubmitAsync);
        ExportToFileCommand = new AsyncRelayCommand(ExportToFileAsync);
        ImportLicenseCommand = new AsyncRelayCommand(ImportLicenseAsync);
        // Verification is enabled only when no verification is in flight and the code is exactly
        // six characters long.
        VerifyOtpCommand = new AsyncRelayCommand(VerifyOtpAsync, () => !isVerifyingOtp && IsOtpCodeComplete);
        ResendOtpCommand = new AsyncRelayCommand(ResendOtpAsync, () => !isVerifyingOtp);
        VerifyOtpByEmailCommand = new AsyncRelayCommand(VerifyOtpByEmailAsync, () => !isVerifyingOtp && IsOtpCodeComplete);
        // The copy is enabled only when a nonblank key is shown. If the key is null, an empty
        // string is copied rather than passing null to the clipboard.
        CopyActivationKeyCommand = new RelayCommand(() => System.Windows.Clipboard.SetText(activationKeyToDisplay ?? string.Empty), () => HasActivationKeyToDisplay);
        ResetPendingActivationCommand = new RelayCommand(ResetPendingActivation, () => HasAnyPendingRequest);
        // Both inputs are plain fields that no setter watches. Code that changes the launcher
        // state or subscriptionSelectionTenantId must call RaiseCanExecuteChanged on this command
        // by hand, as SubmitAsync does.
        LaunchPurchaseCommand = new AsyncRelayCommand(LaunchPurchaseAsync, () => this.subscriptionPurchaseLauncher != null && subscriptionSelectionTenantId.HasValue);
        RefreshSubscriptionOptionsCommand = new AsyncRelayCommand(LoadSubscriptionOptionsAsync, () => subscriptionSelectionTenantId.HasValue);
        UseSelectedSubscriptionCommand = new AsyncRelayCommand(UseSelectedSubscriptionAsync, () => SelectedSubscriptionOption != null && SelectedSubscriptionOption.IsSelectable);

        // Fire-and-forget. MachineFingerprintDisplay shows its placeholder text until the
        // fingerprint task completes on the UI thread.
        _ = InitializeMachineFingerprintDisplayAsync();
        // The commands are assigned first because restoring state runs through setters such as
        // OtpCode and SelectedSubscriptionOption, and those raise can-execute changes on the
        // commands.
        LoadPendingStateIfAny();

        // DispatcherTimer raises Tick on the dispatcher thread, so the health check starts on the
        // UI thread. Its continuation then sets bound properties there through
        // ConfigureAwait(true).
        serviceStatusTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        serviceStatusTimer.Tick += (s, e) => _ = RefreshServiceStatusAsync();
        serviceStatusTimer.Start();

        // Initial check immediately without waiting for the 20s tick
        _ = RefreshServiceStatusAsync();
    }

    /// <summary>
    /// Only the timer is stopped. A health check already awaiting can still complete and update the
    /// status properties.
    /// </summary>
    public void StopServiceStatusPolling()
    {
        serviceStatusTimer.Stop();
    }

    /// <summary>
    /// Restarts the 20-second timer and runs a check at once, so the status does not wait for the
    /// first tick.
    /// </summary>
    public void ResumeServiceStatusPolling()
    {
        serviceStatusTimer.Start();
        _ = RefreshServiceStatusAsync();
    }

    public string ProductDisplayName => options.ProductDisplayName;

    public ImageSource? LogoImageSource => options.LogoImageSource;

    public string IntroText => $"{ProductDisplayName}'i kullanmak icin lisans aktivasyonu gereklidir.";

    private bool hasServiceStatus;
    /// <summary>
    /// Stays false until the first health check completes. The UI can use it to hide the status
    /// text before any result exists.
    /// </summary>
    public bool HasServiceStatus
    {
        get => hasServiceStatus;
        private set => SetProperty(ref hasServiceStatus, value);
    }

    private bool isServiceAvailable;
    public bool IsServiceAvailable
    {
        get => isServiceAvailable;
        private set
        {
            if (SetProperty(ref isServiceAvailable, value))
                OnPropertyChanged(nameof(ServiceStatusText));
        }
    }

    /// <summary>
    /// Raised only through the IsServiceAvailable setter. Changes to its text therefore reach
    /// bindings only when availability actually flips.
    /// </summary>
    public string ServiceStatusText => IsServiceAvailable ? "Servis Durumu: Bağlı" : "Servis Durumu: Bağlantı Yok";

    private int serviceStatusRequestVersion;
    private readonly System.Windows.Threading.DispatcherTimer serviceStatusTimer;

    /// <summary>
    /// Any exception from the health call counts as unavailable. Each call takes a new version
    /// number, and only the most recent call may write its result. For example, a tick starts call
    /// 1 and a resume starts call 2. If call 1 finishes last, it sees 1 != 2 and drops its result,
    /// so an older result never overwrites a newer one.
    /// </summary>
    private async Task RefreshServiceStatusAsync()
    {
        var requestVersion = ++serviceStatusRequestVersion;
        var isHealthy = false;
        try
        {
            isHealthy = await requestClient.CheckHealthAsync(CancellationToken.None).ConfigureAwait(true);
        }
        catch (Exception)
        {
            isHealthy = false;
        }

        // Stale responses are discarded here, after the await, so overlapping checks cannot leave
        // the display on an outdated value.
        if (requestVersion != serviceStatusRequestVersion) return;

        IsServiceAvailable = isHealthy;
        HasServiceStatus = true;
    }

    private int selectedTabIndex;
    /// <summary>
    /// Tab indices are 0 to 3 for the form steps, 4 for OTP and 5 for subscription choice. Every
    /// computed property that reads the index is raised here. A new property that depends on the
    /// tab must be added to this list, or its bindings will go stale.
    /// </summary>
    public int SelectedTabIndex
    {
        get => selectedTabIndex;
        set
        {
            if (SetProperty(ref selectedTabIndex, value))
            {
                OnPropertyChanged(nameof(IsOnFirstTab));
                OnPropertyChanged(nameof(IsOnLastTab));
                OnPropertyChanged(nameof(IsStep1Active));
                OnPropertyChanged(nameof(IsStep2Active));
                OnPropertyChanged(nameof(IsStep3Active));
                OnPropertyChanged(nameof(IsStep4Active));
                OnPropertyChanged(nameof(IsStep5Active));
                OnPropertyChanged(nameof(IsOnOtpTab));
                OnPropertyChanged(nameof(IsOnSubscriptionTab));
                OnPropertyChanged(nameof(ShowMainNavButtons));
                OnPropertyChanged(nameof(CanSubmitNewRequest));
            }
        }
    }

    public bool IsOnFirstTab => SelectedTabIndex == 0;

    /// <summary>
    /// Index 3 is the last main step. Tabs 4 and 5 are side tabs that leave the normal Next/Back
    /// flow.
    /// </summary>
    public bool IsOnLastTab => SelectedTabIndex == 3;

    /// <summary>
    /// Submitting is allowed on step 3 only when no request is pending and the form is not complete
    /// or failed.
    /// </summary>
    public bool CanSubmitNewRequest => IsOnLastTab && !HasAnyPendingRequest && !IsInTerminalState;

    public bool IsOnOtpTab => SelectedTabIndex == 4;

    public bool IsOnSubscriptionTab => SelectedTabIndex == 5;

    /// <summary>
    /// The main Next/Back buttons are hidden on the OTP and subscription tabs. Those tabs carry
    /// their own actions, and GoBack sends both back to step 3.
    /// </summary>
    public bool ShowMainNavButtons => !IsOnOtpTab && !IsOnSubscriptionTab;

    public bool IsStep1Active => SelectedTabIndex == 0;

    public bool IsStep2Active => SelectedTabIndex == 1;

    public bool IsStep3Active => SelectedTabIndex == 2;

    public bool IsStep4Active => SelectedTabIndex == 3;

    public bool IsStep5Active => SelectedTabIndex == 4;

    /// <summary>
    /// A blank or whitespace-only key means a new tenant. This shows tab 1, makes GoNext and GoBack
    /// pass through it, and makes BuildSubmissionAsync require the company and tax fields.
    /// </summary>
    public bool IsNewTenantPath => string.IsNullOrWhiteSpace(ActivationKey);

    public Visibility KiraciTabVisibility => IsNewTenantPath
        ? Visibility.Visible
        : Visibility.Collapsed;

    private string companyName = string.Empty;
    public string CompanyName
    {
        get => companyName;
        set => SetProperty(ref companyName, value);
    }

    private string contactEmail = string.Empty;
    public string ContactEmail
    {
        get => contactEmail;
        // While UserInfoSameAsContact is on, each contact e-mail change is copied, trimmed, into
        // UserEmail, including a change to blank.
        set
        {
            if (SetProperty(ref contactEmail, value) && userInfoSameAsContact)
                UserEmail = contactEmail.Trim();
        }
    }

    private string activationKey = string.Empty;
    public string ActivationKey
    {
        get => activationKey;
        set
        {
            // Changing the key can switch between the new-tenant and existing-tenant paths. The
            // path flag and the tenant tab visibility are raised together.
            if (SetProperty(ref activationKey, value))
            {
                OnPropertyChanged(nameof(IsNewTenantPath));
                OnPropertyChanged(nameof(KiraciTabVisibility));
            }
        }
    }

    private string subscriptionKeyInput = string.Empty;
    public string SubscriptionKeyInput
    {
        get => subscriptionKeyInput;
        set => SetProperty(ref subscriptionKeyInput, value);
    }

    private string legalName = string.Empty;
    public string LegalName
    {
        get => legalName;
        set => SetProperty(ref legalName, value);
    }

    public IReadOnlyList<ActivationSelectOption> EntityTypeOptionsView => EntityTypeOptions;

    private ActivationSelectOption selectedEntityTypeOption = EntityTypeOptions[0];
    public ActivationSelectOption SelectedEntityTypeOption
    {
        get => selectedEntityTypeOption;
        // Changing the entity type while syncing is on copies all contact fields into the user
        // fields again, not only a field tied to the entity type.
        set
        {
            if (SetProperty(ref selectedEntityTypeOption, value) && userInfoSameAsContact)
                ApplyContactInfoToUserFields();
        }
    }

    private string taxOrNationalId = string.Empty;
    public string TaxOrNationalId
    {
        get => taxOrNationalId;
        set => SetProperty(ref taxOrNationalId, value);
    }

    private string taxOffice = string.Empty;
    public string TaxOffice
    {
        get => taxOffice;
        set => SetProperty(ref taxOffice, value);
    }

    private string contactPersonName = string.Empty;
    public string ContactPersonName
    {
        get => contactPersonName;
        // The name is copied only when it is nonblank. Clearing the contact person therefore
        // leaves a user name already typed in place.
        set
        {
            if (SetProperty(ref contactPersonName, value) && userInfoSameAsContact && !string.IsNullOrWhiteSpace(contactPersonName))
                UserFullName = contactPersonName.Trim();
        }
    }

    private string contactPhone = string.Empty;
    public string ContactPhone
    {
        get => contactPhone;
        set
        {
            // Like ContactEmail, this copies even a blank value into UserPhone while syncing is
            // on.
            if (SetProperty(ref contactPhone, value) && userInfoSameAsContact)
                UserPhone = contactPhone.Trim();
        }
    }

    public IReadOnlyList<ActivationSelectOption> ContactMethodOptionsView => ContactMethodOptions;

    private ActivationSelectOption selectedContactMethodOption = ContactMethodOptions[0];
    public ActivationSelectOption SelectedContactMethodOption
    {
        get => selectedContactMethodOption;
        set => SetProperty(ref selectedContactMethodOption, value);
    }

    private string countryIso2Code = string.Empty;
    public string CountryIso2Code
    {
        get => countryIso2Code;
        set => SetProperty(ref countryIso2Code, value);
    }

    private string provinceName = string.Empty;
    public string ProvinceName
    {
        get => provinceName;
        set => SetProperty(ref provinceName, value);
    }

    private string districtName = string.Empty;
    public string DistrictName
    {
        get => districtName;
        set => SetProperty(ref districtName, value);
    }

    private string postalCode = string.Empty;
    public string PostalCode
    {
        get => postalCode;
        set => SetProperty(ref postalCode, value);
    }

    private string addressLine = string.Empty;
    public string AddressLine
    {
        get => addressLine;
        set => SetProperty(ref addressLine, value);
    }

    private bool billingSameAsContactAddress;
    public bool BillingSameAsContactAddress
    {
        get => billingSameAsContactAddress;
        set => SetProperty(ref billingSameAsContactAddress, value);
    }

    private string billingCountryIso2Code = string.Empty;
    public string BillingCountryIso2Code
    {
        get => billingCountryIso2Code;
        set => SetProperty(ref billingCountryIso2Code, value);
    }

    private string billingProvinceName = string.Empty;
    public string BillingProvinceName
    {
        get => billingProvinceName;
        set => SetProperty(ref billingProvinceName, value);
    }

    private string billingDistrictName = string.Empty;
    public string BillingDistrictName
    {
        get => billingDistrictName;
        set => SetProperty(ref billingDistrictName, value);
    }

    private string billingPostalCode = string.Empty;
    public string BillingPostalCode
    {
        get => billingPostalCode;
        set => SetProperty(ref billingPostalCode, value);
    }

    private string billingAddressLine = string.Empty;
    public string BillingAddressLine
    {
        get => billingAddressLine;
        set => SetProperty(ref billingAddressLine, value);
    }

    private string userFullName = string.Empty;
    public string UserFullName
    {
        get => userFullName;
        set => SetProperty(ref userFullName, value);
    }

    private string userEmail = string.Empty;
    public string UserEmail
    {
        get => userEmail;
        set => SetProperty(ref userEmail, value);
    }

    private string userPhone = string.Empty;
    public string UserPhone
    {
        get => userPhone;
        set => SetProperty(ref userPhone, value);
    }

    private bool userInfoSameAsContact;
    /// <summary>
    /// Turning the flag on copies the contact fields once. Later contact edits keep copying through
    /// the individual setters. Turning it off leaves the user fields as they are.
    /// </summary>
    public bool UserInfoSameAsContact
    {
        get => userInfoSameAsContact;
        set
        {
            if (SetProperty(ref userInfoSameAsContact, value) && value)
                ApplyContactInfoToUserFields();
        }
    }

    /// <summary>
    /// Phone and e-mail are copied even when blank. The name is copied only when nonblank, matching
    /// the ContactPersonName setter.
    /// </summary>
    private void ApplyContactInfoToUserFields()
    {
        UserPhone = ContactPhone.Trim();
        UserEmail = ContactEmail.Trim();
        if (!string.IsNullOrWhiteSpace(ContactPersonName))
            UserFullName = ContactPersonName.Trim();
    }

    /// <summary>
    /// Starts as the local machine name. RestoreFormFields can replace it with a saved value, and
    /// BuildSubmissionAsync sends null if the user blanks it.
    /// </summary>
    private string machineName = System.Environment.MachineName;
    public string MachineName
    {
        get => machineName;
        set => SetProperty(ref machineName, value);
    }

    /// <summary>
    /// Placeholder shown until InitializeMachineFingerprintDisplayAsync completes. The display then
    /// shows either the fingerprint or a failure text.
    /// </summary>
    private string machineFingerprintDisplay = "Hesaplanıyor...";
    public string MachineFingerprintDisplay
    {
        get => machineFingerprintDisplay;
        private set => SetProperty(ref machineFingerprintDisplay, value);
    }

    private string? cachedMachineFingerprint;

    private string statusMessage = string.Empty;
    public string StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (SetProperty(ref statusMessage, value))
                OnPropertyChanged(nameof(HasStatusMessage));
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// The HasPendingOtpVerification property is not backed by a setter here. Code that changes the
    /// pending OTP state raises this visibility alongside it, as GoToOtpTab and the clearing
    /// methods do.
    /// </summary>
    public Visibility OtpTabVisibility => HasPendingOtpVerification ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Backed by a plain field. GoToOtpTab and the clearing methods raise its change after writing
    /// the field.
    /// </summary>
    public string PendingOtpContactEmail => pendingOtpContactEmail;

    public bool HasPendingSubscriptionSelection
    {
        get => hasPendingSubscriptionSelection;
        // Raises SubscriptionTabVisibility together with the flag, so tab 5 appears exactly while
        // a selection is pending.
        private set
        {
            if (SetProperty(ref hasPendingSubscriptionSelection, value))
                OnPropertyChanged(nameof(SubscriptionTabVisibility));
        }
    }

    public Visibility SubscriptionTabVisibility => HasPendingSubscriptionSelection ? Visibility.Visible : Visibility.Collapsed;

    public ObservableCollection<TenantSubscriptionOptionViewModel> SubscriptionOptions { get; }

    /// <summary>
    /// Computed from the collection count and not raised when the collection changes. Code that
    /// refills or clears SubscriptionOptions must raise this property and HasNoSubscriptionOptions
    /// itself.
    /// </summary>
    public bool HasSubscriptionOptions => SubscriptionOptions.Count > 0;

    public bool HasNoSubscriptionOptions => !HasSubscriptionOptions;

    public TenantSubscriptionOptionViewModel? SelectedSubscriptionOption
    {
        get => selectedSubscriptionOption;
        // Re-evaluates UseSelectedSubscriptionCommand, whose can-execute depends on the selected
        // option and on its IsSelectable flag.
        set
        {
            if (SetProperty(ref selectedSubscriptionOption, value))
                UseSelectedSubscriptionCommand.RaiseCanExecuteChanged();
        }
    }

    private string subscriptionSelectionStatusMessage = string.Empty;

    public string SubscriptionSelectionStatusMessage
    {
        get => subscriptionSelectionStatusMessage;
        private set
        {
            if (SetProperty(ref subscriptionSelectionStatusMessage, value))
                OnPropertyChanged(nameof(HasSubscriptionSelectionStatusMessage));
        }
    }

    public bool HasSubscriptionSelectionStatusMessage => !string.IsNullOrWhiteSpace(SubscriptionSelectionStatusMessage);

    private string pendingOtpContactEmail = string.Empty;
    private string otpCode = string.Empty;

    public string OtpCode
    {
        get => otpCode;
        set
        {
            // Each change re-evaluates both verify commands, because their can-execute depends on
            // the code length.
            if (SetProperty(ref otpCode, value))
            {
                OnPropertyChanged(nameof(IsOtpCodeComplete));
                VerifyOtpCommand.RaiseCanExecuteChanged();
                VerifyOtpByEmailCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Counts characters, not digits. For example, "12345" gives false and "123456" gives true.
    /// Whitespace counts toward the six, although verification trims the code before sending it.
    /// </summary>
    public bool IsOtpCodeComplete => OtpCode.Length == 6;

    private string otpStatusMessage = string.Empty;

    public string OtpStatusMessage
    {
        get => otpStatusMessage;
        private set
        {
            if (SetProperty(ref otpStatusMessage, value))
                OnPropertyChanged(nameof(HasOtpStatusMessage));
        }
    }

    public bool HasOtpStatusMessage => !string.IsNullOrWhiteSpace(OtpStatusMessage);


    private string? activationKeyToDisplay;
    public string? ActivationKeyToDisplay
    {
        get => activationKeyToDisplay;
        private set
        {
            // Raises the copy command's can-execute. This setter does not raise
            // ShowGenericSuccessMessage, which is why the success paths set the key before setting
            // IsActivationComplete.
            if (SetProperty(ref activationKeyToDisplay, value))
            {
                OnPropertyChanged(nameof(HasActivationKeyToDisplay));
                CopyActivationKeyCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool HasActivationKeyToDisplay => !string.IsNullOrWhiteSpace(ActivationKeyToDisplay);

    private bool isActivationComplete;
    public bool IsActivationComplete
    {
        get => isActivationComplete;
        private set
        {
            // Completion changes the terminal state. Every derived visibility and the submit guard
            // are raised here, so the OTP entry, awaiting view and Back button hide together.
            if (SetProperty(ref isActivationComplete, value))
            {
                OnPropertyChanged(nameof(IsInTerminalState));
                OnPropertyChanged(nameof(ShowOtpEntryControls));
                OnPropertyChanged(nameof(ShowAwaitingManualVerification));
                OnPropertyChanged(nameof(ShowBackButton));
                OnPropertyChanged(nameof(ShowGenericSuccessMessage));
                OnPropertyChanged(nameof(CanSubmitNewRequest));
            }
        }
    }

    /// <summary>
    /// A generic success text is shown only when activation finished without a key to show, for
    /// example after a plain license import.
    /// </summary>
    public bool ShowGenericSuccessMessage => IsActivationComplete && !HasActivationKeyToDisplay;

    private bool isImportFailed;
    public bool IsImportFailed
    {
        get => isImportFailed;
        private set
        {
            // A failed import during OTP is terminal in the same way as completion. The same
            // derived properties are raised, apart from ShowGenericSuccessMessage.
            if (SetProperty(ref isImportFailed, value))
            {
                OnPropertyChanged(nameof(IsInTerminalState));
                OnPropertyChanged(nameof(ShowOtpEntryControls));
                OnPropertyChanged(nameof(ShowAwaitingManualVerification));
                OnPropertyChanged(nameof(ShowBackButton));
                OnPropertyChanged(nameof(CanSubmitNewRequest));
            }
        }
    }

    private string importFailureMessage = string.Empty;
    public string ImportFailureMessage
    {
        get => importFailureMessage;
        private set => SetProperty(ref importFailureMessage, value);
    }

    public bool IsInTerminalState => IsActivationComplete || IsImportFailed;

    /// <summary>
    /// Set once the OTP code has been sent by e-mail or saved to a file for an administrator. The
    /// view then swaps from code entry to the awaiting-verification view and offers license import.
    /// GoToOtpTab and reset set it back to false.
    /// </summary>
    private bool otpVerificationDispatched;

    public bool ShowOtpEntryControls => !otpVerificationDispatched && !IsInTerminalState;

    public bool ShowAwaitingManualVerification => otpVerificationDispatched && !IsInTerminalState;

    public bool ShowBackButton => !IsInTerminalState;

    /// <summary>
    /// Import is offered while a request is pending, unless an OTP is still awaited and has not yet
    /// been handed off. For example, pending with no OTP shows it; pending with OTP not yet
    /// dispatched hides it; pending with OTP dispatched shows it.
    /// </summary>
    public bool ShowImportLicenseButton => HasAnyPendingRequest && (!HasPendingOtpVerification || otpVerificationDispatched);

    /// <summary>
    /// Plain field with no setter. Each writer raises HasAnyPendingRequest, ShowImportLicenseButton
    /// and CanSubmitNewRequest by hand.
    /// </summary>
    private bool hasPendingSubmission;

    public bool HasAnyPendingRequest => hasPendingSubmission;

    /// <summary>
    /// Turned on when both online and e-mail delivery of a submission fail or are declined. It
    /// offers manual export and is cleared on the next submit or a successful export.
    /// </summary>
    private bool showExportFallback;
    public bool ShowExportFallback
    {
        get => showExportFallback;
        private set => SetProperty(ref showExportFallback, value);
    }

    public RelayCommand NextCommand { get; }
    public RelayCommand BackCommand { get; }
    public AsyncRelayCommand SubmitCommand { get; }
    public AsyncRelayCommand ExportToFileCommand { get; }
    public AsyncRelayCommand ImportLicenseCommand { get; }
    public AsyncRelayCommand VerifyOtpCommand { get; }
    public AsyncRelayCommand ResendOtpCommand { get; }
    public AsyncRelayCommand VerifyOtpByEmailCommand { get; }
    public RelayCommand CopyActivationKeyCommand { get; }
    public RelayCommand ResetPendingActivationCommand { get; }
    public AsyncRelayCommand LaunchPurchaseCommand { get; }
    public AsyncRelayCommand RefreshSubscriptionOptionsCommand { get; }
    public AsyncRelayCommand UseSelectedSubscriptionCommand { get; }

    /// <summary>
    /// Each step validates its own fields before moving on, and an error stays on the same tab
    /// through StatusMessage. Step 0 skips tab 1 when an activation key is entered. Step 3 and the
    /// side tabs have no case, so Next does nothing there.
    /// </summary>
    private void GoNext()
    {
        switch (SelectedTabIndex)
        {
            case 0:
                StatusMessage = string.Empty;
                SelectedTabIndex = IsNewTenantPath ? 1 : 2;
                break;
            // These checks match the new-tenant checks in BuildSubmissionAsync, in the same order
            // and with the same messages. Changing one set without the other lets the form pass
            // here and fail at submit, or the reverse.
            case 1:
                if (string.IsNullOrWhiteSpace(CompanyName) || string.IsNullOrWhiteSpace(ContactEmail))
                {
                    StatusMessage = "Şirket adı ve iletişim e-postası zorunlu.";
                    break;
                }
                if (!IsValidEmail(ContactEmail))
                {
                    StatusMessage = "İletişim e-postası geçerli bir e-posta adresi olmalı.";
                    break;
                }
                // The contact phone is optional. It is validated only when something has been
                // typed.
                if (!string.IsNullOrWhiteSpace(ContactPhone) && !IsValidPhone(ContactPhone))
                {
                    StatusMessage = "İletişim telefonu geçerli bir numara olmalı (en az 10 rakam).";
                    break;
                }
                if (string.IsNullOrWhiteSpace(TaxOffice) || string.IsNullOrWhiteSpace(TaxOrNationalId))
                {
                    StatusMessage = "Vergi Dairesi ve Vergi No / TC Kimlik No zorunlu.";
                    break;
                }
                // The validator mode follows the selected entity type. With "Individual", an
                // 11-digit national ID is expected; otherwise a 10-digit tax number is expected.
                if (!TaxIdentityValidator.IsValid(TaxOrNationalId, isIndividual: SelectedEntityTypeOption.Value == "Individual"))
                {
                    StatusMessage = SelectedEntityTypeOption.Value == "Individual"
                        ? "TC Kimlik No geçerli değil (11 haneli, kontrol basamakları tutmuyor)."
                        : "Vergi Kimlik No geçerli değil (10 haneli, kontrol basamağı tutmuyor).";
                    break;
                }
                StatusMessage = string.Empty;
                SelectedTabIndex = 2;
                break;
            case 2:
                // The user's full name, e-mail and phone are all required here, unlike the
                // optional contact phone on tab 1.
                if (string.IsNullOrWhiteSpace(UserFullName) || string.IsNullOrWhiteSpace(UserEmail) || string.IsNullOrWhiteSpace(UserPhone))
                {
                    StatusMessage = "Ad Soyad, kullanıcı e-postası ve mobil telefon zorunlu.";
                }
                else if (!IsValidEmail(UserEmail))
                {
                    StatusMessage = "Kullanıcı e-postası geçerli bir e-posta adresi olmalı.";
                }
                else if (!IsValidPhone(UserPhone))
                {
                    StatusMessage = "Mobil telefon geçerli bir numara olmalı (en az 10 rakam).";
                }
                else
                {
                    StatusMessage = string.Empty;
                    SelectedTabIndex = 3;
                }
                break;
        }
    }

    /// <summary>
    /// Mirrors GoNext. From tab 2, Back returns to 0 when a key is present, because tab 1 was
    /// skipped. Both side tabs return to step 3. On tab 0, Back does nothing.
    /// </summary>
    private void GoBack()
    {
        switch (SelectedTabIndex)
        {
            case 1: SelectedTabIndex = 0; break;
            case 2: SelectedTabIndex = IsNewTenantPath ? 1 : 0; break;
            case 3: SelectedTabIndex = 2; break;
            case 4: SelectedTabIndex = 3; break;
            case 5: SelectedTabIndex = 3; break;
        }
    }

    private static bool IsValidEmail(string? value) => EmailValidator.IsValid(value);

    private static bool IsValidPhone(string? value) => PhoneNumberDeepValidator.IsValid(value);

    /// <summary>
    /// Builds and validates the submission, saves it as a draft, then sends it. There are three
    /// outcomes: an immediate license, a subscription choice, or a pending request awaiting OTP. If
    /// a listed exception occurs, the user is offered e-mail delivery, then manual file export.
    /// UseSelectedSubscriptionAsync calls this method again with a subscription id.
    /// </summary>
    private async Task SubmitAsync(CancellationToken cancellationToken)
    {
        var submission = await BuildSubmissionAsync(cancellationToken).ConfigureAwait(true);
        // A null submission means validation or fingerprint reading failed. BuildSubmissionAsync
        // has already set the message and the tab.
        if (submission is null)
            return;

        // The draft is saved before the network call, so LoadPendingStateIfAny can restore the
        // form after a failed or interrupted attempt.
        PersistDraftSubmission(submission);
        ShowExportFallback = false;

        try
        {
            StatusMessage = "Talep gönderiliyor...";
            var result = await requestClient.SubmitAsync(submission, cancellationToken).ConfigureAwait(true);

            // A signed payload in the reply means instant activation. The payload is decoded, read
            // as a license file and accepted locally before anything is recorded.
            if (!string.IsNullOrWhiteSpace(result.SignedPayloadBase64))
            {
                var licenseBytes = Convert.FromBase64String(result.SignedPayloadBase64);
                var license = ActivationLicenseFileFormat.Read(licenseBytes);
                await licenseAcceptor.AcceptAsync(license, cancellationToken).ConfigureAwait(true);
                // The key is set before IsActivationComplete. The completion setter raises
                // ShowGenericSuccessMessage, which must already see the key.
                ActivationKeyToDisplay = result.ActivationKey;
                var claims = ActivationLicenseClaims.FromJsonBytes(license.Payload);
                PersistActivatedUserEmailAndClearPending(result.ActivationKey, result.IsTenantAdmin, claims.TenantId, claims.SubscriptionId, result.SubscriptionKey, claims.TenantMachineId);
                StatusMessage = "Aktivasyon tamamlandı - anında etkinleştirildi.";
                IsActivationComplete = true;
            }
            else if (result.RequiresSubscriptionSelection)
            {
                StatusMessage = string.Empty;
                // The tenant id gates the subscription commands. Their can-execute is raised
                // manually just below, because no setter watches this field.
                subscriptionSelectionTenantId = result.TenantId;
                SubscriptionSelectionStatusMessage = string.Empty;
                HasPendingSubscriptionSelection = true;
                SelectedTabIndex = 5;
                LaunchPurchaseCommand.RaiseCanExecuteChanged();
                RefreshSubscriptionOptionsCommand.RaiseCanExecuteChanged();

                await LoadSubscriptionOptionsAsync(cancellationToken).ConfigureAwait(true);
                // Picks automatically when exactly one subscription is selectable. For example,
                // with [A selectable, B not selectable], A is selected and the request is
                // resubmitted with A's id. With none selectable, the purchase flow opens if a
                // launcher exists. With two or more, the user chooses on tab 5.
                var selectable = SubscriptionOptions.Where(o => o.IsSelectable).ToList();
                if (selectable.Count == 1)
                {
                    SelectedSubscriptionOption = selectable[0];
                    await UseSelectedSubscriptionAsync(cancellationToken).ConfigureAwait(true);
                }
                else if (selectable.Count == 0)
                {
                    if (subscriptionPurchaseLauncher is null)
                    {
                        SubscriptionSelectionStatusMessage = "Bu istemci sürümünde abonelik satın alma ekranı henüz bağlı değil. Mevcut bir Abonelik Anahtarınız varsa \"Geri\"ye basıp \"1. Anahtar\" sekmesine girin ve tekrar Gönder'e basın, ya da platform yöneticinizle iletişime geçin.";
                    }
                    else
                    {
                        await LaunchPurchaseAsync(cancellationToken).ConfigureAwait(true);
                    }
                }
            }
            else
            {
                // A self-service user OTP is sent to the user's own e-mail. Otherwise the request
                // waits for admin approval, and the OTP is addressed to the contact e-mail. The
                // request id is persisted either way so the OTP tab can reopen after a restart.
                if (result.RequiresUserOtp)
                {
                    pendingOtpIsSelfServiceUser = true;
                    PersistPendingSubmission(submission, result.RequestId, isSelfServiceUserOtp: true);
                    GoToOtpTab(submission.UserEmail ?? submission.ContactEmail, result.RequestId);
                    StatusMessage = "Bu kullanıcı/makine bu kiracıda ilk kez kaydoluyor - bir doğrulama kodu kendi e-postanıza gönderildi. \"OTP\" sekmesinden kodu girip doğrulayabilirsiniz.";
                }
                else
                {
                    pendingOtpIsSelfServiceUser = false;
                    PersistPendingSubmission(submission, result.RequestId);
                    GoToOtpTab(submission.ContactEmail, result.RequestId);
                    StatusMessage = "Talep gönderildi, admin onayı bekliyor. Onaylandığında doğrulama kodu e-postanıza gönderilecek - \"OTP\" sekmesinden kodu girip doğrulayabilirsiniz.";
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException or FormatException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            var retry = System.Windows.MessageBox.Show(
                "Talep platforma gönderilemedi:\n\n" + ex.Message + "\n\nTalebi e-posta ile göndermeyi deneyeyim mi?",
                $"{options.ProductDisplayName} - Aktivasyon",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Declining e-mail delivery shows the manual export fallback, and nothing is marked as
            // pending.
            if (retry != MessageBoxResult.Yes)
            {
                ShowExportFallback = true;
                StatusMessage = $"Talep gönderilemedi ({ex.Message}). Aşağıdaki \"Dosyaya Aktar (elle)\" ile isteği bir dosyaya kaydedip yöneticinize elden iletebilirsiniz.";
                return;
            }

            StatusMessage = "Talep e-posta ile iletiliyor...";
            var delivered = await offlineDeliveryService.TrySendAsync(submission, cancellationToken).ConfigureAwait(true);
            if (delivered)
            {
                // No request id is stored, so on reload the user is sent to step 3 and license
                // import rather than to the OTP tab.
                PersistPendingSubmission(submission, null);
                StatusMessage = "Talep e-posta ile iletildi, onay bekleniyor. Onaylanınca gelen aktivasyon dosyasını (.alf) \"Lisans İçe Aktar\" ile içeri aktarabilirsiniz.";
            }
            else
            {
                ShowExportFallback = true;
                StatusMessage = "Talep e-posta ile de iletilemedi. Aşağıdaki \"Dosyaya Aktar (elle)\" ile isteği bir dosyaya kaydedip yöneticinize elden iletebilirsiniz.";
            }
        }
    }

    /// <summary>
    /// Does nothing without a tenant id. The list is cleared only after the fetch succeeds, so a
    /// failed refresh keeps the previous options and shows the error instead.
    /// </summary>
    private async Task LoadSubscriptionOptionsAsync(CancellationToken cancellationToken)
    {
        if (subscriptionSelectionTenantId is not { } tenantId)
            return;

        try
        {
            var subscriptions = await requestClient.GetTenantSubscriptionsAsync(tenantId, this.options.ProductCode, cancellationToken).ConfigureAwait(true);
            SubscriptionOptions.Clear();
            foreach (var o in subscriptions)
                SubscriptionOptions.Add(new TenantSubscriptionOptionViewModel(o));
            OnPropertyChanged(nameof(HasSubscriptionOptions));
            OnPropertyChanged(nameof(HasNoSubscriptionOptions));
            // An empty result tells the user to purchase a subscription. Any nonempty result
            // clears the message.
            SubscriptionSelectionStatusMessage = SubscriptionOptions.Count == 0
                ? "Bu ürün için bu kiracıya ait henüz bir abonelik yok - devam etmek için abonelik satın alın."
                : string.Empty;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException or IOException)
        {
            SubscriptionSelectionStatusMessage = "Abonelikler alınamadı: " + ex.Message;
        }
    }

    /// <summary>
    /// Takes a snapshot of the known subscription ids, runs the purchase flow, reloads, and selects
    /// the first id not in the snapshot. For example, before {A, B} and after {A, B, C}, C is
    /// selected. If C is not yet selectable, the message says payment confirmation is pending. A
    /// flow that did not complete returns silently.
    /// </summary>
    private async Task LaunchPurchaseAsync(CancellationToken cancellationToken)
    {
        if (subscriptionPurchaseLauncher is null || subscriptionSelectionTenantId is not { } tenantId)
            return;

        var previousSubscriptionIds = SubscriptionOptions.Select(o => o.SubscriptionId).ToHashSet();
        var result = await subscriptionPurchaseLauncher.LaunchAsync(tenantId, this.options.ProductCode, cancellationToken).ConfigureAwait(true);
        if (!result.Completed)
            return;

        await LoadSubscriptionOptionsAsync(cancellationToken).ConfigureAwait(true);

        var newlyAdded = SubscriptionOptions.FirstOrDefault(o => !previousSubscriptionIds.Contains(o.SubscriptionId));
        // No new id means the purchase has not shown up yet. The user is told to use Refresh
        // later.
        if (newlyAdded is null)
        {
            SubscriptionSelectionStatusMessage = "Satın alma talebiniz alındı. Ödemeniz onaylandığında \"Yenile\"ye basıp aboneliğinizi seçebilirsiniz.";
            return;
        }

        SelectedSubscriptionOption = newlyAdded;
        SubscriptionSelectionStatusMessage = newlyAdded.IsSelectable
            ? "Yeni aboneliğiniz seçildi - devam etmek için \"Bu Aboneliği Kullan\"a basabilirsiniz."
            : "Satın alma talebiniz alındı, sağdaki listede seçili - ödemeniz onaylandığında bu abonelik kullanılabilir hale gelecek.";
    }

    /// <summary>
    /// Ignores missing or unselectable options. Otherwise it stores the id as a one-shot value and
    /// reruns the full SubmitAsync, which rebuilds the submission from the current form fields.
    /// </summary>
    private async Task UseSelectedSubscriptionAsync(CancellationToken cancellationToken)
    {
        var selected = SelectedSubscriptionOption;
        if (selected is null || !selected.IsSelectable)
            return;

        selectedSubscriptionIdForResubmission = selected.SubscriptionId;
        await SubmitAsync(cancellationToken).ConfigureAwait(true);
    }

    /// <summary>
    /// Uses the same validation as submit. It then saves the submission as indented JSON with web
    /// defaults (camelCase names), under a default file name dated with the local date. A
    /// successful write marks the request pending without a request id. A cancelled dialog changes
    /// nothing.
    /// </summary>
    private async Task ExportToFileAsync(CancellationToken cancellationToken)
    {
        var submission = await BuildSubmissionAsync(cancellationToken).ConfigureAwait(true);
        if (submission is null)
            return;

        var dialog = new SaveFileDialog
        {
            Title = "Talebi Dosyaya Aktar",
            Filter = "JSON dosyası (*.json)|*.json",
            FileName = $"aktivasyon-talebi-{DateTimeOffset.Now:yyyy-MM-dd}.json"
        };

        if (dialog.ShowDialog() != true)
            return;

        try
        {
            var json = JsonSerializer.Serialize(submission, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
            await File.WriteAllTextAsync(dialog.FileName, json, cancellationToken).ConfigureAwait(true);
            PersistPendingSubmission(submission, null);
            ShowExportFallback = false;
            StatusMessage = "Talep dosyaya kaydedildi. Bu dosyayı yöneticinize iletin - Platform Kullanıcıları > Aktivasyon sayfasında \"Talebi İçe Aktar\" ile içeri aktaracak.";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusMessage = "Dosyaya yazılamadı: " + ex.Message;
        }
    }

    /// <summary>
    /// Reads a license file chosen by the user and accepts it, then records the activation. The OTP
    /// pending state is captured before the try block because recording clears it. A key from the
    /// license claims is shown only when an OTP was pending.
    /// </summary>
    private async Task ImportLicenseAsync(CancellationToken cancellationToken)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Lisans İçe Aktar",
            Filter = "Aktivasyon dosyası (*.alf)|*.alf"
        };

        if (dialog.ShowDialog() != true)
            return;

        var wasOtpPending = HasPendingOtpVerification;
        try
        {
            StatusMessage = "Lisans içe aktarılıyor...";
            var license = licenseFileImporter.Import(dialog.FileName);
            await licenseAcceptor.AcceptAsync(license, cancellationToken).ConfigureAwait(true);
            var claims = ActivationLicenseClaims.FromJsonBytes(license.Payload);
            // Outside the OTP flow, a null key is passed, so
            // PersistActivatedUserEmailAndClearPending keeps any previously stored activation key.
            var otpActivationKey = wasOtpPending ? claims.ActivationKey : null;
            if (!string.IsNullOrWhiteSpace(otpActivationKey))
                ActivationKeyToDisplay = otpActivationKey;
            PersistActivatedUserEmailAndClearPending(otpActivationKey, claims.IsTenantAdmin, claims.TenantId, claims.SubscriptionId, tenantMachineId: claims.TenantMachineId);
            StatusMessage = "Lisans içe aktarıldı ve etkinleştirildi.";
            IsActivationComplete = true;
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or InvalidOperationException or JsonException)
        {
            StatusMessage = "Lisans dosyası okunamadı: " + ex.Message;
            // A failed import is terminal only during an OTP flow. Otherwise only the status text
            // changes and the user can pick another file.
            if (wasOtpPending)
            {
                ImportFailureMessage = "Aktivasyon tamamlanamadı - lisans dosyası okunamadı: " + ex.Message;
                IsImportFailed = true;
            }
        }
    }

    /// <summary>
    /// Checks the user fields first (errors go to tab 2), then the tenant fields only for a new
    /// tenant (errors go to tab 1), then reads the fingerprint. Each failure sets StatusMessage and
    /// returns null. On success it builds a trimmed submission and consumes the one-shot
    /// subscription id.
    /// </summary>
    private async Task<ActivationRequestSubmission?> BuildSubmissionAsync(CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(UserFullName) || string.IsNullOrWhiteSpace(UserEmail) || string.IsNullOrWhiteSpace(UserPhone))
        {
            StatusMessage = "Ad Soyad, kullanıcı e-postası ve mobil telefon zorunlu.";
            SelectedTabIndex = 2;
            return null;
        }

        if (!IsValidEmail(UserEmail))
        {
            StatusMessage = "Kullanıcı e-postası geçerli bir e-posta adresi olmalı.";
            SelectedTabIndex = 2;
            return null;
        }

        if (!IsValidPhone(UserPhone))
        {
            StatusMessage = "Mobil telefon geçerli bir numara olmalı (en az 10 rakam).";
            SelectedTabIndex = 2;
            return null;
        }

        // Trims the key once. Both the new-tenant decision and the ActivationKey sent use this
        // value, so a whitespace-only key counts as no key.
        var trimmedActivationKey = string.IsNullOrWhiteSpace(ActivationKey) ? null : ActivationKey.Trim();
        var isNewTenantRequest = trimmedActivationKey is null;

        if (isNewTenantRequest && (string.IsNullOrWhiteSpace(CompanyName) || string.IsNullOrWhiteSpace(ContactEmail)))
        {
            StatusMessage = "Şirket adı ve iletişim e-postası zorunlu.";
            SelectedTabIndex = 1;
            return null;
        }

        if (isNewTenantRequest && !IsValidEmail(ContactEmail))
        {
            StatusMessage = "İletişim e-postası geçerli bir e-posta adresi olmalı.";
            SelectedTabIndex = 1;
            return null;
        }

        if (isNewTenantRequest && !string.IsNullOrWhiteSpace(ContactPhone) && !IsValidPhone(ContactPhone))
        {
            StatusMessage = "İletişim telefonu geçerli bir numara olmalı (en az 10 rakam).";
            SelectedTabIndex = 1;
            return null;
        }

        if (isNewTenantRequest && (string.IsNullOrWhiteSpace(TaxOffice) || string.IsNullOrWhiteSpace(TaxOrNationalId)))
        {
            StatusMessage = "Vergi Dairesi ve Vergi No / TC Kimlik No zorunlu.";
            SelectedTabIndex = 1;
            return null;
        }

        if (isNewTenantRequest && !TaxIdentityValidator.IsValid(TaxOrNationalId, isIndividual: SelectedEntityTypeOption.Value == "Individual"))
        {
            StatusMessage = SelectedEntityTypeOption.Value == "Individual"
                ? "TC Kimlik No geçerli değil (11 haneli, kontrol basamakları tutmuyor)."
                : "Vergi Kimlik No geçerli değil (10 haneli, kontrol basamağı tutmuyor).";
            SelectedTabIndex = 1;
            return null;
        }

        // A null fingerprint blocks the request entirely. The tab is left unchanged because no
        // form field is at fault.
        var fingerprint = await GetMachineFingerprintAsync(cancellationToken).ConfigureAwait(true);
        if (fingerprint is null)
        {
            StatusMessage = "Bu makinenin donanım kimliği okunamadı - aktivasyon talebi gönderilemiyor. Lütfen destek ile iletişime geçin.";
            return null;
        }

        // Read and cleared only here, after every validation has passed. The id is therefore sent
        // exactly once, on the submission actually built.
        var resubmittingSubscription = selectedSubscriptionIdForResubmission;
        selectedSubscriptionIdForResubmission = null;

        // For an existing-tenant request, CompanyName and ContactEmail are empty strings and every
        // other tenant field is null. For a new tenant, a blank contact person or phone falls back
        // to the user's name or phone. Billing address fields are sent only when billing differs
        // from the contact address. For example, with BillingSameAsContactAddress true, the flag
        // is true and all billing fields are null.
        return new ActivationRequestSubmission(
            ProductCode: this.options.ProductCode,
            CompanyName: isNewTenantRequest ? CompanyName.Trim() : string.Empty,
            ContactEmail: isNewTenantRequest ? ContactEmail.Trim() : string.Empty,
            ActivationKey: trimmedActivationKey,
            UserFullName: UserFullName.Trim(),
            UserEmail: UserEmail.Trim(),
            UserPhone: UserPhone.Trim(),
            MachineName: string.IsNullOrWhiteSpace(MachineName) ? null : MachineName.Trim(),
            MachineFingerprint: fingerprint,
            LegalName: isNewTenantRequest ? NullIfEmpty(LegalName) : null,
            EntityType: isNewTenantRequest ? SelectedEntityTypeOption.Value : null,
            TaxOrNationalId: isNewTenantRequest ? NullIfEmpty(TaxOrNationalId) : null,
            TaxOffice: isNewTenantRequest ? NullIfEmpty(TaxOffice) : null,
            ContactPersonName: isNewTenantRequest ? NullIfEmpty(ContactPersonName) ?? UserFullName.Trim() : null,
            ContactPhone: isNewTenantRequest ? NullIfEmpty(ContactPhone) ?? UserPhone.Trim() : null,
            PreferredContactMethod: isNewTenantRequest ? SelectedContactMethodOption.Value : null,
            CountryIso2Code: isNewTenantRequest ? NullIfEmpty(CountryIso2Code) : null,
            ProvinceName: isNewTenantRequest ? NullIfEmpty(ProvinceName) : null,
            DistrictName: isNewTenantRequest ? NullIfEmpty(DistrictName) : null,
            PostalCode: isNewTenantRequest ? NullIfEmpty(PostalCode) : null,
            AddressLine: isNewTenantRequest ? NullIfEmpty(AddressLine) : null,
            BillingSameAsContactAddress: isNewTenantRequest && BillingSameAsContactAddress,
            BillingCountryIso2Code: isNewTenantRequest && !BillingSameAsContactAddress ? NullIfEmpty(BillingCountryIso2Code) : null,
            BillingProvinceName: isNewTenantRequest && !BillingSameAsContactAddress ? NullIfEmpty(BillingProvinceName) : null,
            BillingDistrictName: isNewTenantRequest && !BillingSameAsContactAddress ? NullIfEmpty(BillingDistrictName) : null,
            BillingPostalCode: isNewTenantRequest && !BillingSameAsContactAddress ? NullIfEmpty(BillingPostalCode) : null,
            BillingAddressLine: isNewTenantRequest && !BillingSameAsContactAddress ? NullIfEmpty(BillingAddressLine) : null,
            SubscriptionId: resubmittingSubscription,
            SubscriptionKey: NullIfEmpty(SubscriptionKeyInput));
    }

    /// <summary>
    /// Whitespace counts as empty. For example, "  " gives null and " Ankara " gives "Ankara".
    /// </summary>
    private static string? NullIfEmpty(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private async Task InitializeMachineFingerprintDisplayAsync()
    {
        var fingerprint = await GetMachineFingerprintAsync(CancellationToken.None).ConfigureAwait(true);
        MachineFingerprintDisplay = fingerprint ?? "Okunamadı - destek ile iletişime geçin.";
    }

    /// <summary>
    /// Restores state from the runtime store. Without a pending submission, only a saved draft
    /// refills the form, and unreadable draft JSON is ignored. With a pending submission, the
    /// fields are restored when its JSON parses. The request is still marked pending even when it
    /// does not. A stored request id reopens the OTP tab; otherwise the user lands on step 3 to
    /// import a license.
    /// </summary>
    private void LoadPendingStateIfAny()
    {
        var runtime = runtimeStateStore.TryRead();
        if (runtime is null)
            return;

        if (string.IsNullOrWhiteSpace(runtime.PendingSubmissionJson))
        {
            if (!string.IsNullOrWhiteSpace(runtime.DraftSubmissionJson))
            {
                try
                {
                    var draft = JsonSerializer.Deserialize<ActivationRequestSubmission>(runtime.DraftSubmissionJson, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                    if (draft is not null)
                    {
                        RestoreFormFields(draft);
                        StatusMessage = "Önceki doldurduğunuz bilgiler geri yüklendi - kaldığınız yerden devam edebilirsiniz.";
                    }
                }
                catch (JsonException)
                {
                }
            }
            return;
        }

        ActivationRequestSubmission? submission;
        try
        {
            submission = JsonSerializer.Deserialize<ActivationRequestSubmission>(runtime.PendingSubmissionJson, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        }
        catch (JsonException)
        {
            submission = null;
        }

        if (submission is not null)
            RestoreFormFields(submission);

        // Set from the presence of pending JSON alone. The reset command therefore stays available
        // even when that JSON could not be parsed.
        hasPendingSubmission = true;
        OnPropertyChanged(nameof(HasAnyPendingRequest));
        OnPropertyChanged(nameof(ShowImportLicenseButton));
        OnPropertyChanged(nameof(CanSubmitNewRequest));

        // The UTC timestamp is shown in local time with the culture's short date and time pattern.
        // When no timestamp is stored, the suffix is left out.
        var submittedAt = runtime.PendingSubmittedAtUtc;
        var submittedSuffix = submittedAt is null
            ? string.Empty
            : $" ({submittedAt.Value.LocalDateTime:g} tarihinde gönderildi)";

        if (runtime.PendingRequestId is { } requestId)
        {
            pendingOtpIsSelfServiceUser = runtime.PendingRequestIsSelfServiceUser;
            GoToOtpTab(submission?.UserEmail ?? submission?.ContactEmail ?? string.Empty, requestId);
            StatusMessage = $"Bekleyen bir aktivasyon talebiniz var{submittedSuffix}. Onaylandığında doğrulama kodu e-postanıza gönderilecek - \"OTP\" sekmesinden kodu girip doğrulayabilirsiniz.";
        }
        else
        {
            SelectedTabIndex = 3;
            StatusMessage = $"Bekleyen bir aktivasyon talebiniz var{submittedSuffix}. Onaylanınca gelen aktivasyon dosyasını (.alf) aşağıdaki \"Lisans İçe Aktar\" ile içeri aktarabilirsiniz.";
        }
    }

    /// <summary>
    /// Copies a saved submission back into the form through the public setters, so the usual change
    /// notifications fire. Null strings become empty, and a null machine name keeps the current
    /// one. Entity type and contact method are matched case-insensitively; an unknown value keeps
    /// the current selection. UserInfoSameAsContact is not restored.
    /// </summary>
    private void RestoreFormFields(ActivationRequestSubmission submission)
    {
        // The key is set first, so the new-tenant or existing path and the tab visibility follow
        // the saved request.
        ActivationKey = submission.ActivationKey ?? string.Empty;
        CompanyName = submission.CompanyName;
        ContactEmail = submission.ContactEmail;
        LegalName = submission.LegalName ?? string.Empty;
        TaxOrNationalId = submission.TaxOrNationalId ?? string.Empty;
        TaxOffice = submission.TaxOffice ?? string.Empty;
        ContactPersonName = submission.ContactPersonName ?? string.Empty;
        ContactPhone = submission.ContactPhone ?? string.Empty;
        CountryIso2Code = submission.CountryIso2Code ?? string.Empty;
        ProvinceName = submission.ProvinceName ?? string.Empty;
        DistrictName = submission.DistrictName ?? string.Empty;
        PostalCode = submission.PostalCode ?? string.Empty;
        AddressLine = submission.AddressLine ?? string.Empty;
        BillingSameAsContactAddress = submission.BillingSameAsContactAddress;
        BillingCountryIso2Code = submission.BillingCountryIso2Code ?? string.Empty;
        BillingProvinceName = submission.BillingProvinceName ?? string.Empty;
        BillingDistrictName = submission.BillingDistrictName ?? string.Empty;
        BillingPostalCode = submission.BillingPostalCode ?? string.Empty;
        BillingAddressLine = submission.BillingAddressLine ?? string.Empty;
        UserFullName = submission.UserFullName ?? string.Empty;
        UserEmail = submission.UserEmail ?? string.Empty;
        UserPhone = submission.UserPhone ?? string.Empty;
        MachineName = submission.MachineName ?? MachineName;

        if (submission.EntityType is { } entityType)
        {
            var entityOption = EntityTypeOptions.FirstOrDefault(o => string.Equals(o.Value, entityType, StringComparison.OrdinalIgnoreCase));
            if (entityOption is not null)
                SelectedEntityTypeOption = entityOption;
        }

        if (submission.PreferredContactMethod is { } contactMethod)
        {
            var methodOption = ContactMethodOptions.FirstOrDefault(o => string.Equals(o.Value, contactMethod, StringComparison.OrdinalIgnoreCase));
            if (methodOption is not null)
                SelectedContactMethodOption = methodOption;
        }
    }

    /// <summary>
    /// Opens the OTP tab for a fresh code entry. A null override keeps the existing request id. The
    /// code, messages, terminal flags and dispatched flag are reset, so a previous completion or
    /// failure cannot hide the entry controls.
    /// </summary>
    private void GoToOtpTab(string contactEmail, Guid? requestIdOverride = null)
    {
        pendingRequestId = requestIdOverride ?? pendingRequestId;
        pendingOtpContactEmail = contactEmail;
        OtpCode = string.Empty;
        OtpStatusMessage = string.Empty;
        IsActivationComplete = false;
        IsImportFailed = false;
        ImportFailureMessage = string.Empty;
        otpVerificationDispatched = false;
        OnPropertyChanged(nameof(HasPendingOtpVerification));
        OnPropertyChanged(nameof(OtpTabVisibility));
        OnPropertyChanged(nameof(PendingOtpContactEmail));
        OnPropertyChanged(nameof(ShowImportLicenseButton));
        OnPropertyChanged(nameof(ShowOtpEntryControls));
        OnPropertyChanged(nameof(ShowAwaitingManualVerification));
        SelectedTabIndex = 4;
    }

    private bool isVerifyingOtp;

    /// <summary>
    /// Sends the trimmed code to the endpoint chosen by pendingOtpIsSelfServiceUser. On success,
    /// the returned license is accepted and the activation recorded. The busy flag disables all
    /// three OTP commands during the call, and the finally block re-enables them on every exit
    /// path, including the early returns.
    /// </summary>
    private async Task VerifyOtpAsync(CancellationToken cancellationToken)
    {
        if (pendingRequestId is not { } requestId)
            return;

        if (string.IsNullOrWhiteSpace(OtpCode))
        {
            OtpStatusMessage = "Doğrulama kodu boş olamaz.";
            return;
        }

        SetIsVerifyingOtp(true);
        try
        {
            OtpStatusMessage = "Kod doğrulanıyor...";
            var result = pendingOtpIsSelfServiceUser
                ? await requestClient.VerifySelfServiceUserOtpAsync(requestId, OtpCode.Trim(), cancellationToken).ConfigureAwait(true)
                : await requestClient.VerifyOtpAsync(requestId, OtpCode.Trim(), cancellationToken).ConfigureAwait(true);
            // The server accepted the code but sent no license. Nothing is recorded and the
            // request stays pending.
            if (string.IsNullOrWhiteSpace(result.SignedPayloadBase64))
            {
                OtpStatusMessage = "Doğrulama başarılı ama sunucu lisans dosyasını döndürmedi - lütfen destek ile iletişime geçin.";
                return;
            }

            var license = ActivationLicenseFileFormat.Read(Convert.FromBase64String(result.SignedPayloadBase64));
            await licenseAcceptor.AcceptAsync(license, cancellationToken).ConfigureAwait(true);

            // Set before IsActivationComplete, for the same reason as in SubmitAsync.
            ActivationKeyToDisplay = result.ActivationKey;
            var claims = ActivationLicenseClaims.FromJsonBytes(license.Payload);
            PersistActivatedUserEmailAndClearPending(result.ActivationKey, result.IsTenantAdmin, claims.TenantId, claims.SubscriptionId, result.SubscriptionKey, tenantMachineId: claims.TenantMachineId);
            StatusMessage = "Aktivasyon tamamlandı - etkinleştirildi.";
            OtpStatusMessage = string.Empty;
            IsActivationComplete = true;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or JsonException or FormatException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            OtpStatusMessage = $"Kod doğrulanamadı ({ex.Message}). Platforma ulaşılamıyorsa aşağıdaki \"E-posta ile Doğrula\" ile kodu yöneticinize iletebilirsiniz.";
        }
        finally
        {
            SetIsVerifyingOtp(false);
        }
    }

    /// <summary>
    /// The busy flag is a plain field, so the can-execute of each OTP command is raised by hand
    /// whenever it changes.
    /// </summary>
    private void SetIsVerifyingOtp(bool value)
    {
        isVerifyingOtp = value;
        ResendOtpCommand.RaiseCanExecuteChanged();
        VerifyOtpByEmailCommand.RaiseCanExecuteChanged();
        VerifyOtpCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Does not set the busy flag, so the button stays enabled while the request runs. It is
    /// disabled only during a verification.
    /// </summary>
    private async Task ResendOtpAsync(CancellationToken cancellationToken)
    {
        if (pendingRequestId is not { } requestId)
            return;

        try
        {
            OtpStatusMessage = "Yeni kod isteniyor...";
            await requestClient.ResendOtpAsync(requestId, cancellationToken).ConfigureAwait(true);
            OtpStatusMessage = "Yeni bir doğrulama kodu e-postanıza gönderildi.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            OtpStatusMessage = "Yeni kod istenemedi: " + ex.Message;
        }
    }

    /// <summary>
    /// Sends the OTP to an administrator through offline e-mail. If e-mail fails, it offers to save
    /// the code to a file instead. The dispatched view is entered only when one of the two
    /// succeeds; a cancelled save dialog leaves code entry in place. The company name labels the
    /// message, falling back to the pending OTP e-mail when the name is blank.
    /// </summary>
    private async Task VerifyOtpByEmailAsync(CancellationToken cancellationToken)
    {
        if (pendingRequestId is not { } requestId)
            return;

        if (string.IsNullOrWhiteSpace(OtpCode))
        {
            OtpStatusMessage = "Doğrulama kodu boş olamaz.";
            return;
        }

        OtpStatusMessage = "Doğrulama kodu e-posta ile gönderiliyor...";
        var tenantName = string.IsNullOrWhiteSpace(CompanyName) ? PendingOtpContactEmail : CompanyName;

        var delivered = await offlineDeliveryService.TrySendOtpVerificationAsync(requestId, OtpCode.Trim(), tenantName, cancellationToken).ConfigureAwait(true);
        if (delivered)
        {
            OtpStatusMessage = "Doğrulama kodu e-posta ile gönderildi.";
            SetOtpVerificationDispatched();
            return;
        }

        OtpStatusMessage = "E-posta ile gönderilemedi (SMTP ayarlanmamış olabilir) - dosyaya kaydetmeyi deneyin:";
        var exported = await ExportOtpVerificationToFileAsync(cancellationToken).ConfigureAwait(true);
        if (exported)
            SetOtpVerificationDispatched();
    }

    /// <summary>
    /// Flipping the flag changes three derived visibilities, and all of them are raised together.
    /// </summary>
    private void SetOtpVerificationDispatched()
    {
        otpVerificationDispatched = true;
        OnPropertyChanged(nameof(ShowImportLicenseButton));
        OnPropertyChanged(nameof(ShowOtpEntryControls));
        OnPropertyChanged(nameof(ShowAwaitingManualVerification));
    }

    /// <summary>
    /// Writes an object holding the request id and trimmed code, serialized with web defaults so
    /// the names come out as requestId and code. Returns true only after the file has been written,
    /// and false on a missing request id, an empty code, a cancelled dialog or a write error.
    /// </summary>
    private async Task<bool> ExportOtpVerificationToFileAsync(CancellationToken cancellationToken)
    {
        if (pendingRequestId is not { } requestId)
            return false;

        if (string.IsNullOrWhiteSpace(OtpCode))
        {
            OtpStatusMessage = "Doğrulama kodu boş olamaz.";
            return false;
        }

        var dialog = new SaveFileDialog
        {
            Title = "Doğrulama Kodunu Dosyaya Aktar",
            Filter = "JSON dosyası (*.json)|*.json",
            FileName = $"aktivasyon-otp-{DateTimeOffset.Now:yyyy-MM-dd}.json"
        };

        if (dialog.ShowDialog() != true)
            return false;

        var envelope = new { RequestId = requestId, Code = OtpCode.Trim() };
        try
        {
            var json = JsonSerializer.Serialize(envelope, new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true });
            await File.WriteAllTextAsync(dialog.FileName, json, cancellationToken).ConfigureAwait(true);
            OtpStatusMessage = "Doğrulama kodu dosyaya kaydedildi. Bu dosyayı yöneticinize iletin.";
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            OtpStatusMessage = "Dosyaya yazılamadı: " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Reads the stored state, or starts from a default, and writes back a copy with the pending
    /// fields replaced and the draft cleared. Fields it does not name, such as any earlier
    /// activation data, are carried over unchanged. The timestamp is stored in UTC;
    /// LoadPendingStateIfAny shows it in local time.
    /// </summary>
    private void PersistPendingSubmission(
        ActivationRequestSubmission submission,
        Guid? requestId,
        bool isSelfServiceUserOtp = false)
    {
        var runtime = runtimeStateStore.TryRead() ?? new ActivationRuntimeState(null, 0, null);
        var submissionJson = JsonSerializer.Serialize(submission, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        runtimeStateStore.Save(runtime with
        {
            PendingSubmissionJson = submissionJson,
            PendingSubmittedAtUtc = DateTimeOffset.UtcNow,
            PendingRequestId = requestId,
            PendingRequestIsSelfServiceUser = isSelfServiceUserOtp,
            DraftSubmissionJson = null
        });
        hasPendingSubmission = true;
        OnPropertyChanged(nameof(HasAnyPendingRequest));
        OnPropertyChanged(nameof(ShowImportLicenseButton));
        OnPropertyChanged(nameof(CanSubmitNewRequest));
    }

    /// <summary>
    /// Replaces only the draft JSON, leaving any pending submission as it is. A draft is restored
    /// only when no pending submission exists.
    /// </summary>
    private void PersistDraftSubmission(ActivationRequestSubmission submission)
    {
        var runtime = runtimeStateStore.TryRead() ?? new ActivationRuntimeState(null, 0, null);
        var submissionJson = JsonSerializer.Serialize(submission, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        runtimeStateStore.Save(runtime with
        {
            DraftSubmissionJson = submissionJson
        });
    }

    /// <summary>
    /// Records a finished activation. Blank new values keep the stored ones; for example, a stored
    /// key "K1" with a null new key stays "K1". IsTenantAdmin stays true once set. Service info and
    /// the completion callback are written only when a tenant id is known. The in-memory pending,
    /// OTP and subscription state is then cleared.
    /// </summary>
    private void PersistActivatedUserEmailAndClearPending(string? activationKey = null, bool isTenantAdmin = false, Guid? tenantId = null, Guid? subscriptionId = null, string? subscriptionKey = null, Guid? tenantMachineId = null)
    {
        var runtime = runtimeStateStore.TryRead() ?? new ActivationRuntimeState(null, 0, null);
        // A blank form e-mail keeps the previously stored activated e-mail. Using a whitespace
        // value could erase a good record.
        var activatedEmail = string.IsNullOrWhiteSpace(UserEmail) ? runtime.ActivatedUserEmail : UserEmail.Trim();
        runtimeStateStore.Save(runtime with
        {
            ActivatedUserEmail = activatedEmail,
            PendingSubmissionJson = null,
            PendingSubmittedAtUtc = null,
            PendingRequestId = null,
            ActivationKey = string.IsNullOrWhiteSpace(activationKey) ? runtime.ActivationKey : activationKey,
            IsTenantAdmin = isTenantAdmin || runtime.IsTenantAdmin,
            SubscriptionKey = string.IsNullOrWhiteSpace(subscriptionKey) ? runtime.SubscriptionKey : subscriptionKey,
            DraftSubmissionJson = null
        });
        if (tenantId is { } tid)
        {
            var existing = serviceActivationInfoStore.TryRead();
            // A missing new machine id or subscription id falls back to the one already stored in
            // the service info.
            var newTenantMachineId = tenantMachineId ?? existing?.TenantMachineId;
            serviceActivationInfoStore.Save(new ServiceActivationInfo(tid, activatedEmail, subscriptionId ?? existing?.SubscriptionId, newTenantMachineId));
            _ = InvokeActivationCompletedCallbackSafelyAsync();
        }
        hasPendingSubmission = false;
        pendingRequestId = null;
        pendingOtpContactEmail = string.Empty;
        OtpCode = string.Empty;
        OtpStatusMessage = string.Empty;
        HasPendingSubscriptionSelection = false;
        subscriptionSelectionTenantId = null;
        SubscriptionOptions.Clear();
        SelectedSubscriptionOption = null;
        SubscriptionSelectionStatusMessage = string.Empty;
        OnPropertyChanged(nameof(HasSubscriptionOptions));
        OnPropertyChanged(nameof(HasNoSubscriptionOptions));
        OnPropertyChanged(nameof(HasAnyPendingRequest));
        OnPropertyChanged(nameof(HasPendingOtpVerification));
        OnPropertyChanged(nameof(OtpTabVisibility));
        OnPropertyChanged(nameof(PendingOtpContactEmail));
        OnPropertyChanged(nameof(ShowImportLicenseButton));
        OnPropertyChanged(nameof(CanSubmitNewRequest));
    }

    /// <summary>
    /// Completion side effects must not break the form. The callback's exceptions are swallowed,
    /// and its continuation does not need the UI thread.
    /// </summary>
    private async Task InvokeActivationCompletedCallbackSafelyAsync()
    {
        if (onActivationCompletedAsync is null)
            return;

        try
        {
            await onActivationCompletedAsync.Invoke().ConfigureAwait(false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// After confirmation, clears the persisted pending request and draft, then resets every form
    /// field, message, flag and subscription value in memory, and returns to step 0. Activated data
    /// in the runtime store, such as the stored key and e-mail, is kept because only the pending
    /// and draft fields are nulled.
    /// </summary>
    private void ResetPendingActivation()
    {
        var confirmation = System.Windows.MessageBox.Show(
            "Bu cihazdaki bekleyen aktivasyon kaydı silinecek ve aktivasyon talebi baştan başlatılacak. Devam edilsin mi?",
            $"{options.ProductDisplayName} - Aktivasyon",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (confirmation != MessageBoxResult.Yes)
            return;

        var runtime = runtimeStateStore.TryRead() ?? new ActivationRuntimeState(null, 0, null);
        runtimeStateStore.Save(runtime with
        {
            PendingSubmissionJson = null,
            PendingSubmittedAtUtc = null,
            PendingRequestId = null,
            DraftSubmissionJson = null
        });
        hasPendingSubmission = false;
        pendingRequestId = null;
        pendingOtpContactEmail = string.Empty;
        OtpCode = string.Empty;
        OtpStatusMessage = string.Empty;

        ActivationKeyToDisplay = null;
        ShowExportFallback = false;
        IsActivationComplete = false;
        IsImportFailed = false;
        ImportFailureMessage = string.Empty;

        CompanyName = string.Empty;
        LegalName = string.Empty;
        // Contact fields are cleared while syncing may still be on, which can copy blanks into the
        // user fields. Those fields are cleared explicitly below either way.
        ContactEmail = string.Empty;
        TaxOrNationalId = string.Empty;
        TaxOffice = string.Empty;
        ContactPersonName = string.Empty;
        ContactPhone = string.Empty;
        CountryIso2Code = string.Empty;
        ProvinceName = string.Empty;
        DistrictName = string.Empty;
        PostalCode = string.Empty;
        AddressLine = string.Empty;
        BillingSameAsContactAddress = false;
        BillingCountryIso2Code = string.Empty;
        BillingProvinceName = string.Empty;
        BillingDistrictName = string.Empty;
        BillingPostalCode = string.Empty;
        BillingAddressLine = string.Empty;
        UserInfoSameAsContact = false;
        UserFullName = string.Empty;
        UserEmail = string.Empty;
        UserPhone = string.Empty;
        ActivationKey = string.Empty;
        SubscriptionKeyInput = string.Empty;

        HasPendingSubscriptionSelection = false;
        subscriptionSelectionTenantId = null;
        selectedSubscriptionIdForResubmission = null;
        SubscriptionOptions.Clear();
        SelectedSubscriptionOption = null;
        SubscriptionSelectionStatusMessage = string.Empty;
        otpVerificationDispatched = false;

        StatusMessage = "Bekleyen aktivasyon kaydı sıfırlandı - yeni bir talep oluşturabilirsiniz.";
        SelectedTabIndex = 0;

        // These properties have no setter or do not change through the setters above, so their
        // changes are raised explicitly after the fields are reset.
        OnPropertyChanged(nameof(HasAnyPendingRequest));
        OnPropertyChanged(nameof(HasPendingOtpVerification));
        OnPropertyChanged(nameof(OtpTabVisibility));
        OnPropertyChanged(nameof(PendingOtpContactEmail));
        OnPropertyChanged(nameof(ShowImportLicenseButton));
        OnPropertyChanged(nameof(ShowOtpEntryControls));
        OnPropertyChanged(nameof(ShowAwaitingManualVerification));
        OnPropertyChanged(nameof(HasSubscriptionOptions));
        OnPropertyChanged(nameof(HasNoSubscriptionOptions));
        OnPropertyChanged(nameof(CanSubmitNewRequest));
    }
}
