/*
 * Settings for one database source: the engine, how to connect, which databases to back up, and
 * whether the output is compressed or encrypted. Each engine member carries a Display name for the
 * UI. Members take implicit positional values, so inserting one renumbers every member after it.
 */
using System.ComponentModel.DataAnnotations;

namespace Calritix.Backup.Shared.Databases;

public enum DatabaseProviderKind
{
    [Display(Name = "SQL Server")]
    SqlServer,
    [Display(Name = "PostgreSQL")]
    PostgreSql,
    [Display(Name = "MySQL / MariaDB")]
    MySql,
    [Display(Name = "Oracle")]
    Oracle,
    [Display(Name = "IBM Db2")]
    Db2,
    [Display(Name = "Firebird")]
    Firebird,
    [Display(Name = "MongoDB")]
    MongoDb,
    [Display(Name = "Redis")]
    Redis,
    [Display(Name = "MySQL (my.cnf)")]
    MyCnf
}

public sealed class DatabaseSourceOptions
{
    public string Id { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public bool IsEnabled { get; set; } = true;

    public DatabaseProviderKind Provider { get; set; }

    /// <summary>
    /// 3600 seconds is one hour.
    /// </summary>
    public int BackupCommandTimeoutSeconds { get; set; } = 3600;

    public DatabaseConnectionOptions Connection { get; set; } = new();

    /// <summary>Folder the database server writes its backup file to and the service reads it from (SQL Server).</summary>
    public string? SharedBackupPath { get; set; }

    public bool Compress { get; set; } = true;

    public bool Encrypt { get; set; }
}

public sealed class DatabaseConnectionOptions
{
    public string Host { get; set; } = string.Empty;

    /// <summary>
    /// Null leaves the port unset here; any engine default is chosen by the code that builds the
    /// connection.
    /// </summary>
    public int? Port { get; set; }

    public string UserName { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public bool UseIntegratedSecurity { get; set; }

    public bool EncryptConnection { get; set; }

    public bool TrustServerCertificate { get; set; }

    /// <summary>
    /// Empty by default; blanks and duplicates are not checked here.
    /// </summary>
    public List<string> DatabaseNames { get; set; } = new();
}
