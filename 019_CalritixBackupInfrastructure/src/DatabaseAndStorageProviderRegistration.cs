/*
 * Registers the database engines and storage targets as singletons, so each resolver and checker
 * built on them receives every implementation as one injected collection. TryAddEnumerable adds a
 * given service and implementation pair only once, and TryAddSingleton keeps any resolver,
 * coverage checker or capability registry registered earlier. Running this extension twice
 * therefore neither duplicates nor replaces anything.
 */
using Calritix.Backup.Application.Databases;
using Calritix.Backup.Application.Storage;
using Calritix.Backup.Infrastructure.Databases;
using Calritix.Backup.Infrastructure.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Calritix.Backup.Infrastructure;

internal static class DatabaseAndStorageProviderRegistration
{
    /// <summary>Every database engine and storage target the editors offer, with their resolvers and the coverage checker.</summary>
    internal static IServiceCollection AddBackupDatabaseAndStorageProviders(this IServiceCollection services)
    {
        // The order of this list is the order the injected IEnumerable<IDatabaseBackupProvider>
        // yields. DatabaseProviderResolver takes the last provider whose Kind matches, so a
        // provider of the same kind registered later would win over these.
        services.TryAddEnumerable(
        [
            ServiceDescriptor.Singleton<IDatabaseBackupProvider, SqlServerDatabaseBackupProvider>(),
            ServiceDescriptor.Singleton<IDatabaseBackupProvider, PostgreSqlDatabaseBackupProvider>(),
            ServiceDescriptor.Singleton<IDatabaseBackupProvider, MySqlDatabaseBackupProvider>(),
            ServiceDescriptor.Singleton<IDatabaseBackupProvider, MyCnfDatabaseBackupProvider>(),
            ServiceDescriptor.Singleton<IDatabaseBackupProvider, OracleDatabaseBackupProvider>(),
            ServiceDescriptor.Singleton<IDatabaseBackupProvider, Db2DatabaseBackupProvider>(),
            ServiceDescriptor.Singleton<IDatabaseBackupProvider, FirebirdDatabaseBackupProvider>(),
            ServiceDescriptor.Singleton<IDatabaseBackupProvider, MongoDbDatabaseBackupProvider>(),
            ServiceDescriptor.Singleton<IDatabaseBackupProvider, RedisDatabaseBackupProvider>(),
        ]);
        // The resolver is built on first request, so it sees every provider registered by then,
        // including any added after this call.
        services.TryAddSingleton<IDatabaseProviderResolver, DatabaseProviderResolver>();
        services.TryAddSingleton<IDatabaseCoverageChecker, DatabaseCoverageChecker>();

        // Storage targets follow the same pattern: each IStorageProvider implementation is
        // registered once, however often this method runs.
        services.TryAddEnumerable(
        [
            ServiceDescriptor.Singleton<IStorageProvider, LocalFileSystemStorageProvider>(),
            ServiceDescriptor.Singleton<IStorageProvider, NetworkShareStorageProvider>(),
            ServiceDescriptor.Singleton<IStorageProvider, S3CompatibleStorageProvider>(),
            ServiceDescriptor.Singleton<IStorageProvider, AzureBlobStorageProvider>(),
            ServiceDescriptor.Singleton<IStorageProvider, OneDriveStorageProvider>(),
            ServiceDescriptor.Singleton<IStorageProvider, GoogleDriveStorageProvider>(),
        ]);
        services.TryAddSingleton<IStorageProviderResolver, StorageProviderResolver>();
        services.TryAddSingleton<IStorageProviderCapabilityRegistry, StorageProviderCapabilityRegistry>();
        return services;
    }
}
