using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Calritix.Backup.Application.ServiceControl;

namespace Calritix.Backup.Service;

/// <summary>
/// The service side of the command channel: each connection carries one JSON request line and
/// gets one JSON response line, with the web defaults the UI's client uses. The client's
/// StreamWriter puts a UTF-8 byte order mark before its line; the reader drops it.
/// </summary>
internal sealed class BackupServiceIpcServer : BackgroundService
{
    private static readonly JsonSerializerOptions SerializerOptions = new(JsonSerializerDefaults.Web);
    private static readonly UTF8Encoding ResponseEncoding = new(encoderShouldEmitUTF8Identifier: false);

    private readonly BackupServicePipeCommandDispatcher dispatcher;
    private readonly ILogger<BackupServiceIpcServer> logger;
    private IBackupServiceIpcListener? listener;

    public BackupServiceIpcServer(BackupServicePipeCommandDispatcher dispatcher, ILogger<BackupServiceIpcServer> logger)
    {
        this.dispatcher = dispatcher;
        this.logger = logger;
    }

    /// <summary>The channel is open once the host has started: the listener binds here, before the accept loop runs.</summary>
    public override Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            this.listener = BackupServiceIpcListenerFactory.Create();
            this.logger.LogInformation(
                "Servis komut kanalı dinleniyor: {Endpoint}",
                OperatingSystem.IsWindows() ? @"\\.\pipe\" + BackupServicePipeEndpoint.PipeName : BackupServicePipeEndpoint.UnixSocketPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SocketException)
        {
            // Without the channel the UI still works on its local fallback; the service keeps running.
            this.logger.LogError(exception, "Servis komut kanalı açılamadı.");
        }

        return base.StartAsync(cancellationToken);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (this.listener is not { } listener)
        {
            return;
        }

        await using (listener.ConfigureAwait(false))
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                Stream connection;
                try
                {
                    connection = await listener.AcceptAsync(stoppingToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception exception) when (exception is IOException or SocketException)
                {
                    this.logger.LogWarning(exception, "Servis komut kanalında bağlantı kabul edilemedi.");
                    await Task.Delay(TimeSpan.FromMilliseconds(250), stoppingToken).ConfigureAwait(false);
                    continue;
                }

                // Downloads and cloud recovery have no time limit, so each connection runs on its own.
                _ = Task.Run(() => this.HandleConnectionAsync(connection, stoppingToken), CancellationToken.None);
            }
        }
    }

    private async Task HandleConnectionAsync(Stream connection, CancellationToken stoppingToken)
    {
        await using (connection.ConfigureAwait(false))
        {
            try
            {
                using var reader = new StreamReader(connection, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, 1024, leaveOpen: true);
                var line = await reader.ReadLineAsync(stoppingToken).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(line))
                {
                    return;
                }

                var response = await this.AnswerAsync(line, stoppingToken).ConfigureAwait(false);
                await using var writer = new StreamWriter(connection, ResponseEncoding, 1024, leaveOpen: true);
                await writer.WriteLineAsync(JsonSerializer.Serialize(response, SerializerOptions)).ConfigureAwait(false);
                await writer.FlushAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
            catch (IOException exception)
            {
                // The client gave up (its timeout) before the answer was written.
                this.logger.LogDebug(exception, "Servis komut bağlantısı yanıt yazılmadan kapandı.");
            }
        }
    }

    private async Task<BackupServicePipeResponse> AnswerAsync(string line, CancellationToken stoppingToken)
    {
        BackupServicePipeRequest? request;
        try
        {
            request = JsonSerializer.Deserialize<BackupServicePipeRequest>(line, SerializerOptions);
        }
        catch (JsonException exception)
        {
            this.logger.LogWarning(exception, "Servis komut kanalından okunamayan istek geldi.");
            request = null;
        }

        return request is null
            ? new BackupServicePipeResponse(new BackupServiceCommandResult(false, "İstek okunamadı.", ResultCode: BackupServiceCommandStatus.Failed))
            : await this.dispatcher.DispatchAsync(request, stoppingToken).ConfigureAwait(false);
    }
}
