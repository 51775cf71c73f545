/*
 * Sends the UI's service-control requests to the backup service over a local command channel and
 * falls back to a local client when no usable answer comes back. The channel is a named pipe on
 * Windows and a Unix domain socket elsewhere. Each public method builds a BackupServicePipeRequest
 * and passes it to TrySendAsync, which writes one JSON line and reads one JSON line back. When
 * that returns null (or, for some commands, a rejection), the method calls the matching fallback
 * method. lastConnectionFailureDetail is cleared and rewritten by every TrySendAsync call, so it
 * describes only the most recent attempt.
 */
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;
using Calritix.Backup.Application.Recovery;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.History;
using Microsoft.Extensions.Logging;

namespace Calritix.Backup.Ui.Backup;

/// <summary>
/// UI tarafı için servis kontrol istemcisi: önce servisin komut kanalını (Windows'ta named pipe, diğer platformlarda
/// Unix soketi) dener; yanıt alınamazsa yerel (fallback) istemciye düşer.
/// </summary>
public sealed class NamedPipeBackupServiceControlClient : IBackupServiceControlClient
{
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching on read. The same
    /// options serve both the outgoing request and the incoming response.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Bounds only the connection step. Waiting for the reply uses the per-command limit from
    /// GetResponseTimeout, which is counted from a fresh start after connecting.
    /// </summary>
    private static readonly TimeSpan ConnectionTimeout = TimeSpan.FromMilliseconds(750);

    private readonly LocalBackupServiceControlClient fallbackClient;
    private readonly ILogger<NamedPipeBackupServiceControlClient> logger;
    /// <summary>
    /// Stays null after a call whose channel exchange ended without a caught failure, because
    /// TrySendAsync clears it before trying.
    /// </summary>
    private string? lastConnectionFailureDetail;

    public NamedPipeBackupServiceControlClient(
        LocalBackupServiceControlClient fallbackClient,
        ILogger<NamedPipeBackupServiceControlClient> logger)
    {
        this.fallbackClient = fallbackClient;
        this.logger = logger;
    }

    /// <summary>
    /// Son komut kanalı denemesi başarısız olduysa nedenini açıklar; her yeni denemenin başında <c>null</c>'a döner.
    /// </summary>
    public string? LastConnectionFailureDetail => lastConnectionFailureDetail;

    /// <inheritdoc />
    /// <remarks>
    /// Önce yerel durum okunur. Servis isteği kabul edip durum döndürürse o kullanılır. Servis kabul etmediyse ya da
    /// yerel durum <see cref="BackupServiceState.Crashed"/> değilse yerel durum döner. Servis kabul ettiği halde yerel
    /// durum <see cref="BackupServiceState.Crashed"/> gösteriyorsa servis çalışıyor kabul edilir.
    /// </remarks>
    public async Task<BackupServiceStatus> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // The local status is read before the channel is tried, so it is available to both
        // fallback branches below even if the channel then fails.
        var fallbackStatus = await fallbackClient
            .GetStatusAsync(cancellationToken)
            .ConfigureAwait(false);

        var request = new BackupServicePipeRequest(BackupServicePipeCommand.GetStatus);
        var response = await TrySendAsync(request, cancellationToken).ConfigureAwait(false);
        // An accepted reply that carries a status wins outright, whatever the local status says.
        if (response?.CommandResult.Accepted == true && response.ServiceStatus is not null)
        {
            return response.ServiceStatus;
        }

        // Reached when there is no reply, a rejected reply, or an accepted reply without a status.
        // For example, with no reply (null), the local status is returned even if it is Crashed.
        // With an accepted reply and a local state of Stopped, Stopped is returned.
        if (response?.CommandResult.Accepted != true || fallbackStatus.State != BackupServiceState.Crashed)
        {
            return fallbackStatus;
        }

