using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Calritix.Backup.Application.Provisioning;
using Calritix.Backup.Application.ServiceControl;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Service;
using Calritix.Backup.Shared.Backup;
using Calritix.Backup.Shared.Configuration;
using Calritix.Backup.Shared.Scheduling;
using Calritix.Backup.Shared.Storage;
using Calritix.Platform.ActivationClient;
using Calritix.Platform.Common.Email;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Calritix.Backup.Tests;

/// <summary>
/// The service host as Program.cs builds it, started in-process on a temporary data folder and
/// socket, spoken to over its socket exactly as the UI's NamedPipeBackupServiceControlClient does.
/// The tests share the socket environment variable, so they stay in one class (run one by one).
/// </summary>
public sealed class ServiceHostTests
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading on both sides of the socket.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    [Fact]
    public async Task Status_and_configuration_round_trip_over_the_socket_once_the_gate_lets_the_worker_go()
    {
        await using var service = await ServiceUnderTest.StartAsync();

        // No settings and no platform storage: nothing to offer, so the Worker passes the gate.
        var status = await service.WaitForAsync(new BackupServicePipeRequest(BackupServicePipeCommand.GetStatus),
            response => response.ServiceStatus?.State == BackupServiceState.Idle);
        Assert.True(status.CommandResult.Accepted);

        // The saved configuration is read back over a separate connection, so this checks what the
        // service kept rather than echoed.
        var saved = await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.SetConfiguration, Configuration: service.Configuration()));
        var read = await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.GetConfiguration));

        Assert.True(saved.CommandResult.Accepted);
        Assert.Equal("Gece", Assert.Single(read.Configuration!.Jobs).Name);
        Assert.Equal(service.TargetDirectory, Assert.Single(read.Configuration.StorageTargets).LocalFileSystem.DirectoryPath);
    }

    [Fact]
    public async Task Run_now_finishes_and_shows_in_history_then_encrypted_download_asks_for_the_password()
    {
        await using var service = await ServiceUnderTest.StartAsync();
        var configuration = service.Configuration(encrypt: true);
        await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.SetConfiguration, Configuration: configuration));

        var started = await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.RunNow, RunNow: new BackupServiceRunNowCommand("job-1", "test", false, false)));
        Assert.True(started.CommandResult.Accepted, started.CommandResult.Message);
        var history = await service.WaitForAsync(new BackupServicePipeRequest(BackupServicePipeCommand.GetHistory),
            response => response.History!.Any(item => item.RunId == started.CommandResult.RunId && item.Status == BackupRunStatus.Succeeded));
        var status = await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.GetStatus));
        // Once history shows success, the status must no longer carry a current run.
        Assert.Null(status.ServiceStatus!.CurrentRun);

        var artefact = history.History!.Single(item => item.RunId == started.CommandResult.RunId).TargetResults.Single();
        var destination = service.Path("indirilen", Path.GetFileName(artefact.ObjectKey!));
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var wrong = await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.RequestDownload,
            Download: new BackupServiceDownloadCommand("target-1", artefact.ObjectKey!, destination, Overwrite: true, RequestedBy: "test", ExpectedSha256Checksum: artefact.Sha256Checksum, false, false, "yanlis")));
        var right = await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.RequestDownload,
            Download: new BackupServiceDownloadCommand("target-1", artefact.ObjectKey!, destination, Overwrite: true, RequestedBy: "test", ExpectedSha256Checksum: artefact.Sha256Checksum, true, false, "dogru-parola")));

        // A wrong password gives the dedicated PasswordRequired status, not just a refusal.
        Assert.Equal(BackupServiceCommandStatus.PasswordRequired, wrong.CommandResult.Status);
        Assert.True(right.CommandResult.Accepted, right.CommandResult.Message);
        Assert.True(File.Exists(right.CommandResult.ResultFilePath));
    }

    [Fact]
    public async Task Cancel_run_stops_the_running_job()
    {
        var blocking = new BlockingStorageProvider();
        await using var service = await ServiceUnderTest.StartAsync(services => services.AddSingleton<IStorageProvider>(blocking));
        await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.SetConfiguration, Configuration: service.Configuration()));
        // The job is asked for by its name here and by its id elsewhere, and both must start it.
        var started = await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.RunNow, RunNow: new BackupServiceRunNowCommand("Gece", "test", false, false)));
        // Cancelling only after the upload has begun means it hits a running job, not a queued
        // one. The blocking provider keeps that upload open.
        await blocking.UploadStarted.Task.WaitAsync(TimeSpan.FromSeconds(30));

        var cancel = await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.CancelRun, Cancel: new BackupServiceCancelCommand(started.CommandResult.RunId!, "test")));

        Assert.True(cancel.CommandResult.Accepted, cancel.CommandResult.Message);
        await service.WaitForAsync(new BackupServicePipeRequest(BackupServicePipeCommand.GetHistory),
            response => response.History!.Any(item => item.RunId == started.CommandResult.RunId && item.Status == BackupRunStatus.Cancelled));
    }

    [Fact]
    public async Task Blocked_subscription_from_the_platform_refuses_run_now()
    {
        var platform = new FakePlatform("""{"isValid":false,"message":"Abonelik süresi doldu.","subscriptionStatus":"Expired"}""");
        await using var service = await ServiceUnderTest.StartAsync(services =>
            services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() => platform)));

        var run = await service.RunNowOnceBlockedAsync();

        // The key from the provisioning settings must reach the platform in the X-Api-Key header.
        Assert.Equal("test-key", platform.ApiKey);
        Assert.False(run.CommandResult.Accepted);
        Assert.Contains("Abonelik süresi doldu.", run.CommandResult.Message);
    }

    [Fact]
    public async Task Run_now_is_refused_while_the_service_is_not_activated_and_accepted_soon_after_activation()
    {
        await using var service = await ServiceUnderTest.StartAsync(activated: false);

        var run = await service.RunNowOnceBlockedAsync();

        Assert.False(run.CommandResult.Accepted);
        Assert.Contains("Servis etkinleştirilmemiş.", run.CommandResult.Message);
        // Activation is saved while the host runs, and the retried RunNow below must be accepted
        // without a restart.
        service.Host.Services.GetRequiredService<IServiceActivationInfoStore>().Save(new ServiceActivationInfo(Guid.NewGuid(), "yonetici@ornek.test"));
        await service.WaitForAsync(new BackupServicePipeRequest(BackupServicePipeCommand.RunNow, RunNow: new BackupServiceRunNowCommand("job-1", "test", false, false)),
            response => response.CommandResult.Accepted);
    }

    [Fact]
    public async Task Run_report_reaches_the_smtp_server_of_the_provisioning_file()
    {
        // An in-process SMTP server on loopback with a random port, handed to the service through
        // the provisioning settings.
        using var smtp = netDumbster.smtp.Configuration.Configure().WithAddress(IPAddress.Loopback).WithRandomPort().Build();
        await using var service = await ServiceUnderTest.StartAsync(services =>
            services.AddSingleton<IProvisioningSettingsReader>(new ProvisionedSettings(smtp.Configuration.Port)));
        var configuration = service.Configuration();
        configuration.Email.IsEnabled = true;
        configuration.Email.FromAddress = "yedek@ornek.test";
        configuration.Email.DefaultRecipients = [new EmailRecipient("bilgi@ornek.test")];
        await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.SetConfiguration, Configuration: configuration));

        var started = await service.SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.RunNow, RunNow: new BackupServiceRunNowCommand("job-1", "test", false, false)));
        Assert.True(started.CommandResult.Accepted, started.CommandResult.Message);
        // Polls for up to 300 × 100 ms = 30 s for the report to arrive.
        for (var attempt = 0; attempt < 300 && smtp.ReceivedEmailCount == 0; attempt++)
        {
            await Task.Delay(100);
        }

        // Exactly one mail is expected for one run.
        var mail = Assert.Single(smtp.ReceivedEmail);
        Assert.Equal("bilgi@ornek.test", Assert.Single(mail.ToAddresses).Address);
        Assert.Equal("yedek@ornek.test", mail.FromAddress.Address);
        Assert.Contains("Yedekleme", mail.Subject);
    }

    private sealed class ServiceUnderTest : IAsyncDisposable
    {
        private readonly TempDirectory temp = new();
        private readonly string socketPath;

        /// <summary>
        /// The install has a provisioning file and a platform that accepts it; an activated one also
        /// has the service activation, without which the licence check blocks new backups.
        /// </summary>
        private ServiceUnderTest(Action<IServiceCollection>? configure, bool activated)
        {
            socketPath = temp.Combine("ipc.sock");
            // Set before the host is built and started, so the service listens on this test's own
            // socket.
            Environment.SetEnvironmentVariable(BackupServicePipeEndpoint.UnixSocketPathVariable, socketPath);
            var builder = BackupServiceHost.CreateBuilder([], options =>
            {
                options.DataRoot = temp.Combine("data");
                options.SecretKeyDirectory = temp.Combine("keys");
            });
            // This is registered after the host's own services, so this reader is the one
            // resolved.
            builder.Services.AddSingleton<IProvisioningSettingsReader>(new ProvisionedSettings());
            builder.Services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(() =>
                new FakePlatform("""{"isValid":true,"message":"Geçerli.","subscriptionStatus":"Active"}""")));
            // The test's changes run last, so they can override the defaults above.
            configure?.Invoke(builder.Services);
            Host = builder.Build();
            if (activated)
            {
                // The activation is saved after Build, because the store comes from the container,
                // and before the host starts.
                Host.Services.GetRequiredService<IServiceActivationInfoStore>().Save(new ServiceActivationInfo(Guid.NewGuid(), "yonetici@ornek.test"));
            }

            SourceDirectory = Directory.CreateDirectory(temp.Combine("kaynak")).FullName;
            File.WriteAllText(System.IO.Path.Combine(SourceDirectory, "rapor.txt"), "yedeklenecek içerik");
            TargetDirectory = temp.Combine("hedef");
        }

        public IHost Host { get; }

        public string SourceDirectory { get; }

        public string TargetDirectory { get; }

        public static async Task<ServiceUnderTest> StartAsync(Action<IServiceCollection>? configure = null, bool activated = true)
        {
            var service = new ServiceUnderTest(configure, activated);
            await service.Host.StartAsync();
            return service;
        }

        public string Path(params string[] parts) => temp.Combine(parts);

        /// <summary>What the UI's editors put together: one file source, one local target, one manual job.</summary>
        public BackupConfiguration Configuration(bool encrypt = false) => new()
        {
            FileSystemSources = [new FileSystemSourceOptions { Id = "source-1", Name = "Belgeler", IncludePaths = [SourceDirectory], Encrypt = encrypt }],
            StorageTargets = [new StorageTargetOptions { Id = "target-1", Name = "Disk", Provider = StorageProviderKind.LocalFileSystem, LocalFileSystem = { DirectoryPath = TargetDirectory } }],
            Jobs = [new BackupJobOptions { Id = "job-1", Name = "Gece", ScheduleKind = BackupScheduleKind.Manual, TimeZoneId = TimeZoneInfo.Utc.Id, FileSystemSourceIds = ["source-1"], StorageTargetIds = ["target-1"] }],
            Encryption = { Password = encrypt ? "dogru-parola" : string.Empty },
        };

        /// <summary>One request per connection, written and read as NamedPipeBackupServiceControlClient does (UTF-8 with BOM, one line each way).</summary>
        public async Task<BackupServicePipeResponse> SendAsync(BackupServicePipeRequest request)
        {
            // Each request gets a new connection, which closes when the method returns.
            using var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            await socket.ConnectAsync(new UnixDomainSocketEndPoint(socketPath));
            // The stream does not own the socket, and reader and writer leave the stream open, so
            // each object is disposed exactly once by its own using.
            await using var connection = new NetworkStream(socket, ownsSocket: false);
            using var reader = new StreamReader(connection, Encoding.UTF8, false, 1024, leaveOpen: true);
            // Encoding.UTF8 writes a byte order mark at the start, as the UI client does.
            await using var writer = new StreamWriter(connection, Encoding.UTF8, 1024, leaveOpen: true);
            await writer.WriteLineAsync(JsonSerializer.Serialize(request, WebJson));
            await writer.FlushAsync();
            // A service that never answers fails the test after 30 s instead of hanging it.
            var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30));
            return JsonSerializer.Deserialize<BackupServicePipeResponse>(line!, WebJson)!;
        }

        public async Task<BackupServicePipeResponse> WaitForAsync(BackupServicePipeRequest request, Func<BackupServicePipeResponse, bool> condition)
        {
            // Retries every 100 ms and fails after about 30 s. The failure text carries the
            // message of the last response.
            for (var attempt = 0; ; attempt++)
            {
                var response = await SendAsync(request);
                if (condition(response))
                {
                    return response;
                }

                Assert.True(attempt < 300, "Beklenen yanıt gelmedi: " + response.CommandResult.Message);
                await Task.Delay(100);
            }
        }

        /// <summary>Waits for the licence check to block new backups, then asks for a run of the one job.</summary>
        public async Task<BackupServicePipeResponse> RunNowOnceBlockedAsync()
        {
            var access = Host.Services.GetRequiredService<ISubscriptionAccessStateStore>();
            // TryRead may give null, which the pattern treats as not blocked yet. After 30 s the
            // request is sent anyway, and the caller's assertions decide.
            for (var attempt = 0; attempt < 300 && access.TryRead() is not { IsNewBackupBlocked: true }; attempt++)
            {
                await Task.Delay(100);
            }

            await SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.SetConfiguration, Configuration: Configuration()));
            return await SendAsync(new BackupServicePipeRequest(BackupServicePipeCommand.RunNow, RunNow: new BackupServiceRunNowCommand("job-1", "test", false, false)));
        }

        public async ValueTask DisposeAsync()
        {
            // The host stops before the temp folder is deleted, because the service still uses the
            // data folder and socket inside it.
            await Host.StopAsync();
            Host.Dispose();
            temp.Dispose();
        }
    }

    /// <summary>A provisioning file naming the test platform and, with a port, an SMTP server on this machine.</summary>
    private sealed class ProvisionedSettings(int smtpPort = 0) : IProvisioningSettingsReader
    {
        public ProvisioningGeneralSettings? TryReadGeneralSettings()
            => new("https://platform.test", "test-key", string.Empty, "FailOpen", 2, string.Empty, "yedekleme", "1.0.0");

        /// <summary>
        /// A port of 0 means no email settings at all.
        /// </summary>
        public ProvisioningDiagnosticsResult Diagnose() => new(true, "test", null, TryReadGeneralSettings(),
            smtpPort > 0 ? new ProvisioningEmailSettings("127.0.0.1", smtpPort, false, string.Empty, string.Empty, "aktivasyon@ornek.test") : null, null);
    }

    /// <summary>The platform API answering every validation with the given JSON.</summary>
    private sealed class FakePlatform(string answer) : HttpMessageHandler
    {
        public string? ApiKey { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Only the validation path is answered, and any other path gets 404.
            if (request.RequestUri!.AbsolutePath != "/api/validate")
            {
                return Task.FromResult(new HttpResponseMessage(HttpStatusCode.NotFound));
            }

            // Single() requires the header to be present exactly once, and records its value.
            ApiKey = request.Headers.GetValues("X-Api-Key").Single();
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(answer, Encoding.UTF8, "application/json"),
            });
        }
    }
}
