/*
 * Turns a check request into a full update run. CheckCommand runs CheckAsync, which reads the feed
 * address anew on each run and asks Velopack's UpdateManager for a newer release. If one exists,
 * CheckAsync hands a prompt to the host's ConfirmInstall callback and, once the user agrees,
 * downloads with progress and lets Velopack apply the release and restart. The view binds
 * StatusMessage, HasStatusMessage, IsDownloading and DownloadProgress. Only CheckAsync sets them,
 * through private setters. Each early exit (no address, not installed, up to date, declined) sets
 * its own message and returns; any exception becomes a failure message instead.
 */
using Calritix.Platform.Common.Mvvm;
using Velopack;

namespace Calritix.Platform.Update.Ui;

/// <summary>
/// Checks the Velopack feed, asks the user, then downloads the new release, applies it and
/// restarts the app. Every outcome (also a failure) ends up in <see cref="StatusMessage"/>; the
/// startup check never shows an error box.
/// </summary>
public sealed class UpdateCheckViewModel : ViewModelBase
{
    private readonly UpdateCheckOptions options;
    private string? statusMessage;
    private bool isDownloading;
    private int downloadProgress;

    public UpdateCheckViewModel(UpdateCheckOptions options)
    {
        this.options = options;
        CheckCommand = new AsyncRelayCommand(CheckAsync);
    }

    public AsyncRelayCommand CheckCommand { get; }

    public string? StatusMessage
    {
        get => statusMessage;
        private set
        {
            if (SetProperty(ref statusMessage, value))
            {
                // HasStatusMessage is computed, so it gets its own change notice, and only when
                // SetProperty reports a real change; setting the same text again raises nothing.
                OnPropertyChanged(nameof(HasStatusMessage));
            }
        }
    }

    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    public bool IsDownloading
    {
        get => isDownloading;
        private set => SetProperty(ref isDownloading, value);
    }

    public int DownloadProgress
    {
        get => downloadProgress;
        private set => SetProperty(ref downloadProgress, value);
    }

    private async Task CheckAsync(CancellationToken cancellationToken)
    {
        var feedUrl = options.ResolveFeedBaseUrl();
        if (string.IsNullOrWhiteSpace(feedUrl))
        {
            StatusMessage = "Güncelleme adresi tanımlı değil; güncelleme denetlenemedi.";
            return;
        }

        try
        {
            // The address is trimmed before Velopack sees it; blank or whitespace-only addresses
            // were already turned away above.
            var manager = new UpdateManager(feedUrl.Trim());
            if (!manager.IsInstalled)
            {
                StatusMessage = "Uygulama kurulum paketinden çalışmadığı için güncelleme denetlenemiyor.";
                return;
            }

            StatusMessage = "Güncellemeler denetleniyor...";
            // ConfigureAwait(true) keeps the rest of the method on the UI thread, so the property
            // setters below raise their change notices there.
            var update = await manager.CheckForUpdatesAsync().ConfigureAwait(true);
            if (update is null)
            {
                StatusMessage = $"Uygulama güncel (sürüm {manager.CurrentVersion}).";
                return;
            }

            var newVersion = update.TargetFullRelease.Version;
            var confirmed = await options.ConfirmInstall(
                    $"Yeni sürüm {newVersion} mevcut (kurulu sürüm {manager.CurrentVersion}).{Environment.NewLine}" +
                    "Şimdi indirilip kurulsun mu? Kurulumdan sonra uygulama yeniden başlatılacak.")
                .ConfigureAwait(true);
            if (!confirmed)
            {
                StatusMessage = $"Sürüm {newVersion} mevcut; kurulum ertelendi.";
                return;
            }

            StatusMessage = $"Sürüm {newVersion} indiriliyor...";
            // Progress is reset before the download starts, so a second run does not show the
            // previous run's percentage.
            DownloadProgress = 0;
            IsDownloading = true;
            // Progress<T> created here posts the download callbacks back to the UI thread.
            IProgress<int> progress = new Progress<int>(percent => DownloadProgress = percent);
            try
            {
                await manager.DownloadUpdatesAsync(update, progress.Report, cancellationToken)
                    .ConfigureAwait(true);
            }
            finally
            {
                // IsDownloading drops back even when the download throws or is cancelled; the
                // outer catch then shows the failure text.
                IsDownloading = false;
            }

            StatusMessage = $"Sürüm {newVersion} kuruluyor; uygulama yeniden başlatılıyor...";
            // Velopack ends the process here to apply the release and relaunch, so this is the
            // last status the user sees.
            manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
        }
        catch (Exception ex)
        {
            // The catch covers every step, including ConfirmInstall and a cancelled download,
            // whose exception text is shown like any other failure.
            StatusMessage = $"Güncelleme denetlenemedi: {ex.Message}";
        }
    }
}
