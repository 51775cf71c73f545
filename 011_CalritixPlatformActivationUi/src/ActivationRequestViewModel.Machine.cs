namespace Calritix.Platform.Activation.Ui;

public sealed partial class ActivationRequestViewModel
{
    /// <summary>
    /// A request id is held, so the wizard waits for the one-time code of that request.
    /// </summary>
    public bool HasPendingOtpVerification => pendingRequestId is not null;

    /// <summary>
    /// Reads the hardware fingerprint once, off the UI thread (WMI queries can take seconds), and
    /// keeps it for later submissions. Returns null when it cannot be read.
    /// </summary>
    private async Task<string?> GetMachineFingerprintAsync(CancellationToken cancellationToken)
    {
        if (cachedMachineFingerprint is not null)
            return cachedMachineFingerprint;

        try
        {
            var fingerprint = await Task.Run(fingerprintProvider.GetFingerprint, cancellationToken).ConfigureAwait(true);
            if (!string.IsNullOrWhiteSpace(fingerprint))
                cachedMachineFingerprint = fingerprint;
            return cachedMachineFingerprint;
        }
        catch (Exception)
        {
            return null;
        }
    }
}
