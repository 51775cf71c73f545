/*
 * Drives a WPF membership screen for the current tenant. It asks the client for the membership
 * status, then shows a waiting, active, paused or rejected state, or loads the product catalog so
 * the user can pick a plan. Choosing a plan creates a subscription and moves to payment entry.
 * There the user saves a manual method, with an optional receipt upload for bank transfers, or
 * completes an online checkout, and either path leads to the completion step. Boolean step flags
 * are the shared state, and their setters re-raise command availability and the derived step
 * properties. A second panel lists all of the tenant's subscriptions for renew, pause or resume,
 * cancel, invite and CSV export, and a 30-second timer re-checks status while approval is pending.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Activation.Ui;
using Calritix.Platform.Common.Mvvm;
using Microsoft.Win32;

namespace Calritix.Platform.Membership.Ui;

/// <summary>
/// Client calls catch only InvalidOperationException and turn it into a user-visible message, or
/// ignore it when only the pricing basis is being loaded. Any other exception type escapes the
/// method that made the call.
/// </summary>
public sealed class MembershipViewModel : ViewModelBase
{
    /// <summary>
    /// Maps manual payment method codes to display labels with a case-insensitive lookup. A code
    /// missing from the map is shown as the raw code through GetValueOrDefault. For example "cash"
    /// finds the Cash entry, while "Voucher" is displayed as "Voucher".
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> ManualMethodDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Cash"] = "Nakit",
        ["BankTransfer"] = "Havale/EFT",
        ["CreditCard"] = "Kredi Kartı",
        ["Other"] = "Diğer"
    };

    /// <summary>
    /// Source of all server data and actions; every async method below goes through it.
    /// </summary>
    private readonly ISelfServiceMembershipClient client;
    /// <summary>
    /// Supplies ProductCode for the status and catalog calls, and ProductDisplayName as the caption
    /// of the confirmation dialogs.
    /// </summary>
    private readonly ActivationRequestFormOptions options;
    /// <summary>
    /// Shows a checkout URL and reports an outcome. SavePaymentAsync treats any outcome other than
    /// Succeeded or Failed as a cancellation.
    /// </summary>
    private readonly IOnlineCheckoutPresenter onlineCheckoutPresenter;

    /// <summary>
    /// Resolved once in the constructor. When it is null, every async operation that needs it
    /// returns immediately, so the view stays in the failed state set there.
    /// </summary>
    private Guid? tenantId;
    /// <summary>
    /// Last catalog fetched by LoadCatalogAsync or LoadPricingBasisForActiveMembershipAsync;
    /// CreateSubscriptionAsync needs it for the product id.
    /// </summary>
    private SelfServiceProductCatalog? catalog;
    /// <summary>
    /// Payment that SavePaymentAsync acts on. It is filled from a pending status, from a newly
    /// created subscription or from a capacity top-up.
    /// </summary>
    private Guid? paymentId;
    /// <summary>
    /// Subscription targeted by renew, pause, resume and add capacity. Each status check clears it
    /// first and refills it only for the PendingPayment, Active and Paused results.
    /// </summary>
    private Guid? activeSubscriptionId;
    private bool isLoadingCatalog = true;
    /// <summary>
    /// Agreement shown for the product. When one is present, plan creation requires
    /// AgreementAccepted and sends the agreement's id.
    /// </summary>
    private SelfServiceAgreementVersion? currentAgreement;
    private bool agreementAccepted;
    private bool isAddingCapacity;
    private bool isCapacityTopUp;
    private bool isPlanSelection;
    private bool isPaymentEntry;
    private bool isComplete;
    private bool isFailed;
    private string? failureMessage;
    private string? statusMessage;
    /// <summary>
    /// Default top-up size in GB; the AdditionalGigabytes setter keeps it at 1 or above.
    /// </summary>
    private int additionalGigabytes = 10;
    private bool isWaitingApproval;
    private bool isRejected;
    private string? rejectionReason;
    private bool isMembershipActive;
    /// <summary>
    /// Polls membership status every 30 seconds, but its tick does nothing unless IsWaitingApproval
    /// is true.
    /// </summary>
    private readonly DispatcherTimer membershipStatusTimer;
    private bool isPaused;
    private bool isPausedByPlatform;
    private string? pauseReason;
    private bool isLoadingSubscriptions;
    private string? subscriptionsErrorMessage;
    private SelfServiceSubscriptionSummary? selectedSubscription;
    private bool isInvitingUser;
    private string inviteEmail = string.Empty;
    private string? inviteStatusMessage;
    private string productName = string.Empty;
    private bool isStorageBased;
    private bool isUserBased;
    /// <summary>
    /// Option lists start empty rather than null, so bindings and Count checks work before any
    /// catalog has loaded.
    /// </summary>
    private IReadOnlyList<MembershipStorageCapacityOption> storageCapacityOptions = Array.Empty<MembershipStorageCapacityOption>();
    private MembershipStorageCapacityOption? selectedStorageCapacity;
    private IReadOnlyList<MembershipBillingCycleOption> billingCycleOptions = Array.Empty<MembershipBillingCycleOption>();
    private MembershipBillingCycleOption? selectedBillingCycle;
    /// <summary>
    /// Starts at 1, the smallest value the UserCount setter accepts.
    /// </summary>
    private int userCount = 1;
    private IReadOnlyList<MembershipRegionOption> regionOptions = Array.Empty<MembershipRegionOption>();
    private MembershipRegionOption? selectedRegion;
    /// <summary>
    /// Payment summary shown on the payment step. It is filled from a pending status, a new
    /// subscription or a capacity top-up.
    /// </summary>
    private decimal resultAmount;
    private string resultCurrency = string.Empty;
    private string resultBillingCycle = string.Empty;
    private DateTimeOffset resultDueAtUtc;
    private IReadOnlyList<MembershipPaymentMethodOption> paymentMethodOptions = Array.Empty<MembershipPaymentMethodOption>();
    private MembershipPaymentMethodOption? selectedPaymentMethod;
    private string paymentReference = string.Empty;
    private string? selectedDocumentFilePath;
    private string? ibanCopyStatusMessage;

    /// <summary>
    /// Creates the commands first and then resolves the tenant. Without a tenant the view shows a
    /// fixed failure message and starts neither polling nor loading.
    /// </summary>
    public MembershipViewModel(
        ISelfServiceMembershipClient client,
        ICurrentTenantIdProvider tenantIdProvider,
        ActivationRequestFormOptions options,
        IOnlineCheckoutPresenter onlineCheckoutPresenter,
        IActivationRuntimeStateStore runtimeStateStore)
    {
        this.client = client;
        this.options = options;
        this.onlineCheckoutPresenter = onlineCheckoutPresenter;
        // Read once at construction. A missing runtime state counts as not admin, and the property
        // has no setter, so the value never changes afterwards.
        IsTenantAdmin = runtimeStateStore.TryRead()?.IsTenantAdmin ?? false;

        // The commands must exist before any state setter runs further down, because setters such
        // as IsWaitingApproval call RaiseCanExecuteChanged on them.
        BrowseDocumentCommand = new RelayCommand(BrowseDocument);
        CopyIbanCommand = new RelayCommand(CopyIban);
        // Enabled only on the plan step, with a complete plan and, when an agreement exists, its
        // acceptance.
        CreateSubscriptionCommand = new AsyncRelayCommand(CreateSubscriptionAsync, () => IsPlanSelection && HasValidPlanSelection);
        SavePaymentCommand = new AsyncRelayCommand(SavePaymentAsync, () => IsPaymentEntry && SelectedPaymentMethod is not null);
        // A capacity top-up has no plan step behind it, so going back is disabled in that case.
        BackToPlanSelectionCommand = new RelayCommand(GoBackToPlanSelection, () => IsPaymentEntry && !IsCapacityTopUp);
        RenewSubscriptionCommand = new AsyncRelayCommand(RenewSubscriptionAsync, () => IsMembershipActive);
        PauseSubscriptionCommand = new AsyncRelayCommand(PauseSubscriptionAsync, () => IsMembershipActive);
        ResumeSubscriptionCommand = new AsyncRelayCommand(ResumeSubscriptionAsync, () => IsPaused);
        ShowAddCapacityCommand = new RelayCommand(() => IsAddingCapacity = true, () => IsMembershipActive && IsStorageBased);
        CancelAddCapacityCommand = new RelayCommand(() => IsAddingCapacity = false);
        AddCapacityCommand = new AsyncRelayCommand(AddCapacityAsync, () => IsAddingCapacity && AdditionalGigabytes >= 1);
        // Retry repeats the full status check rather than only the catalog load, so a server-side
        // state change is picked up first.
        RetryCommand = new AsyncRelayCommand(_ => CheckMembershipStatusAsync());
        RefreshMembershipStatusCommand = new AsyncRelayCommand(_ => CheckMembershipStatusAsync());
        // Available only outside the plan, payment and waiting steps, for example after a
        // rejection, a failure or a completed request.
        StartNewRequestCommand = new AsyncRelayCommand(_ => LoadCatalogAsync(), () => !IsPlanSelection && !IsPaymentEntry && !IsWaitingApproval);
        Subscriptions = new ObservableCollection<SelfServiceSubscriptionSummary>();
        RefreshSubscriptionsCommand = new AsyncRelayCommand(_ => RefreshSubscriptionsAsync());
        RenewSelectedSubscriptionCommand = new AsyncRelayCommand(RenewSelectedSubscriptionAsync, () => SelectedSubscription is not null);
        // Toggle applies only to rows that are Active or Paused. Delete applies to any row that is
        // not already Cancelled.
        ToggleSelectedSubscriptionStatusCommand = new AsyncRelayCommand(ToggleSelectedSubscriptionStatusAsync, () => SelectedSubscription is { Status: "Active" or "Paused" });
        DeleteSelectedSubscriptionCommand = new AsyncRelayCommand(DeleteSelectedSubscriptionAsync, () => SelectedSubscription is { } subscription && subscription.Status != "Cancelled");
        ShowInviteUserCommand = new RelayCommand(ShowInviteUser, () => SelectedSubscription is not null);
        CancelInviteCommand = new RelayCommand(() => IsInvitingUser = false);
        SendInviteCommand = new AsyncRelayCommand(SendInviteAsync, () => IsInvitingUser && !string.IsNullOrWhiteSpace(InviteEmail));
        ExportSubscriptionsCommand = new RelayCommand(ExportSubscriptions);

        // A DispatcherTimer raises Tick on the dispatcher of the thread that created it, so the
        // status check can update bound properties directly.
        membershipStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        membershipStatusTimer.Tick += (_, _) =>
        {
            // Outside the waiting state the tick is ignored. The returned task is discarded, so
            // the timer never waits for a check to finish.
            if (IsWaitingApproval)
            {
                _ = CheckMembershipStatusAsync();
            }
        };

        // Without a tenant id none of the client calls can be made, so the view goes straight to
        // the failed state.
        tenantId = tenantIdProvider.TryGetCurrentTenantId();
        if (tenantId is null)
        {
            // IsLoadingCatalog starts as true, so it is cleared on this early exit to end the
            // loading display.
            IsLoadingCatalog = false;
            IsFailed = true;
            FailureMessage = "Bu makinede geçerli/imzası doğrulanabilir bir aktivasyon bulunamadı - önce aktivasyonu tamamlamanız gerekiyor.";
            return;
        }

        // The status check and the subscription list start together and are not awaited. Each one
        // manages its own loading flag.
        membershipStatusTimer.Start();
        _ = CheckMembershipStatusAsync();
        _ = RefreshSubscriptionsAsync();
    }

    public RelayCommand BrowseDocumentCommand { get; }

    public RelayCommand CopyIbanCommand { get; }

    public AsyncRelayCommand CreateSubscriptionCommand { get; }

    public AsyncRelayCommand SavePaymentCommand { get; }

    public RelayCommand BackToPlanSelectionCommand { get; }

    public AsyncRelayCommand RetryCommand { get; }

    public AsyncRelayCommand RefreshMembershipStatusCommand { get; }

    public AsyncRelayCommand StartNewRequestCommand { get; }

    public ObservableCollection<SelfServiceSubscriptionSummary> Subscriptions { get; }

    public AsyncRelayCommand RefreshSubscriptionsCommand { get; }

    public AsyncRelayCommand RenewSelectedSubscriptionCommand { get; }

    public AsyncRelayCommand ToggleSelectedSubscriptionStatusCommand { get; }

    public AsyncRelayCommand DeleteSelectedSubscriptionCommand { get; }

    public RelayCommand ShowInviteUserCommand { get; }

    public RelayCommand CancelInviteCommand { get; }

    public AsyncRelayCommand SendInviteCommand { get; }

    public RelayCommand ExportSubscriptionsCommand { get; }

    public AsyncRelayCommand RenewSubscriptionCommand { get; }

    public AsyncRelayCommand PauseSubscriptionCommand { get; }

    public AsyncRelayCommand ResumeSubscriptionCommand { get; }

    public RelayCommand ShowAddCapacityCommand { get; }

    public RelayCommand CancelAddCapacityCommand { get; }

    public AsyncRelayCommand AddCapacityCommand { get; }

    /// <summary>Aktif aktivasyonda TenantAdmin olup olmadigi.</summary>
    public bool IsTenantAdmin { get; }

    /// <summary>Polling'i gecici durdurur - ResumeMembershipStatusPolling ile geri baslatilir.</summary>
    public void StopMembershipStatusPolling() => membershipStatusTimer.Stop();

    /// <summary>
    /// Counterpart to StopMembershipStatusPolling. It restarts the same 30-second timer, whose tick
    /// still checks only while approval is pending.
    /// </summary>
    public void ResumeMembershipStatusPolling() => membershipStatusTimer.Start();

    /// <summary>
    /// True while status or catalog requests run. It starts as true so the first render shows
    /// loading before the constructor's calls finish.
    /// </summary>
    public bool IsLoadingCatalog
    {
        get => isLoadingCatalog;
        private set => SetProperty(ref isLoadingCatalog, value);
    }

    public bool IsPlanSelection
    {
        get => isPlanSelection;
        private set
        {
            // When SetProperty reports a change, the commands and derived step properties that
            // read this flag are re-evaluated.
            if (SetProperty(ref isPlanSelection, value))
            {
                CreateSubscriptionCommand.RaiseCanExecuteChanged();
                StartNewRequestCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ShowRetryButton));
                OnPropertyChanged(nameof(IsStep1Active));
                OnPropertyChanged(nameof(IsStep2Active));
                OnPropertyChanged(nameof(SelectedTabIndex));
            }
        }
    }

    public bool IsPaymentEntry
    {
        get => isPaymentEntry;
        private set
        {
            // Same pattern as IsPlanSelection, plus the Save and Back commands that depend on the
            // payment step.
            if (SetProperty(ref isPaymentEntry, value))
            {
                SavePaymentCommand.RaiseCanExecuteChanged();
                StartNewRequestCommand.RaiseCanExecuteChanged();
                BackToPlanSelectionCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ShowRetryButton));
                OnPropertyChanged(nameof(IsStep1Active));
                OnPropertyChanged(nameof(IsStep2Active));
                OnPropertyChanged(nameof(SelectedTabIndex));
            }
        }
    }

    public bool IsComplete
    {
        get => isComplete;
        private set
        {
            // Set after a successful payment. Together with IsPaymentEntry it selects the second
            // tab.
            if (SetProperty(ref isComplete, value))
            {
                OnPropertyChanged(nameof(ShowRetryButton));
                OnPropertyChanged(nameof(IsStep1Active));
                OnPropertyChanged(nameof(IsStep2Active));
                OnPropertyChanged(nameof(SelectedTabIndex));
            }
        }
    }

    public bool IsFailed
    {
        get => isFailed;
        private set
        {
            // ShowRetryButton depends on this flag, so it is raised whenever the flag changes.
            if (SetProperty(ref isFailed, value))
            {
                OnPropertyChanged(nameof(ShowRetryButton));
            }
        }
    }

    public string? FailureMessage
    {
        get => failureMessage;
        private set => SetProperty(ref failureMessage, value);
    }

    public bool IsWaitingApproval
    {
        get => isWaitingApproval;
        private set
        {
            // While this flag is true, the timer keeps polling and StartNewRequest stays disabled.
            if (SetProperty(ref isWaitingApproval, value))
            {
                StartNewRequestCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsRejected
    {
        get => isRejected;
        private set => SetProperty(ref isRejected, value);
    }

    public string? RejectionReason
    {
        get => rejectionReason;
        private set => SetProperty(ref rejectionReason, value);
    }

    public bool IsMembershipActive
    {
        get => isMembershipActive;
        private set
        {
            // The active state enables renew, pause and add capacity. AddCapacityAsync clears it
            // when it moves to the top-up payment step.
            if (SetProperty(ref isMembershipActive, value))
            {
                StartNewRequestCommand.RaiseCanExecuteChanged();
                RenewSubscriptionCommand.RaiseCanExecuteChanged();
                ShowAddCapacityCommand.RaiseCanExecuteChanged();
                PauseSubscriptionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsPaused
    {
        get => isPaused;
        private set
        {
            // Set only from a Paused status result, and it is what enables
            // ResumeSubscriptionCommand.
            if (SetProperty(ref isPaused, value))
            {
                StartNewRequestCommand.RaiseCanExecuteChanged();
                ResumeSubscriptionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Platform yoneticisi tarafindan mi durduruldu.</summary>
    public bool IsPausedByPlatform
    {
        get => isPausedByPlatform;
        private set
        {
            if (SetProperty(ref isPausedByPlatform, value))
            {
                ResumeSubscriptionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string? PauseReason
    {
        get => pauseReason;
        private set => SetProperty(ref pauseReason, value);
    }

    /// <summary>
    /// Payment entry and completion both belong to the second step. For example, IsComplete true
    /// with IsPaymentEntry false still gives a SelectedTabIndex of 1.
    /// </summary>
    public bool IsStep2Active => IsPaymentEntry || IsComplete;

    public bool IsStep1Active => !IsStep2Active;

    // 0 = Adım 1 (Plan), 1 = Adım 2 (Durum ve Ödeme).
    public int SelectedTabIndex => IsStep2Active ? 1 : 0;

    /// <summary>
    /// The retry button appears only for a failure outside the three wizard steps. An error during
    /// plan selection or payment keeps the user on that step without it.
    /// </summary>
    public bool ShowRetryButton => IsFailed && !IsPlanSelection && !IsPaymentEntry && !IsComplete;

    public string? StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (SetProperty(ref statusMessage, value))
            {
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public string ProductName
    {
        get => productName;
        private set => SetProperty(ref productName, value);
    }

    public bool IsStorageBased
    {
        get => isStorageBased;
        private set
        {
            if (SetProperty(ref isStorageBased, value))
            {
                ShowAddCapacityCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsUserBased
    {
        get => isUserBased;
        private set => SetProperty(ref isUserBased, value);
    }

    public IReadOnlyList<MembershipStorageCapacityOption> StorageCapacityOptions
    {
        get => storageCapacityOptions;
        private set => SetProperty(ref storageCapacityOptions, value);
    }

    /// <summary>
    /// Public for two-way binding; a change re-evaluates whether a subscription can be created.
    /// </summary>
    public MembershipStorageCapacityOption? SelectedStorageCapacity
    {
        get => selectedStorageCapacity;
        set
        {
            if (SetProperty(ref selectedStorageCapacity, value))
            {
                CreateSubscriptionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public IReadOnlyList<MembershipBillingCycleOption> BillingCycleOptions
    {
        get => billingCycleOptions;
        private set => SetProperty(ref billingCycleOptions, value);
    }

    public MembershipBillingCycleOption? SelectedBillingCycle
    {
        get => selectedBillingCycle;
        set
        {
            // A different cycle changes the unit price, so the estimate is raised along with the
            // create command.
            if (SetProperty(ref selectedBillingCycle, value))
            {
                OnPropertyChanged(nameof(EstimatedTotalText));
                OnPropertyChanged(nameof(HasEstimatedTotal));
                CreateSubscriptionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public IReadOnlyList<MembershipRegionOption> RegionOptions
    {
        get => regionOptions;
        private set => SetProperty(ref regionOptions, value);
    }

    /// <summary>
    /// Optional; it stays null unless the user picks a region, and CreateSubscriptionAsync then
    /// sends a null region id.
    /// </summary>
    public MembershipRegionOption? SelectedRegion
    {
        get => selectedRegion;
        set => SetProperty(ref selectedRegion, value);
    }

    public int UserCount
    {
        get => userCount;
        set
        {
            // Values below 1 are stored as 1, so 0 or -3 both become 1. The estimate and the
            // create command are refreshed when the stored value changes.
            var normalized = value < 1 ? 1 : value;
            if (SetProperty(ref userCount, normalized))
            {
                OnPropertyChanged(nameof(EstimatedTotalText));
                OnPropertyChanged(nameof(HasEstimatedTotal));
                CreateSubscriptionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string? EstimatedTotalText
    {
        get
        {
            // Only user-based plans get an estimate; for storage plans, or before a cycle is
            // chosen, this returns null and HasEstimatedTotal is false.
            if (!IsUserBased || SelectedBillingCycle is null)
            {
                return null;
            }

            // The estimate is the unit price times the number of users, formatted with two
            // decimals in the current culture. For example, 12.5 for 4 users gives 50.00 followed
            // by the currency code.
            var total = SelectedBillingCycle.UnitAmount * UserCount;
            return $"{total:N2} {SelectedBillingCycle.Currency}";
        }
    }

    public bool HasEstimatedTotal => !string.IsNullOrWhiteSpace(EstimatedTotalText);

    /// <summary>
    /// Needs a chosen option for the catalog's pricing basis, plus acceptance when an agreement
    /// exists, so a catalog that is neither storage nor user based never passes. Example: a storage
    /// plan with 10 GB selected and an unchecked agreement gives false.
    /// </summary>
    private bool HasValidPlanSelection =>
        ((IsStorageBased && SelectedStorageCapacity is not null) ||
         (IsUserBased && SelectedBillingCycle is not null && UserCount >= 1))
        && (!HasAgreement || AgreementAccepted);

    /// <summary>
    /// These three are computed from the currentAgreement field, so LoadCatalogAsync raises them by
    /// hand after replacing it.
    /// </summary>
    public bool HasAgreement => currentAgreement is not null;

    public string? AgreementText => currentAgreement?.Text;

    public string? AgreementVersionLabel => currentAgreement?.VersionLabel;

    public bool AgreementAccepted
    {
        get => agreementAccepted;
        set
        {
            if (SetProperty(ref agreementAccepted, value))
            {
                CreateSubscriptionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public decimal ResultAmount
    {
        get => resultAmount;
        private set => SetProperty(ref resultAmount, value);
    }

    public string ResultCurrency
    {
        get => resultCurrency;
        private set => SetProperty(ref resultCurrency, value);
    }

    public string ResultBillingCycle
    {
        get => resultBillingCycle;
        private set => SetProperty(ref resultBillingCycle, value);
    }

    public DateTimeOffset ResultDueAtUtc
    {
        get => resultDueAtUtc;
        private set => SetProperty(ref resultDueAtUtc, value);
    }

    /// <summary>
    /// Switches the payment and completion texts between the new-plan and top-up variants, and
    /// blocks going back to plan selection.
    /// </summary>
    public bool IsCapacityTopUp
    {
        get => isCapacityTopUp;
        private set
        {
            if (SetProperty(ref isCapacityTopUp, value))
            {
                OnPropertyChanged(nameof(PaymentPageTitle));
                OnPropertyChanged(nameof(PaymentPageDescription));
                OnPropertyChanged(nameof(CompletionTitle));
                OnPropertyChanged(nameof(CompletionDescription));
                BackToPlanSelectionCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string PaymentPageTitle => IsCapacityTopUp ? "Ek Kapasite Ödemesi" : "Ödeme";

    public string PaymentPageDescription => IsCapacityTopUp
        ? "Ek kapasite için hesaplanan (kalan güne göre orantılı) fark ödemesi aşağıda - ödeme tipini seçip (Havale/EFT ise dekontunuzu ekleyerek) talebinizi gönderin."
        : "Özet aşağıda - ödeme tipini seçip (Havale/EFT ise dekontunuzu ekleyerek) talebinizi gönderin. Ödemeniz yönetici tarafından onaylandığında üyeliğiniz aktif olur.";

    public string CompletionTitle => IsCapacityTopUp ? "Ek Kapasite Talebiniz Alındı" : "Üyelik Talebiniz Alındı";

    public string CompletionDescription => IsCapacityTopUp
        ? "Kapasiteniz zaten artırıldı - ödemeniz yönetici tarafından onaylandığında ayrıca bir işlem yapmanız gerekmiyor."
        : "Ödemeniz yönetici tarafından onaylandığında üyeliğiniz otomatik olarak aktif olacak - ayrıca bir işlem yapmanız gerekmiyor.";

    public bool IsAddingCapacity
    {
        get => isAddingCapacity;
        private set
        {
            if (SetProperty(ref isAddingCapacity, value))
            {
                AddCapacityCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public int AdditionalGigabytes
    {
        get => additionalGigabytes;
        set
        {
            // Clamped to at least 1, so 0 becomes 1 and AddCapacityCommand's check of at least 1
            // holds for any value set here.
            var normalized = value < 1 ? 1 : value;
            if (SetProperty(ref additionalGigabytes, normalized))
            {
                AddCapacityCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public IReadOnlyList<MembershipPaymentMethodOption> PaymentMethodOptions
    {
        get => paymentMethodOptions;
        private set => SetProperty(ref paymentMethodOptions, value);
    }

    public MembershipPaymentMethodOption? SelectedPaymentMethod
    {
        get => selectedPaymentMethod;
        set
        {
            // Changing the method refreshes its derived texts and clears the last IBAN copy
            // result, so that result never appears next to another method's IBAN.
            if (SetProperty(ref selectedPaymentMethod, value))
            {
                OnPropertyChanged(nameof(IsBankTransferSelected));
                OnPropertyChanged(nameof(IsOnlinePaymentSelected));
                OnPropertyChanged(nameof(SelectedMethodInstructionsText));
                OnPropertyChanged(nameof(HasSelectedMethodInstructions));
                OnPropertyChanged(nameof(SelectedMethodIbanNumber));
                OnPropertyChanged(nameof(HasSelectedMethodIban));
                IbanCopyStatusMessage = null;
                SavePaymentCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Exact comparison with the method code; it decides both the bank-transfer display and whether
    /// SavePaymentAsync uploads the receipt.
    /// </summary>
    public bool IsBankTransferSelected => SelectedPaymentMethod?.Value == "BankTransfer";

    public string? SelectedMethodInstructionsText => SelectedPaymentMethod?.InstructionsText;

    public bool HasSelectedMethodInstructions => !string.IsNullOrWhiteSpace(SelectedMethodInstructionsText);

    public string? SelectedMethodIbanNumber => SelectedPaymentMethod?.IbanNumber;

    public bool HasSelectedMethodIban => !string.IsNullOrWhiteSpace(SelectedMethodIbanNumber);

    /// <summary>
    /// "OnlinePayment" is the code that LoadCatalogAsync and CreateSubscriptionAsync give to the
    /// online provider entry.
    /// </summary>
    public bool IsOnlinePaymentSelected => SelectedPaymentMethod?.Value == "OnlinePayment";

    public string PaymentReference
    {
        get => paymentReference;
        set => SetProperty(ref paymentReference, value);
    }

    /// <summary>
    /// Receipt file chosen in BrowseDocument; SavePaymentAsync uploads it only when bank transfer
    /// is selected.
    /// </summary>
    public string? SelectedDocumentFilePath
    {
        get => selectedDocumentFilePath;
        private set
        {
            if (SetProperty(ref selectedDocumentFilePath, value))
            {
                OnPropertyChanged(nameof(SelectedDocumentFileName));
            }
        }
    }

    public string? SelectedDocumentFileName =>
        string.IsNullOrWhiteSpace(SelectedDocumentFilePath) ? null : Path.GetFileName(SelectedDocumentFilePath);

    public string? IbanCopyStatusMessage
    {
        get => ibanCopyStatusMessage;
        private set => SetProperty(ref ibanCopyStatusMessage, value);
    }

    /// <summary>
    /// Opens a file picker that filters to PDF and image types by default, with an all-files
    /// choice. Cancelling the dialog keeps any file chosen earlier.
    /// </summary>
    private void BrowseDocument()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Dekont Seç",
            Filter = "Belge dosyaları (*.pdf;*.jpg;*.jpeg;*.png)|*.pdf;*.jpg;*.jpeg;*.png|Tüm dosyalar (*.*)|*.*",
            CheckFileExists = true
        };

        if (dialog.ShowDialog() == true)
        {
            SelectedDocumentFilePath = dialog.FileName;
        }
    }

    /// <summary>
    /// Copies the selected method's IBAN and reports the result next to it; when the method has no
    /// IBAN, nothing happens.
    /// </summary>
    private void CopyIban()
    {
        if (string.IsNullOrWhiteSpace(SelectedMethodIbanNumber))
        {
            return;
        }

        try
        {
            // Clipboard.SetText throws an ExternalException-derived error when the clipboard
            // cannot be opened, for example while another process holds it. That case is reported
            // as a message instead of propagating.
            Clipboard.SetText(SelectedMethodIbanNumber);
            IbanCopyStatusMessage = "Panoya kopyalandı.";
        }
        catch (ExternalException ex)
        {
            IbanCopyStatusMessage = $"Panoya kopyalanamadı: {ex.Message}";
        }
    }

    /// <summary>
    /// Routes the whole view: it clears the status-related flags, asks the server for the tenant's
    /// status for this product and sets one resulting state. Any other status kind falls back to
    /// the catalog. It leaves the plan, payment and completion step flags unchanged.
    /// </summary>
    private async Task CheckMembershipStatusAsync(CancellationToken cancellationToken = default)
    {
        if (tenantId is not { } resolvedTenantId)
        {
            return;
        }

        // The reset runs before the request, so a stale waiting, active or paused view is not
        // shown next to the new result.
        IsLoadingCatalog = true;
        IsFailed = false;
        FailureMessage = null;
        IsWaitingApproval = false;
        IsRejected = false;
        RejectionReason = null;
        IsMembershipActive = false;
        IsPaused = false;
        IsPausedByPlatform = false;
        PauseReason = null;
        activeSubscriptionId = null;
        IsAddingCapacity = false;

        try
        {
            // ConfigureAwait(true) resumes on the captured context, so the property changes and
            // dialogs after each await stay on the thread that started the command.
            var status = await client.GetMembershipStatusAsync(resolvedTenantId, options.ProductCode, cancellationToken).ConfigureAwait(true);
            switch (status.StatusKind)
            {
                case "PendingPayment":
                    // A pending payment restores its summary. A missing amount, currency or due
                    // date becomes 0, an empty string and the current UTC time.
                    activeSubscriptionId = status.SubscriptionId;
                    paymentId = status.PaymentId;
                    ResultAmount = status.Amount ?? 0;
                    ResultCurrency = status.Currency ?? string.Empty;
                    ResultDueAtUtc = status.DueAtUtc ?? DateTimeOffset.UtcNow;
                    IsLoadingCatalog = false;
                    IsWaitingApproval = true;
                    break;
                case "Active":
                    activeSubscriptionId = status.SubscriptionId;
                    // The pricing basis loads before the active flag is set, so
                    // ShowAddCapacityCommand already sees the right IsStorageBased when it
                    // re-evaluates.
                    await LoadPricingBasisForActiveMembershipAsync(cancellationToken).ConfigureAwait(true);
                    IsLoadingCatalog = false;
                    IsMembershipActive = true;
                    break;
                case "Rejected":
                    IsLoadingCatalog = false;
                    IsRejected = true;
                    RejectionReason = status.RejectionReason;
                    break;
                case "Paused":
                    activeSubscriptionId = status.SubscriptionId;
                    IsLoadingCatalog = false;
                    IsPaused = true;
                    IsPausedByPlatform = status.PausedByPlatform;
                    PauseReason = status.PauseReason;
                    break;
                default:
                    // Any other status kind, including a null one, starts a fresh request through
                    // the catalog.
                    await LoadCatalogAsync(cancellationToken).ConfigureAwait(true);
                    break;
            }
        }
        catch (InvalidOperationException ex)
        {
            IsLoadingCatalog = false;
            IsFailed = true;
            FailureMessage = ex.Message;
        }
    }

    /// <summary>
    /// Builds the plan step from the catalog: the agreement, capacity or billing options, regions
    /// and payment methods, ending with IsPlanSelection. A product without prices stops with a
    /// failure before regions or payment options are requested.
    /// </summary>
    private async Task LoadCatalogAsync(CancellationToken cancellationToken = default)
    {
        if (tenantId is null)
        {
            return;
        }

        IsLoadingCatalog = true;
        IsFailed = false;
        FailureMessage = null;
        IsMembershipActive = false;

        try
        {
            var productCatalog = await client.GetCatalogAsync(options.ProductCode, cancellationToken).ConfigureAwait(true);
            catalog = productCatalog;
            ProductName = productCatalog.Name;

            var agreement = await client.GetAgreementAsync(productCatalog.ProductId, cancellationToken).ConfigureAwait(true);
            currentAgreement = agreement;
            // Acceptance is reset on every load, so an earlier tick never carries over to another
            // agreement version.
            AgreementAccepted = false;
            OnPropertyChanged(nameof(HasAgreement));
            OnPropertyChanged(nameof(AgreementText));
            OnPropertyChanged(nameof(AgreementVersionLabel));
            CreateSubscriptionCommand.RaiseCanExecuteChanged();

            // PricingBasis is matched ignoring case; a value other than these two leaves both
            // flags false and no option list is rebuilt.
            IsStorageBased = string.Equals(productCatalog.PricingBasis, "StorageBased", StringComparison.OrdinalIgnoreCase);
            IsUserBased = string.Equals(productCatalog.PricingBasis, "UserBased", StringComparison.OrdinalIgnoreCase);
            if (IsStorageBased)
            {
                // Only prices with a storage baseline count, sorted ascending, and the smallest
                // one is preselected. For example, baselines 50, 10 and 100 become 10, 50 and 100,
                // with 10 chosen.
                StorageCapacityOptions = productCatalog.Prices
                    .Where(p => p.StorageGigabytesBaseline is not null)
                    .OrderBy(p => p.StorageGigabytesBaseline)
                    .Select(p => new MembershipStorageCapacityOption(p.PriceId, p.StorageGigabytesBaseline!.Value, p.Amount, p.Currency))
                    .ToList();
                SelectedStorageCapacity = StorageCapacityOptions.Count > 0 ? StorageCapacityOptions[0] : null;
            }
            else if (IsUserBased)
            {
                // Sorted by cycle name, so "Monthly" comes before "Yearly" and becomes the
                // default. Only "Yearly" gets the per-year label; every other cycle gets the
                // per-month one.
                BillingCycleOptions = productCatalog.Prices
                    .Where(p => p.BillingCycle is not null)
                    .OrderBy(p => p.BillingCycle)
                    .Select(p => new MembershipBillingCycleOption(
                        p.BillingCycle!,
                        p.BillingCycle == "Yearly" ? "1 Kullanıcı / Yıl" : "1 Kullanıcı / Ay",
                        p.Amount,
                        p.Currency))
                    .ToList();
                SelectedBillingCycle = BillingCycleOptions.Count > 0 ? BillingCycleOptions[0] : null;
            }

            // Checked after the option lists are built, so those lists already reflect the empty
            // catalog when the failure is shown.
            if (productCatalog.Prices.Count == 0)
            {
                IsFailed = true;
                FailureMessage = "Bu ürün için henüz tanımlı bir fiyat yok - lütfen platform yöneticinizle iletişime geçin.";
                IsLoadingCatalog = false;
                return;
            }

            try
            {
                // Regions are optional. A failure here leaves an empty list instead of aborting,
                // and no region is preselected either way.
                var regions = await client.GetRegionsAsync(cancellationToken).ConfigureAwait(true);
                RegionOptions = regions.Select(r => new MembershipRegionOption(r.Id, r.Name)).ToList();
                SelectedRegion = null;
            }
            catch (InvalidOperationException)
            {
                RegionOptions = Array.Empty<MembershipRegionOption>();
                SelectedRegion = null;
            }

            // Unlike regions, a failure to load payment options aborts the whole load through the
            // outer catch.
            var paymentOptions = await client.GetPaymentOptionsAsync(cancellationToken).ConfigureAwait(true);
            // Only manual methods enabled for self-service are offered, labelled through
            // ManualMethodDisplayNames.
            var methods = paymentOptions.ManualMethods
                .Where(m => m.IsEnabledForSelfService)
                .Select(m => new MembershipPaymentMethodOption(
                    m.Method,
                    ManualMethodDisplayNames.GetValueOrDefault(m.Method, m.Method),
                    m.InstructionsText,
                    m.IbanNumber))
                .ToList();

            // When an online provider is configured, it is appended last under the fixed
            // "OnlinePayment" code, without instructions or an IBAN.
            if (paymentOptions.OnlineProvider is { } onlineProvider)
            {
                methods.Add(new MembershipPaymentMethodOption(
                    "OnlinePayment",
                    onlineProvider.DisplayName,
                    InstructionsText: null,
                    IbanNumber: null));
            }

            PaymentMethodOptions = methods;
            SelectedPaymentMethod = methods.Count > 0 ? methods[0] : null;

            IsLoadingCatalog = false;
            // The plan step is entered only after every list is in place, so
            // CreateSubscriptionCommand never evaluates half-loaded options.
            IsPlanSelection = true;
        }
        catch (InvalidOperationException ex)
        {
            IsLoadingCatalog = false;
            IsFailed = true;
            FailureMessage = ex.Message;
        }
    }

    /// <summary>
    /// Refreshes the payment methods, asks for confirmation, creates the subscription with the
    /// fields that match the pricing basis, and moves to payment entry with the returned summary.
    /// </summary>
    private async Task CreateSubscriptionAsync(CancellationToken cancellationToken)
    {
        if (tenantId is not { } resolvedTenantId || catalog is null)
        {
            return;
        }

        try
        {
            // Methods are fetched again so the payment step shows the current set. When none are
            // available, the user gets a failure and no subscription is created.
            var paymentOptions = await client.GetPaymentOptionsAsync(cancellationToken).ConfigureAwait(true);
            var methods = paymentOptions.ManualMethods
                .Where(m => m.IsEnabledForSelfService)
                .Select(m => new MembershipPaymentMethodOption(
                    m.Method,
                    ManualMethodDisplayNames.GetValueOrDefault(m.Method, m.Method),
                    m.InstructionsText,
                    m.IbanNumber))
                .ToList();

            if (paymentOptions.OnlineProvider is { } onlineProvider)
            {
                methods.Add(new MembershipPaymentMethodOption(
                    "OnlinePayment",
                    onlineProvider.DisplayName,
                    InstructionsText: null,
                    IbanNumber: null));
            }

            PaymentMethodOptions = methods;
            SelectedPaymentMethod = methods.Count > 0 ? methods[0] : null;
        }
        catch (InvalidOperationException ex)
        {
            IsFailed = true;
            FailureMessage = ex.Message;
            return;
        }

        if (PaymentMethodOptions.Count == 0)
        {
            IsFailed = true;
            FailureMessage = "Şu anda hiçbir ödeme yöntemi aktif değil - lütfen platform yöneticinizle iletişime geçin.";
            return;
        }

        // The dialog blocks until it is answered; any answer other than Yes stops before anything
        // is created.
        var createConfirmation = MessageBox.Show("Seçtiğiniz plana abone olmak istiyor musunuz?", options.ProductDisplayName, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (createConfirmation != MessageBoxResult.Yes)
        {
            return;
        }

        StatusMessage = "Abonelik oluşturuluyor...";
        IsFailed = false;
        // Clearing the top-up flag restores the new-plan texts and re-enables going back.
        IsCapacityTopUp = false;

        try
        {
            // The storage baseline is sent only for storage plans, and the user limit and cycle
            // only for user-based plans. The region and agreement id are sent as null when absent.
            var result = await client.CreateSubscriptionAsync(
                resolvedTenantId,
                catalog.ProductId,
                storageGigabytesBaseline: IsStorageBased ? SelectedStorageCapacity?.Gb : null,
                userLimit: IsUserBased ? UserCount : null,
                billingCycle: IsUserBased ? SelectedBillingCycle?.Value : null,
                acceptedAgreementVersionId: currentAgreement?.Id,
                regionId: SelectedRegion?.Id,
                cancellationToken).ConfigureAwait(true);

            // The server's summary replaces the local estimate; the payment step shows these
            // returned values, not EstimatedTotalText.
            activeSubscriptionId = result.SubscriptionId;
            paymentId = result.PaymentId;
            ResultAmount = result.Amount;
            ResultCurrency = result.Currency;
            ResultBillingCycle = result.BillingCycle;
            ResultDueAtUtc = result.DueAtUtc;

            StatusMessage = null;
            // IsPlanSelection is cleared before IsPaymentEntry is set, so the two step flags are
            // never both true.
            IsPlanSelection = false;
            IsPaymentEntry = true;
        }
        catch (InvalidOperationException ex)
        {
            IsFailed = true;
            FailureMessage = ex.Message;
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Only flips the step flags. No client call is made, so paymentId and activeSubscriptionId
    /// keep their values.
    /// </summary>
    private void GoBackToPlanSelection()
    {
        IsPaymentEntry = false;
        IsPlanSelection = true;
    }

    /// <summary>
    /// Needs a tenant, a payment and a selected method. After confirmation it either runs the
    /// online checkout or records a manual method with an optional receipt.
    /// </summary>
    private async Task SavePaymentAsync(CancellationToken cancellationToken)
    {
        if (tenantId is not { } resolvedTenantId || paymentId is not { } resolvedPaymentId || SelectedPaymentMethod is not { } selectedMethod)
        {
            return;
        }

        var paymentConfirmation = MessageBox.Show($"{ResultAmount:N2} {ResultCurrency} tutarında ödeme yapılacak. Onaylıyor musunuz?", options.ProductDisplayName, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (paymentConfirmation != MessageBoxResult.Yes)
        {
            return;
        }

        IsFailed = false;

        // Online payment skips SetPaymentMethodAsync; the presenter's outcome alone decides the
        // next step.
        if (IsOnlinePaymentSelected)
        {
            StatusMessage = "Online ödeme sayfası hazırlanıyor...";
            try
            {
                var session = await client.CreateOnlineCheckoutSessionAsync(resolvedTenantId, resolvedPaymentId, cancellationToken).ConfigureAwait(true);
                StatusMessage = "Ödeme sayfası açıldı - tamamlayana kadar bekleniyor...";
                // Waits until the presenter closes; a failed outcome keeps the payment step open
                // so another method can be chosen.
                var checkoutOutcome = await onlineCheckoutPresenter.ShowCheckoutAsync(session.CheckoutUrl, cancellationToken).ConfigureAwait(true);
                switch (checkoutOutcome)
                {
                    case OnlineCheckoutOutcome.Succeeded:
                        StatusMessage = null;
                        IsPaymentEntry = false;
                        IsComplete = true;
                        break;
                    case OnlineCheckoutOutcome.Failed:
                        StatusMessage = null;
                        IsFailed = true;
                        FailureMessage = "Online ödeme tamamlanamadı - lütfen tekrar deneyin ya da başka bir ödeme yöntemi seçin.";
                        break;
                    default:
                        // Cancelled - akisi oldugu yerden degistirme.
                        StatusMessage = null;
                        break;
                }
            }
            catch (InvalidOperationException ex)
            {
                IsFailed = true;
                FailureMessage = ex.Message;
                StatusMessage = null;
            }

            return;
        }

        StatusMessage = "Ödeme kaydediliyor...";

        try
        {
            // The method is recorded before the receipt upload. If the upload then fails, the user
            // stays on the payment step with the method already saved.
            await client.SetPaymentMethodAsync(resolvedTenantId, resolvedPaymentId, selectedMethod.Value, PaymentReference, cancellationToken).ConfigureAwait(true);
            // A receipt is optional and is uploaded only for bank transfers that have a chosen
            // file.
            if (IsBankTransferSelected && !string.IsNullOrWhiteSpace(SelectedDocumentFilePath))
            {
                StatusMessage = "Dekont yükleniyor...";
                await client.UploadPaymentDocumentAsync(resolvedTenantId, resolvedPaymentId, SelectedDocumentFilePath, cancellationToken).ConfigureAwait(true);
            }

            StatusMessage = null;
            IsPaymentEntry = false;
            IsComplete = true;
        }
        catch (InvalidOperationException ex)
        {
            IsFailed = true;
            FailureMessage = ex.Message;
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Aktif membership icin StorageBased/UserBased bilgisini yukler - kapasite ekleme
    /// kontrolunun gosterilip gosterilmeyecegi buna bagli.
    /// </summary>
    private async Task LoadPricingBasisForActiveMembershipAsync(CancellationToken cancellationToken)
    {
        // Failures are ignored so that an active membership still shows; the pricing flags then
        // keep their previous values.
        try
        {
            var productCatalog = await client.GetCatalogAsync(options.ProductCode, cancellationToken).ConfigureAwait(true);
            catalog = productCatalog;
            IsStorageBased = string.Equals(productCatalog.PricingBasis, "StorageBased", StringComparison.OrdinalIgnoreCase);
            IsUserBased = string.Equals(productCatalog.PricingBasis, "UserBased", StringComparison.OrdinalIgnoreCase);
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>Aktif aboneligi bir donem daha uzatir.</summary>
    private async Task RenewSubscriptionAsync(CancellationToken cancellationToken)
    {
        if (tenantId is not { } resolvedTenantId ||
            activeSubscriptionId is not { } resolvedSubscriptionId)
        {
            return;
        }

        var renewConfirmation = MessageBox.Show(
            "Aboneliğinizi bir dönem daha uzatmak istiyor musunuz?",
            options.ProductDisplayName,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (renewConfirmation != MessageBoxResult.Yes)
        {
            return;
        }

        StatusMessage = "Abonelik yenileniyor...";
        IsFailed = false;

        try
        {
            // Renews without leaving the active view; only the status message changes.
            var result = await client.RenewAsync(resolvedTenantId, resolvedSubscriptionId, cancellationToken).ConfigureAwait(true);
            // When the server returns a new end date, it is shown as day.month.year; otherwise a
            // plain confirmation is shown.
            StatusMessage = result.EndDate is { } endDate
                ? $"Aboneliğiniz yenilendi - yeni bitiş tarihi: {endDate:dd.MM.yyyy}."
                : "Aboneliğiniz yenilendi.";
        }
        catch (InvalidOperationException ex)
        {
            IsFailed = true;
            FailureMessage = ex.Message;
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Pauses the active subscription after confirmation, then re-runs the status check so the view
    /// follows the server's new state.
    /// </summary>
    private async Task PauseSubscriptionAsync(CancellationToken cancellationToken)
    {
        if (tenantId is not { } resolvedTenantId ||
            activeSubscriptionId is not { } resolvedSubscriptionId)
        {
            return;
        }

        var pauseConfirmation = MessageBox.Show(
            "Aboneliğinizi duraklatmak istediğinizden emin misiniz? Duraklattığınız sürece ürünü kullanamazsınız, dilediğiniz zaman tekrar başlatabilirsiniz.",
            options.ProductDisplayName,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (pauseConfirmation != MessageBoxResult.Yes)
        {
            return;
        }

        StatusMessage = "Abonelik duraklatılıyor...";
        IsFailed = false;

        try
        {
            await client.PauseSubscriptionAsync(resolvedTenantId, resolvedSubscriptionId, cancellationToken).ConfigureAwait(true);
            StatusMessage = null;
            await CheckMembershipStatusAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (InvalidOperationException ex)
        {
            IsFailed = true;
            FailureMessage = ex.Message;
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Resumes without a confirmation dialog, then re-checks the status the same way as pausing
    /// does.
    /// </summary>
    private async Task ResumeSubscriptionAsync(CancellationToken cancellationToken)
    {
        if (tenantId is not { } resolvedTenantId ||
            activeSubscriptionId is not { } resolvedSubscriptionId)
        {
            return;
        }

        StatusMessage = "Abonelik tekrar başlatılıyor...";
        IsFailed = false;

        try
        {
            await client.ResumeSubscriptionAsync(resolvedTenantId, resolvedSubscriptionId, cancellationToken).ConfigureAwait(true);
            StatusMessage = null;
            await CheckMembershipStatusAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (InvalidOperationException ex)
        {
            IsFailed = true;
            FailureMessage = ex.Message;
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Requests extra storage on the active subscription and turns the returned charge into a
    /// payment step marked as a top-up.
    /// </summary>
    private async Task AddCapacityAsync(CancellationToken cancellationToken)
    {
        if (tenantId is not { } resolvedTenantId ||
            activeSubscriptionId is not { } resolvedSubscriptionId)
        {
            return;
        }

        // Captured once, so the dialog text and the request use the same amount.
        var gigabytes = AdditionalGigabytes;
        var capacityConfirmation = MessageBox.Show(
            $"{gigabytes} GB ek kapasite almak istiyor musunuz? Kalan güne göre orantılı bir fark ödemesi oluşturulacak.",
            options.ProductDisplayName,
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (capacityConfirmation != MessageBoxResult.Yes)
        {
            return;
        }

        StatusMessage = "Ek kapasite hesaplanıyor...";
        IsFailed = false;

        try
        {
            var result = await client.AddCapacityAsync(resolvedTenantId, resolvedSubscriptionId, gigabytes, cancellationToken).ConfigureAwait(true);
            paymentId = result.PaymentId;
            ResultAmount = result.Amount;
            ResultCurrency = result.Currency;
            ResultBillingCycle = result.BillingCycle;
            ResultDueAtUtc = result.DueAtUtc;
            StatusMessage = null;
            IsCapacityTopUp = true;
            IsAddingCapacity = false;
            // Clearing IsMembershipActive hides the active view and disables its commands while
            // the top-up payment is entered.
            IsMembershipActive = false;
            IsPaymentEntry = true;
        }
        catch (InvalidOperationException ex)
        {
            IsFailed = true;
            FailureMessage = ex.Message;
            StatusMessage = null;
        }
    }

    /// <summary>
    /// Kept separate from IsLoadingCatalog, so the subscription list and the membership panel show
    /// loading independently.
    /// </summary>
    public bool IsLoadingSubscriptions
    {
        get => isLoadingSubscriptions;
        private set => SetProperty(ref isLoadingSubscriptions, value);
    }

    public string? SubscriptionsErrorMessage
    {
        get => subscriptionsErrorMessage;
        private set
        {
            if (SetProperty(ref subscriptionsErrorMessage, value))
            {
                OnPropertyChanged(nameof(HasSubscriptionsError));
            }
        }
    }

    public bool HasSubscriptionsError => !string.IsNullOrWhiteSpace(SubscriptionsErrorMessage);

    public SelfServiceSubscriptionSummary? SelectedSubscription
    {
        get => selectedSubscription;
        set
        {
            // A new selection refreshes the row commands and the toggle label and closes any open
            // invite form.
            if (SetProperty(ref selectedSubscription, value))
            {
                RenewSelectedSubscriptionCommand.RaiseCanExecuteChanged();
                ToggleSelectedSubscriptionStatusCommand.RaiseCanExecuteChanged();
                DeleteSelectedSubscriptionCommand.RaiseCanExecuteChanged();
                ShowInviteUserCommand.RaiseCanExecuteChanged();
                OnPropertyChanged(nameof(ToggleSelectedSubscriptionButtonText));
                IsInvitingUser = false;
            }
        }
    }

    /// <summary>SelectedSubscription'in aktif/pasif durumuna gore "Pasif Et" / "Aktif Et" etiketi.</summary>
    public string ToggleSelectedSubscriptionButtonText =>
        SelectedSubscription?.Status == "Paused" ? "Aktif Et" : "Pasif Et";

    public bool IsInvitingUser
    {
        get => isInvitingUser;
        private set
        {
            if (SetProperty(ref isInvitingUser, value))
            {
                SendInviteCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string InviteEmail
    {
        get => inviteEmail;
        set
        {
            if (SetProperty(ref inviteEmail, value))
            {
                SendInviteCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string? InviteStatusMessage
    {
        get => inviteStatusMessage;
        private set
        {
            if (SetProperty(ref inviteStatusMessage, value))
            {
                OnPropertyChanged(nameof(HasInviteStatusMessage));
            }
        }
    }

    public bool HasInviteStatusMessage => !string.IsNullOrWhiteSpace(InviteStatusMessage);

    /// <summary>
    /// Reloads the list in place and reselects the earlier selection by id, or sets null if that
    /// row is gone. Errors go to SubscriptionsErrorMessage, and the loading flag is cleared in
    /// finally.
    /// </summary>
    private async Task RefreshSubscriptionsAsync(CancellationToken cancellationToken = default)
    {
        if (tenantId is not { } resolvedTenantId)
        {
            return;
        }

        SubscriptionsErrorMessage = null;
        IsLoadingSubscriptions = true;
        try
        {
            var summaries = await client.ListSubscriptionsAsync(resolvedTenantId, cancellationToken).ConfigureAwait(true);
            // The id is saved before the list is rebuilt so that the same row can be found again
            // among the new objects.
            var selectedId = SelectedSubscription?.SubscriptionId;
            Subscriptions.Clear();
            foreach (var summary in summaries)
            {
                Subscriptions.Add(summary);
            }

            SelectedSubscription = selectedId is { } id
                ? Subscriptions.FirstOrDefault(s => s.SubscriptionId == id)
                : null;
        }
        catch (InvalidOperationException ex)
        {
            SubscriptionsErrorMessage = ex.Message;
        }
        finally
        {
            IsLoadingSubscriptions = false;
        }
    }

    /// <summary>
    /// Renews the selected row without confirmation, then reloads the list.
    /// </summary>
    private async Task RenewSelectedSubscriptionAsync(CancellationToken cancellationToken)
    {
        if (tenantId is not { } resolvedTenantId || SelectedSubscription is not { } selected)
        {
            return;
        }

        SubscriptionsErrorMessage = null;
        try
        {
            await client.RenewAsync(resolvedTenantId, selected.SubscriptionId, cancellationToken).ConfigureAwait(true);
            await RefreshSubscriptionsAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (InvalidOperationException ex)
        {
            SubscriptionsErrorMessage = ex.Message;
        }
    }

    private async Task ToggleSelectedSubscriptionStatusAsync(CancellationToken cancellationToken)
    {
        if (tenantId is not { } resolvedTenantId || SelectedSubscription is not { } selected)
        {
            return;
        }

        SubscriptionsErrorMessage = null;
        try
        {
            // A Paused row is resumed; any other row is paused, and CanExecute allows only Active
            // rows to reach that branch.
            if (selected.Status == "Paused")
            {
                await client.ResumeSubscriptionAsync(resolvedTenantId, selected.SubscriptionId, cancellationToken).ConfigureAwait(true);
            }
            else
            {
                await client.PauseSubscriptionAsync(resolvedTenantId, selected.SubscriptionId, cancellationToken).ConfigureAwait(true);
            }

            await RefreshSubscriptionsAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (InvalidOperationException ex)
        {
            SubscriptionsErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// After confirmation, cancels the subscription on the server and reloads the list.
    /// </summary>
    private async Task DeleteSelectedSubscriptionAsync(CancellationToken cancellationToken)
    {
        if (tenantId is not { } resolvedTenantId || SelectedSubscription is not { } selected)
        {
            return;
        }

        var confirmation = MessageBox.Show(
            $"'{selected.ProductName}' aboneliğini silmek istediğinize emin misiniz? Bu abonelik pasife alınır - sadece platform yöneticisi geri getirebilir.",
            "Aboneliği Sil",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        SubscriptionsErrorMessage = null;
        try
        {
            await client.CancelSubscriptionAsync(resolvedTenantId, selected.SubscriptionId, cancellationToken).ConfigureAwait(true);
            await RefreshSubscriptionsAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (InvalidOperationException ex)
        {
            SubscriptionsErrorMessage = ex.Message;
        }
    }

    /// <summary>
    /// The address is trimmed and must not be blank. On success the form closes and a message
    /// naming the address stays visible; on failure the form stays open with the error.
    /// </summary>
    private async Task SendInviteAsync(CancellationToken cancellationToken)
    {
        if (tenantId is not { } resolvedTenantId || SelectedSubscription is not { } selected)
        {
            return;
        }

        var email = InviteEmail.Trim();
        if (string.IsNullOrWhiteSpace(email))
        {
            return;
        }

        InviteStatusMessage = null;
        try
        {
            await client.InviteUserAsync(resolvedTenantId, selected.SubscriptionId, email, cancellationToken).ConfigureAwait(true);
            InviteStatusMessage = $"Davet '{email}' adresine gönderildi.";
            IsInvitingUser = false;
        }
        catch (InvalidOperationException ex)
        {
            InviteStatusMessage = $"Davet gönderilemedi: {ex.Message}";
        }
    }

    /// <summary>
    /// Opens a fresh form with an empty address and no leftover status message.
    /// </summary>
    private void ShowInviteUser()
    {
        IsInvitingUser = true;
        InviteEmail = string.Empty;
        InviteStatusMessage = null;
    }

    /// <summary>
    /// Writes the currently loaded rows, not a fresh server list, as semicolon-separated text with
    /// a header row. Encoding.UTF8 makes StreamWriter start the file with a byte order mark.
    /// </summary>
    private void ExportSubscriptions()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Abonelikleri Dışa Aktar",
            Filter = "CSV dosyası (*.csv)|*.csv",
            FileName = $"abonelikler-{DateTimeOffset.Now:yyyy-MM-dd}.csv"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        try
        {
            // With append set to false, an existing file chosen in the dialog is overwritten.
            using var writer = new StreamWriter(dialog.FileName, append: false, Encoding.UTF8);
            writer.WriteLine("Urun;Durum;Baslangic;Bitis;Fiyat;OdemeDonemi;KullaniciLimiti");
            foreach (var subscription in Subscriptions)
            {
                // A null UserLimit becomes an empty field; every value passes through CsvField.
                var fields = new[]
                {
                    CsvField(subscription.ProductName),
                    CsvField(subscription.StatusText),
                    CsvField(subscription.StartDateText),
                    CsvField(subscription.EndDateText),
                    CsvField(subscription.PriceText),
                    CsvField(subscription.BillingCycle),
                    CsvField(subscription.UserLimit?.ToString() ?? string.Empty)
                };
                writer.WriteLine(string.Join(';', fields));
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors are reported, and they appear in the subscriptions error
            // area.
            SubscriptionsErrorMessage = $"Dışa aktarılamadı: {ex.Message}";
        }
    }

    /// <summary>
    /// Quotes a field that contains the separator, a double quote or a newline, doubling any inner
    /// quotes. For example, a;b becomes "a;b" and say "hi" becomes "say ""hi""". Other values pass
    /// through unchanged.
    /// </summary>
    private static string CsvField(string value) =>
        value.Contains(';') || value.Contains('"') || value.Contains('\n')
            ? "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\""
            : value;
}
