/*
 * Reaches a Redis server in two ways: listing connects with StackExchange.Redis and pings each
 * requested numbered database, while backup runs redis-cli to pull the server's RDB snapshot into
 * the working directory. The Port and UserOrNull helpers give both paths the same port and user.
 * TLS is requested the same way on both paths, and TrustServerCertificate relaxes certificate
 * checks on both.
 */
using Calritix.Backup.Application.Databases.Operations;
using Calritix.Backup.Shared.Databases;
using StackExchange.Redis;

namespace Calritix.Backup.Infrastructure.Databases;

/// <summary>
/// Redis: the database name is a numbered database ("0" when none is given). The backup is the
/// server's RDB snapshot taken with redis-cli --rdb (it holds every numbered database); the
/// password goes in REDISCLI_AUTH.
/// </summary>
public sealed class RedisDatabaseBackupProvider : DatabaseBackupProviderBase
{
    public override DatabaseProviderKind Kind => DatabaseProviderKind.Redis;

    protected override async Task<IReadOnlyList<string>> ListServerDatabasesAsync(DatabaseSourceOptions source, CancellationToken cancellationToken)
    {
        var connection = source.Connection;
        var options = new ConfigurationOptions
        {
            EndPoints = { { HostOrLocal(source), Port(source) } },
            Password = string.IsNullOrEmpty(connection.Password) ? null : connection.Password,
            User = UserOrNull(source),
            Ssl = connection.EncryptConnection,
            ConnectTimeout = ConnectTimeoutSeconds(source) * 1000,
            AbortOnConnectFail = true,
        };
        if (connection.EncryptConnection && connection.TrustServerCertificate)
        {
            // With encryption on and TrustServerCertificate set, every server certificate is
            // accepted.
            options.CertificateValidation += (_, _, _, _) => true;
        }

        await using var multiplexer = await ConnectionMultiplexer.ConnectAsync(options).ConfigureAwait(false);
        // With no names configured, only database 0 is probed.
        var probed = connection.DatabaseNames.Count > 0 ? connection.DatabaseNames : ["0"];
        var names = new List<string>();
        foreach (var name in probed)
        {
            // Names that are not non-negative integers, such as cache or -1, are dropped without
            // any error.
            if (int.TryParse(name, out var index) && index >= 0)
            {
                // PingAsync takes no token, so WaitAsync lets cancellation end the wait; a failed
                // ping throws and aborts the whole listing.
                await multiplexer.GetDatabase(index).PingAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
                names.Add(name);
            }
        }

        return names;
    }

    public override async Task<DatabaseBackupResult> BackupAsync(DatabaseSourceOptions source, string databaseName, string workingDirectory, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(workingDirectory);
        var connection = source.Connection;
        // The file name carries the requested database number, though the snapshot holds every
        // numbered database.
        var path = Path.Combine(workingDirectory, DatabaseToolProcess.BuildFileName("redis-" + databaseName, ".rdb"));
        var arguments = new List<string> { "-h", HostOrLocal(source), "-p", Port(source).ToString() };
        if (UserOrNull(source) is { } user)
        {
            arguments.AddRange(["--user", user]);
        }

        if (connection.EncryptConnection)
        {
            arguments.Add("--tls");
            if (connection.TrustServerCertificate)
            {
                // --insecure skips certificate checks, matching the CertificateValidation override
                // used when listing.
                arguments.Add("--insecure");
            }
        }

        arguments.AddRange(["--rdb", path]);
        // The password travels in the environment rather than the argument list, so it is not on
        // the command line; an empty one is passed as null.
        var environment = new Dictionary<string, string?> { ["REDISCLI_AUTH"] = string.IsNullOrEmpty(connection.Password) ? null : connection.Password };
        await DatabaseToolProcess.RunAsync("redis-cli", arguments, environment, source.BackupCommandTimeoutSeconds, cancellationToken).ConfigureAwait(false);
        return DatabaseToolProcess.Result(path, source, databaseName);
    }

    /// <summary>
    /// A blank name or default yields null, so no user is sent and authentication falls to the
    /// default user.
    /// </summary>
    private static string? UserOrNull(DatabaseSourceOptions source)
        => string.IsNullOrWhiteSpace(source.Connection.UserName) || source.Connection.UserName == "default" ? null : source.Connection.UserName;

    private static int Port(DatabaseSourceOptions source) => source.Connection.Port is > 0 ? source.Connection.Port.Value : 6379;
}
