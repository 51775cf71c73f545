/*
 * Drives a two-step renewal of a tenant activation: request a one-time code, then verify it. The
 * tenant id is read once in the constructor, and if it is missing the view model starts failed and
 * the request command stays disabled. RequestOtpAsync stores the challenge id and sets IsOtpSent,
 * which lets VerifyCommand run once a code is typed. VerifyAsync confirms the code with the
 * product code and machine fingerprint, decodes the signed payload into a license and hands it to
 * the acceptor. It can save the returned activation key to runtime state, then shows the key and
 * marks the flow complete. Property setters re-raise command availability and the derived display
 * flags.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Calritix.Platform.Common.Activation;
using Calritix.Platform.Common.Mvvm;
using Calritix.Platform.ActivationClient;

namespace Calritix.Platform.Activation.Ui;

public sealed class TenantActivationRenewalViewModel : ViewModelBase
{
  private readonly ITenantSelfActivationClient client;
  private readonly ICurrentTenantIdProvider tenantIdProvider;
  private readonly IActivationLicenseAcceptor licenseAcceptor;
  private readonly IActivationRuntimeStateStore runtimeStateStore;
  private readonly IMachineFingerprintProvider fingerprintProvider;
  private readonly ActivationRequestFormOptions options;

  /// <summary>
  /// Assigned only in the constructor, so a tenant that becomes available later is not picked up.
  /// </summary>
  private Guid? tenantId;
  /// <summary>
  /// Set by RequestOtpAsync; VerifyAsync does nothing until it has a value.
  /// </summary>
  private Guid? challengeId;
  private string otpCode = string.Empty;
  private bool isOtpSent;
  private bool isComplete;
  private bool isFailed;
  private string statusMessage;
  private string failureMessage;
  private string sentToEmail;
  private string activationKeyToDisplay;

  public TenantActivationRenewalViewModel(ITenantSelfActivationClient client, ICurrentTenantIdProvider tenantIdProvider, IActivationLicenseAcceptor licenseAcceptor,
    ActivationRequestFormOptions options, IMachineFingerprintProvider fingerprintProvider, IActivationRuntimeStateStore runtimeStateStore = null)
  {
    this.client = client;
    this.tenantIdProvider = tenantIdProvider;
    this.licenseAcceptor = licenseAcceptor;
    this.options = options;
    this.fingerprintProvider = fingerprintProvider;
    // Optional; when it is null, VerifyAsync skips persisting the activation key.
    this.runtimeStateStore = runtimeStateStore;

    this.tenantId = tenantIdProvider.TryGetCurrentTenantId();
    if (!tenantId.HasValue)
    {
      IsFailed = true;
      FailureMessage = "Bu makinede geçerli/imzası doğrulanabilir bir aktivasyon bulunamadı - önce aktivasyonu tamamlamanız gerekiyor.";
    }

    // With no tenant this predicate is always false, and IsFailed also hides the initial button,
    // so a view model built without a tenant has no way to start.
    RequestOtpCommand = new AsyncRelayCommand(RequestOtpAsync, () => tenantId.HasValue && !IsOtpSent && !IsComplete);
    // Verification needs a sent code, an unfinished flow and nonblank input, so the OtpCode setter
    // must re-raise this predicate on each edit.
    VerifyCommand = new AsyncRelayCommand(VerifyAsync, () => IsOtpSent && !IsComplete && !string.IsNullOrWhiteSpace(OtpCode));
    CopyActivationKeyCommand = new RelayCommand(
      () => System.Windows.Clipboard.SetText(ActivationKeyToDisplay ?? string.Empty),
      () => !string.IsNullOrWhiteSpace(ActivationKeyToDisplay));
  }

  public AsyncRelayCommand RequestOtpCommand { get; }

  public AsyncRelayCommand VerifyCommand { get; }

  public RelayCommand CopyActivationKeyCommand { get; }

  public string OtpCode
  {
    get => otpCode;
    set
    {
      // Re-evaluates only when SetProperty reports a change, so the Verify button follows the
      // typed text.
      if (SetProperty(ref otpCode, value))
      {
        VerifyCommand.RaiseCanExecuteChanged();
      }
    }
  }

  public bool IsOtpSent
  {
    get => isOtpSent;
    private set
    {
      // Both command predicates and both derived visibility flags read this value, so each must be
      // re-notified.
      if (SetProperty(ref isOtpSent, value))
      {
        RequestOtpCommand.RaiseCanExecuteChanged();
        VerifyCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(ShowOtpEntry));
        OnPropertyChanged(nameof(ShowInitialRequestButton));
      }
    }
  }

  public bool IsComplete
  {
    get => isComplete;
    private set
    {
      if (SetProperty(ref isComplete, value))
      {
        RequestOtpCommand.RaiseCanExecuteChanged();
        VerifyCommand.RaiseCanExecuteChanged();
        OnPropertyChanged(nameof(ShowOtpEntry));
        OnPropertyChanged(nameof(ShowInitialRequestButton));
      }
    }
  }

  public bool IsFailed
  {
    get => isFailed;
    private set
    {
      // Among the derived values, only ShowInitialRequestButton depends on IsFailed.
      if (SetProperty(ref isFailed, value))
      {
        OnPropertyChanged(nameof(ShowInitialRequestButton));
      }
    }
  }

  /// <summary>
  /// Once a code is sent, or when the constructor found no tenant, this becomes false and the
  /// initial button hides.
  /// </summary>
  public bool ShowInitialRequestButton => !IsOtpSent && !IsComplete && !IsFailed;

  public string StatusMessage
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

  public string FailureMessage
  {
    get => failureMessage;
    private set => SetProperty(ref failureMessage, value);
  }

  public string SentToEmail
  {
    get => sentToEmail;
    private set => SetProperty(ref sentToEmail, value);
  }

  public string ActivationKeyToDisplay
  {
    get => activationKeyToDisplay;
    private set
    {
      if (SetProperty(ref activationKeyToDisplay, value))
      {
        OnPropertyChanged(nameof(HasActivationKeyToDisplay));
        CopyActivationKeyCommand.RaiseCanExecuteChanged();
      }
    }
  }

  public bool HasActivationKeyToDisplay => !string.IsNullOrWhiteSpace(ActivationKeyToDisplay);

  public bool ShowOtpEntry => IsOtpSent && !IsComplete;

  private async Task RequestOtpAsync(CancellationToken cancellationToken)
  {
    // Repeats the command's guard in case the method is invoked without it.
    if (tenantId is not Guid tenant)
    {
      return;
    }

    StatusMessage = "Kod gönderiliyor...";
    IsFailed = false;
    try
    {
      // ConfigureAwait(true) resumes on the captured context, so the property setters below raise
      // change notifications there.
      TenantSelfActivationOtpChallenge challenge = await client.RequestOtpAsync(tenant, cancellationToken).ConfigureAwait(true);
      challengeId = challenge.ChallengeId;
      SentToEmail = challenge.SentToEmail;
      IsOtpSent = true;
      StatusMessage = $"Kod {challenge.SentToEmail} adresine gönderildi.";
    }
    catch (InvalidOperationException ex)
    {
      StatusMessage = ex.Message;
    }
  }

  private async Task VerifyAsync(CancellationToken cancellationToken)
  {
    // Both ids are required, because confirmation sends the tenant and the challenge issued by
    // RequestOtpAsync.
    if (tenantId is not Guid tenant || challengeId is not Guid challenge)
    {
      return;
    }

    StatusMessage = "Yenileniyor...";
    try
    {
      TenantSelfActivationResult result = await client.ConfirmAsync(
          tenant,
          challenge,
          OtpCode,
          options.ProductCode,
          fingerprintProvider.GetFingerprint(),
          cancellationToken)
          .ConfigureAwait(true);

      // Invalid base64 throws FormatException, which the filter below turns into a status message.
      var license = ActivationLicenseFileFormat.Read(Convert.FromBase64String(result.SignedPayloadBase64));
      // The license is accepted before the key is saved or IsComplete is set. If acceptance throws
      // a caught type, IsOtpSent stays true and the user can retry Verify.
      await licenseAcceptor.AcceptAsync(license, cancellationToken).ConfigureAwait(true);
      if (runtimeStateStore is not null)
      {
        // With no stored state, a fresh state is created. The with-expression replaces only
        // ActivationKey, so other fields of an existing state are kept.
        var runtime = runtimeStateStore.TryRead() ?? new ActivationRuntimeState(null, 0, null);
        runtimeStateStore.Save(runtime with { ActivationKey = result.ActivationKey });
      }
      ActivationKeyToDisplay = result.ActivationKey;
      IsComplete = true;
      StatusMessage = "Lisans yenilendi.";
    }
    catch (Exception ex) when (ex is InvalidOperationException or FormatException or InvalidDataException)
    {
      StatusMessage = ex.Message;
    }
  }
}
