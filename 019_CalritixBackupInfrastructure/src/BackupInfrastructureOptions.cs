using Calritix.Platform.Common.Paths;

namespace Calritix.Backup.Infrastructure;

/// <summary>Where the service keeps its files; tests point these at temporary folders.</summary>
public sealed class BackupInfrastructureOptions
{
    /// <summary>Environment variable that moves the data root elsewhere.</summary>
    public const string DataRootVariable = "CALRITIX_BACKUP_DATA_ROOT";

    public string DataRoot { get; set; } = Environment.GetEnvironmentVariable(DataRootVariable) is { Length: > 0 } root
        ? root
        : CalritixAppPaths.GetServicePersistentDataRoot("Backup");

    /// <summary>Key folder of <see cref="Calritix.Platform.Common.Security.LocalSecretProtector"/>; null uses its default.</summary>
    public string? SecretKeyDirectory { get; set; }

    public string ConfigurationFilePath => Path.Combine(DataRoot, "backup-settings.enc");
}
