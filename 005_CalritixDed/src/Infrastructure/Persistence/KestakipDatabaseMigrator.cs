/*
 * Brings the application's own database schema up to date with DbUp, using SQL scripts embedded in
 * the running assembly. Every public entry point builds a fresh upgrade engine through
 * BuildUpgrader, which picks the DbUp target for the provider and passes each resource name to
 * ScriptFilter. Migrate runs the pending scripts and turns a failed result into an
 * InvalidOperationException that names the failing script. When a SqlException sits in the
 * inner-exception chain, the message also gives its line and batch. IsUpgradeRequired and
 * GetPendingScripts only inspect the journal and run nothing.
 */
using System.Reflection;
using Calritix.Ded.Domain.Erp;
using DbUp;
using DbUp.Engine;
using Microsoft.Data.SqlClient;

namespace Calritix.Ded.Infrastructure.Persistence;

/// <summary>
/// Kestakip'in KENDİ veritabanı (ERP DEĞİL) için şema/migration bakımı, DbUp ile.
/// Migration script'leri derlemeye gömülü kaynaklardan okunur.
/// </summary>
public static class KestakipDatabaseMigrator
{
    /// <summary>
    /// Henüz uygulanmamış migrationları çalıştırır. İdempotenttir: zaten
    /// uygulanmış script'i yeniden işlemez (DbUp journal tablosu).
    /// </summary>
    public static void Migrate(string connectionString, KestakipDbProvider provider)
    {
        // The engine is rebuilt on every call, so this class keeps no state between calls and
        // always uses the connection string and provider passed in.
        var result = BuildUpgrader(connectionString, provider).PerformUpgrade();

        if (!result.Successful)
        {
            // When no failing script is reported, detail stays empty and the message carries only
            // the error text.
            var scriptInfo = result.ErrorScript?.Name;
            var detail = scriptInfo is null ? string.Empty : $" (script: {scriptInfo})";

            // Satır/batch bilgisi zincirdeki SqlException'dan okunur.
            var innerSql = FindSqlException(result.Error);
            if (innerSql is not null)
            {
                // For example, a SqlException with LineNumber 12 and an empty Procedure adds "
                // [satir 12]"; a non-empty Procedure is appended after the line number.
                var lineInfo = !string.IsNullOrEmpty(innerSql.Procedure)
                    ? $" [satir {innerSql.LineNumber}, batch icinde: {innerSql.Procedure}]"
                    : $" [satir {innerSql.LineNumber}]";
                detail += lineInfo;
            }

            // The DbUp error is kept as InnerException, so callers still see the full chain behind
            // the summarised message.
            throw new InvalidOperationException($"Kestakip veritabanı migration hatası{detail}: {result.Error?.Message}", result.Error);
        }
    }

    /// <summary>
    /// Exception zincirinde (InnerException'lar boyunca) ilk SqlException'ı bulur.
    /// </summary>
    private static Microsoft.Data.SqlClient.SqlException? FindSqlException(Exception? ex)
    {
        var current = ex;
        // Walks InnerException links from the outer exception inward and returns the first
        // SqlException found; a null input or a chain without one yields null.
        while (current is not null)
        {
            if (current is Microsoft.Data.SqlClient.SqlException sqlEx) return sqlEx;
            current = current.InnerException;
        }

        return null;
    }

    public static bool IsUpgradeRequired(string connectionString, KestakipDbProvider provider)
        => BuildUpgrader(connectionString, provider).IsUpgradeRequired();

    /// <summary>Henüz uygulanmamış migration'ların adlarını döner.</summary>
    public static IReadOnlyList<string> GetPendingScripts(string connectionString, KestakipDbProvider provider)
        => BuildUpgrader(connectionString, provider).GetScriptsToExecute().Select(s => s.Name).ToList();

    private static UpgradeEngine BuildUpgrader(string connectionString, KestakipDbProvider provider)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The lambdas capture the provider chosen here, so ScriptFilter judges every resource name
        // against that single provider.
        static bool Filter(string name, KestakipDbProvider p) => ScriptFilter(name, p);

        // Only the MSSQL branch names its journal table (dbo.SchemaVersions); MySQL and PostgreSQL
        // keep DbUp's default journal. Each script gets its own transaction. LogToNowhere silences
        // DbUp output, so failures surface only through Migrate's exception.
        return provider switch
        {
            KestakipDbProvider.MSSQL => DeployChanges.To
                .SqlDatabase(connectionString)
                .WithScriptsEmbeddedInAssembly(assembly, name => Filter(name, provider))
                .WithTransactionPerScript()
                .JournalToSqlTable("dbo", "SchemaVersions")
                .LogToNowhere()
                .Build(),

            KestakipDbProvider.MySQL => DeployChanges.To
                .MySqlDatabase(connectionString)
                .WithScriptsEmbeddedInAssembly(assembly, name => Filter(name, provider))
                .WithTransactionPerScript()
                .LogToNowhere()
                .Build(),

            KestakipDbProvider.PostgreSQL => DeployChanges.To
                .PostgresqlDatabase(connectionString)
                .WithScriptsEmbeddedInAssembly(assembly, name => Filter(name, provider))
                .WithTransactionPerScript()
                .LogToNowhere()
                .Build(),

            _ => throw new NotSupportedException($"Desteklenmeyen provider: {provider}"),
        };
    }

    /// <summary>
    /// Provider-özel script seçimi (ör. *_mysql.sql sadece MySql için).
    /// </summary>
    internal static bool ScriptFilter(string name, KestakipDbProvider provider)
    {
        // Both checks ignore case, and "Migrations" may appear anywhere in the resource name, so a
        // folder segment of that name is enough.
        if (!name.Contains("Migrations", StringComparison.OrdinalIgnoreCase)) return false;
        if (!name.EndsWith(".sql", StringComparison.OrdinalIgnoreCase)) return false;

        bool isMysqlVariant = name.Contains("_mysql", StringComparison.OrdinalIgnoreCase);
        bool isPostgresVariant = name.Contains("_postgresql", StringComparison.OrdinalIgnoreCase);

        // Example: Migrations.V001_init.sql goes only to MSSQL, V001_init_mysql.sql only to MySQL,
        // and V001_init_postgresql.sql only to PostgreSQL. A name carrying both markers is left
        // out for MSSQL but included for both other providers. Unknown providers get no scripts.
        return provider switch
        {
            KestakipDbProvider.MSSQL => !isMysqlVariant && !isPostgresVariant,
            KestakipDbProvider.MySQL => isMysqlVariant,
            KestakipDbProvider.PostgreSQL => isPostgresVariant,
            _ => false,
        };
    }
}