        // Only reached when the service accepted the request but sent no status while the local
        // state says Crashed. A live channel contradicts the crash, so Running is reported with
        // the current time and the local current run.
        return new BackupServiceStatus(
            BackupServiceState.Running,
            fallbackStatus.CurrentRun,
            DateTimeOffset.UtcNow,
            "Servis komut kanalı bağlı; durum dosyası güncel değil.");
    }

    /// <remarks>
    /// Geçmiş her zaman yerel istemciden okunur; komut kanalı kullanılmaz.
    /// </remarks>
    public Task<IReadOnlyCollection<BackupRunHistoryItem>> GetRecentHistoryAsync(int count, CancellationToken cancellationToken = default)
    {
        return fallbackClient.GetRecentHistoryAsync(count, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<BackupServiceCommandResult> RunNowAsync(
        BackupServiceRunNowCommand command,
        CancellationToken cancellationToken = default)
    {
        var request = new BackupServicePipeRequest(BackupServicePipeCommand.RunNow, RunNow: command);
        var response = await TrySendAsync(request, cancellationToken).ConfigureAwait(false);
        // Falls back when there is no reply, or when a reply carries no command result. A rejected
        // result from the service is returned as is and does not trigger the fallback.
        return response?.CommandResult
            ?? await fallbackClient.RunNowAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<BackupServiceCommandResult> CancelAsync(
        BackupServiceCancelCommand command,
        CancellationToken cancellationToken = default)
    {
        var request = new BackupServicePipeRequest(BackupServicePipeCommand.CancelRun, Cancel: command);
        var response = await TrySendAsync(request, cancellationToken).ConfigureAwait(false);
        return response?.CommandResult
            ?? await fallbackClient.CancelAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<BackupServiceCommandResult> DownloadAsync(
        BackupServiceDownloadCommand command,
        CancellationToken cancellationToken = default)
    {
        var request = new BackupServicePipeRequest(BackupServicePipeCommand.RequestDownload, Download: command);
        var response = await TrySendAsync(request, cancellationToken).ConfigureAwait(false);
        return response?.CommandResult
            ?? await fallbackClient.DownloadAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<BackupServiceCommandResult> EnsureDefenderExclusionsAsync(
        EnsureDefenderExclusionsCommand command,
        CancellationToken cancellationToken = default)
    {
        var request = new BackupServicePipeRequest(
            BackupServicePipeCommand.EnsureDefenderExclusions,
            EnsureDefenderExclusions: command);
        var response = await TrySendAsync(request, cancellationToken).ConfigureAwait(false);
        return response?.CommandResult
            ?? await fallbackClient.EnsureDefenderExclusionsAsync(command, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<BackupConfiguration?> GetConfigurationAsync(CancellationToken cancellationToken = default)
    {
        var request = new BackupServicePipeRequest(BackupServicePipeCommand.GetConfiguration);
        var response = await TrySendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response?.CommandResult.Accepted == true)
        {
            // An accepted reply with a null configuration returns null here without trying the
            // fallback.
            return response.Configuration;
        }

        // Servis yanıt vermedi ya da isteği kabul etmedi: yerel istemciye düş.
        return await fallbackClient.GetConfigurationAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> SetConfigurationAsync(BackupConfiguration configuration, CancellationToken cancellationToken = default)
    {
        var request = new BackupServicePipeRequest(
            BackupServicePipeCommand.SetConfiguration,
            Configuration: configuration);
        var response = await TrySendAsync(request, cancellationToken).ConfigureAwait(false);
        // Acceptance alone counts as saved. A rejection or no reply both retry through the
        // fallback, whose boolean becomes the result.
        if (response?.CommandResult.Accepted == true)
        {
            return true;
        }

        return await fallbackClient.SetConfigurationAsync(configuration, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<CloudRecoveryOffer?> GetCloudRecoveryOfferAsync(
        bool forceCheck = false,
        CancellationToken cancellationToken = default)
    {
        var request = new BackupServicePipeRequest(
            BackupServicePipeCommand.GetCloudRecoveryOffer,
            ForceCloudRecoveryCheck: forceCheck);
        var response = await TrySendAsync(request, cancellationToken).ConfigureAwait(false);
        // Unlike GetConfigurationAsync, an accepted reply without an offer still goes to the
        // fallback, so null comes only from the local client.
        if (response?.CommandResult.Accepted == true && response.CloudRecoveryOffer is not null)
        {
            return response.CloudRecoveryOffer;
        }

        return await fallbackClient.GetCloudRecoveryOfferAsync(forceCheck, cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<BackupServiceCommandResult> ApplyCloudRecoveryAsync(
        bool applySettings,
        bool applyHistory,
        CancellationToken cancellationToken = default)
    {
        // The two flags travel inside one command record on the request.
        var request = new BackupServicePipeRequest(
            BackupServicePipeCommand.ApplyCloudRecovery,
            ApplyCloudRecovery: new BackupServiceApplyCloudRecoveryCommand(applySettings, applyHistory));
        var response = await TrySendAsync(request, cancellationToken).ConfigureAwait(false);
        return response?.CommandResult
            ?? await fallbackClient.ApplyCloudRecoveryAsync(applySettings, applyHistory, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// İsteği komut kanalına gönderir ve tek satırlık yanıtı okur. Bağlantı kurulamaz, zaman aşımına uğrar ya da kanal
    /// hata verirse nedenini <see cref="LastConnectionFailureDetail"/>'a yazar ve <c>null</c> döner (çağıran yerel
    /// istemciye düşer); çağıranın iptali dışarı fırlatılır.
    /// </summary>
    private async Task<BackupServicePipeResponse?> TrySendAsync(BackupServicePipeRequest request, CancellationToken cancellationToken)
    {
        // Cleared first so that a failure detail from an earlier call cannot outlive a later
        // successful one.
        lastConnectionFailureDetail = null;
        // Separates the two timeout cases in the catch filters: false means the connect step timed
        // out, true means the service was reached but did not reply in time.
        var connected = false;
        // Computed outside the try block so the response-timeout catch can put the same value in
        // its message.
        var responseTimeoutValue = GetResponseTimeout(request.Command);

        try
        {
            // Linked to the caller's token so that caller cancellation also aborts the connect.
            // CancelAfter then adds the 750 ms limit.
            using var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            connectTimeout.CancelAfter(ConnectionTimeout);

            // The connection is disposed when the method leaves by any path. Setting connected
            // right after this line marks that the connect step succeeded.
            await using var connection = await ConnectAsync(connectTimeout.Token).ConfigureAwait(false);
            connected = true;

            // A fresh linked source gives the reply its full per-command budget instead of
            // whatever remains of the 750 ms. For InfiniteTimeSpan commands, only the caller's
            // token can end the wait.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (responseTimeoutValue != Timeout.InfiniteTimeSpan)
            {
                timeout.CancelAfter(responseTimeoutValue);
            }

            // leaveOpen on both reader and writer leaves the connection stream's lifetime to the
            // await using above.
            using var reader = new StreamReader(connection, System.Text.Encoding.UTF8, false, 1024, leaveOpen: true);
            await using var writer = new StreamWriter(connection, System.Text.Encoding.UTF8, 1024, leaveOpen: true);

            // The protocol is line-delimited: the request is a single serialized JSON line, and
            // WriteLineAsync appends the terminator. Only the flush observes the timeout token.
            await writer.WriteLineAsync(JsonSerializer.Serialize(request, SerializerOptions)).ConfigureAwait(false);
            await writer.FlushAsync(timeout.Token).ConfigureAwait(false);

            // Reads exactly one line. End of stream (null) or a blank line yields null, which
            // sends the caller to the fallback. A JsonException from Deserialize is not among the
            // caught types and propagates.
            var line = await reader.ReadLineAsync(timeout.Token).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(line)
                ? null
                : JsonSerializer.Deserialize<BackupServicePipeResponse>(line, SerializerOptions);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && connected)
        {
            lastConnectionFailureDetail =
                $"Servis {responseTimeoutValue.TotalSeconds:0} sn içinde cevap vermedi ({request.Command}).";
            logger.LogWarning(
                "Servis komutu {Command} için {Timeout} içinde cevap gelmedi (bağlantı kurulmuştu).",
                request.Command,
                responseTimeoutValue);
            return null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            lastConnectionFailureDetail =
                $"Bağlantı {ConnectionTimeout.TotalMilliseconds:0} ms içinde zaman aşımına uğradı " +
                "(dinleyici cevap vermedi - pipe/soket henüz açılmamış olabilir).";
            logger.LogWarning(
                "Servis komut kanalına bağlanılamadı: bağlantı {Timeout} içinde zaman aşımına uğradı. " +
                "Servis süreci çalışıyor olsa bile pipe/soket dinleyicisine ulaşılamıyor olabilir " +
                "(ör. dinleyici henüz başlamamış, ya da bütünlük seviyesi/izin engeli).",
                ConnectionTimeout);
            return null;
        }
        catch (IOException exception)
        {
            lastConnectionFailureDetail = $"IO hatası: {exception.Message}";
            logger.LogWarning(exception, "Servis komut kanalına bağlanılamadı (IO hatası).");
            return null;
        }
        catch (UnauthorizedAccessException exception)
        {
            lastConnectionFailureDetail = $"Yetkisiz erişim: {exception.Message}";
            logger.LogWarning(
                exception,
                "Servis komut kanalına bağlanılamadı (yetkisiz erişim - bütünlük seviyesi/ACL uyuşmazlığı olabilir).");
            return null;
        }
        catch (TimeoutException exception)
        {
            lastConnectionFailureDetail = $"Zaman aşımı: {exception.Message}";
            logger.LogWarning(exception, "Servis komut kanalına bağlanılamadı (zaman aşımı).");
            return null;
        }
        catch (SocketException exception)
        {
            lastConnectionFailureDetail = $"Soket hatası ({exception.SocketErrorCode}): {exception.Message}";
            logger.LogWarning(exception, "Servis komut kanalına bağlanılamadı (soket hatası).");
            return null;
        }
    }

    /// <remarks>
    /// - İndirme ve bulut kurtarma uygulaması: yanıt için süre sınırı yoktur.
    /// - Ayar kaydetme, bulut kurtarma teklifi ve Defender istisnaları: 2 dakika.
    /// - Durum ve geçmiş okuma: 5 saniye.
    /// - Diğer komutlar: 30 saniye.
    /// </remarks>
    private static TimeSpan GetResponseTimeout(BackupServicePipeCommand command) => command switch
    {
        BackupServicePipeCommand.RequestDownload => Timeout.InfiniteTimeSpan,
        BackupServicePipeCommand.ApplyCloudRecovery => Timeout.InfiniteTimeSpan,
        BackupServicePipeCommand.SetConfiguration or BackupServicePipeCommand.GetCloudRecoveryOffer or BackupServicePipeCommand.EnsureDefenderExclusions => TimeSpan.FromMinutes(2),
        BackupServicePipeCommand.GetStatus or BackupServicePipeCommand.GetHistory => TimeSpan.FromSeconds(5),
        _ => TimeSpan.FromSeconds(30)
    };

    /// <summary>
    /// Returns an already connected stream that the caller owns. The token cancels only the
    /// connect, so an OperationCanceledException from here reaches TrySendAsync's filters.
    /// </summary>
    private static async Task<Stream> ConnectAsync(CancellationToken cancellationToken)
    {
        if (OperatingSystem.IsWindows())
        {
            // "." addresses the local machine. PipeOptions.Asynchronous enables overlapped IO for
            // the async reads and writes.
            var pipe = new NamedPipeClientStream(
                ".",
                "Calritix.Backup.Service.Command",
                PipeDirection.InOut,
                PipeOptions.Asynchronous);
            await pipe.ConnectAsync(cancellationToken).ConfigureAwait(false);
            return pipe;
        }

        // ProtocolType.IP is the value 0, the unspecified protocol, which is what a Unix-domain
        // stream socket needs.
        var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
        try
        {
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(BackupServicePipeEndpoint.UnixSocketPath), cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            // The socket is disposed here because the caller never receives it when the connect
            // throws. The original exception is then rethrown unchanged.
            socket.Dispose();
            throw;
        }

        // ownsSocket: true means that disposing the returned stream in TrySendAsync also closes
        // the socket.
        return new NetworkStream(socket, ownsSocket: true);
    }
}
