/*
 * Asks the backup service at startup whether settings or history stored in the cloud can be
 * restored, and lets the user decide. CheckAsync shows a busy overlay while fetching the offer. If
 * there is no offer or the user declines, it sends an apply request with both flags false. If the
 * user confirms in a themed modal dialog owned by the given window, it sends a request with the
 * offered flags and reports the outcome in a message box. SafeApplyAsync turns any exception from
 * the apply call into a failed command result, so CheckAsync receives a result instead of an
 * exception. Awaits resume on the captured context, so the overlay and dialogs are touched from
 * the UI thread.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Calritix.Backup.Application.Recovery;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Ui.Shell;
using Calritix.Platform.Common.Mvvm;
using Calritix.Platform.MessageBox.Ui;

namespace Calritix.Backup.Ui.Recovery;

/// <summary>
/// Bulutta geri yüklenecek ayar veya geçmiş olup olmadığını sorgular; kullanıcı
/// onaylarsa geri yüklemeyi başlatır.
/// </summary>
public sealed class CloudRecoveryStartupChecker
{
    private readonly IBackupServiceControlClient controlClient;
    /// <summary>
    /// Invoked each time an offer is shown, producing a fresh dialog; that dialog's DataContext
    /// must be a CloudRecoveryConfirmationViewModel, because CheckAsync casts it.
    /// </summary>
    private readonly Func<CloudRecoveryConfirmationDialog> confirmDialogFactory;
    private readonly WindowThemeManager themeManager;
    private readonly IBusyOverlayService busyOverlay;

    public CloudRecoveryStartupChecker(
        IBackupServiceControlClient controlClient,
        Func<CloudRecoveryConfirmationDialog> confirmDialogFactory,
        WindowThemeManager themeManager,
        IBusyOverlayService busyOverlay)
    {
        this.controlClient = controlClient;
        this.confirmDialogFactory = confirmDialogFactory;
        this.themeManager = themeManager;
        this.busyOverlay = busyOverlay;
    }

    /// <summary>
    /// Bulutta geri yüklenecek ayar veya geçmiş olup olmadığını sorar. Teklif yoksa ya da
    /// kullanıcı reddederse hiçbir şey uygulanmadan istek gönderilir; kabul ederse bulunanlar
    /// geri yüklenir ve sonuç bir mesaj kutusuyla gösterilir.
    /// </summary>
    public async Task CheckAsync(Window ownerWindow, CancellationToken cancellationToken = default)
    {
        busyOverlay.Show("Bulutta geri yüklenecek bir şey olup olmadığı kontrol ediliyor...");
        CloudRecoveryOffer? offer;
        try
        {
            offer = await controlClient.GetCloudRecoveryOfferAsync(false, cancellationToken).ConfigureAwait(true);
        }
        catch
        {
            // Any failure fetching the offer, cancellation included, ends the check silently with
            // no apply request; the finally block still hides the overlay.
            return;
        }
        finally
        {
            busyOverlay.Hide();
        }

        // Even with nothing to restore (or no answer), an apply request with both flags false is
        // still sent.
        if (offer is null || !offer.HasAnyOffer)
        {
            await SafeApplyAsync(applySettings: false, applyHistory: false, cancellationToken).ConfigureAwait(true);
            return;
        }

        var detailLines = new List<string>();
        if (offer.HasSettingsOffer)
        {
            detailLines.Add("• Ayarlar (kaynaklar/hedefler/işler) bulutta bulundu.");
        }

        if (offer.HasHistoryOffer)
        {
            detailLines.Add("• Yedekleme geçmişi bulutta bulundu.");
        }

        // The empty entry becomes a blank line between the found items and the question once the
        // lines are joined with newlines.
        detailLines.Add(string.Empty);
        detailLines.Add("Bu makinede yerel bir kopya bulunamadı. Buluttaki veriler geri yüklensin mi?");

        var confirmDialog = confirmDialogFactory();
        confirmDialog.Owner = ownerWindow;
        // The theme is applied before ShowDialog so the dialog opens already styled.
        themeManager.ApplyCurrent(confirmDialog);
        ((CloudRecoveryConfirmationViewModel)confirmDialog.DataContext).Message = string.Join(Environment.NewLine, detailLines);

        // ShowDialog returns false or null when the window closes without confirming; only true
        // counts as acceptance.
        var accepted = confirmDialog.ShowDialog() == true;
        if (!accepted)
        {
            await SafeApplyAsync(applySettings: false, applyHistory: false, cancellationToken).ConfigureAwait(true);
            return;
        }

        busyOverlay.Show("Bulut yedeği aktarılıyor, lütfen bekleyiniz...");
        BackupServiceCommandResult result;
        try
        {
            // Requests only the parts that were actually offered; an offer with settings but no
            // history sends (true, false).
            result = await SafeApplyAsync(offer.HasSettingsOffer, offer.HasHistoryOffer, cancellationToken)
                .ConfigureAwait(true);
        }
        finally
        {
            busyOverlay.Hide();
        }

        // The title and icon follow result.Accepted, while the body is either the service's
        // message or the exception text built by SafeApplyAsync.
        AppMessageBox.Show(
            result.Message,
            result.Accepted ? "Bulut Geri Yükleme Tamamlandı" : "Bulut Geri Yükleme Başarısız",
            MessageBoxButton.OK,
            result.Accepted ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private async Task<BackupServiceCommandResult> SafeApplyAsync(bool applySettings, bool applyHistory, CancellationToken cancellationToken)
    {
        try
        {
            return await controlClient.ApplyCloudRecoveryAsync(applySettings, applyHistory, cancellationToken).ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            // Builds a Failed-status result with the exception message appended to a fixed prefix,
            // so the caller shows a warning instead of crashing.
            return new BackupServiceCommandResult(false, $"Bulut geri yükleme isteği gönderilemedi: {exception.Message}", null, BackupServiceCommandStatus.Failed, null);
        }
    }
}
