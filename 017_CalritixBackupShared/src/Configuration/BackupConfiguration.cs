/*
 * Holds the whole backup service configuration as one object graph. It contains the job, database
 * source, file source and storage target lists, their defaults, and the scheduling, security,
 * encryption, ransomware protection and e-mail, SMS and WhatsApp settings. Every list and nested
 * options object is created with the instance, so a new configuration has empty lists and default
 * objects rather than nulls.
 */
using Calritix.Platform.Common.Email;
using Calritix.Platform.Common.Sms;
using Calritix.Platform.Common.WhatsApp;

namespace Calritix.Backup.Shared.Configuration;

/// <summary>
/// Yedekleme servisinin tüm ayarları; backup-settings.enc içinde şifreli olarak saklanır.
/// </summary>
public sealed class BackupConfiguration
{
    public List<BackupJobOptions> Jobs { get; set; } = new();

    public List<Databases.DatabaseSourceOptions> DatabaseSources { get; set; } = new();

    public List<FileSystemSourceOptions> FileSystemSources { get; set; } = new();

    public List<StorageTargetOptions> StorageTargets { get; set; } = new();

    public BackupJobDefaultsOptions JobDefaults { get; set; } = new();

    public FileSourceDefaultsOptions FileSourceDefaults { get; set; } = new();

    public StorageTargetDefaultsOptions StorageTargetDefaults { get; set; } = new();

    public SchedulingOptions Scheduling { get; set; } = new();

    public SecurityOptions Security { get; set; } = new();

    public EncryptionOptions Encryption { get; set; } = new();

    public RansomwareProtectionOptions RansomwareProtection { get; set; } = new();

    public EmailOptions Email { get; set; } = new();

    public SmsOptions Sms { get; set; } = new();

    public WhatsAppOptions WhatsApp { get; set; } = new();
}

public sealed class SchedulingOptions
{
    /// <summary>
    /// Defaults to false.
    /// </summary>
    public bool RunMissedScheduleOnServiceStart { get; set; }
}

public sealed class SecurityOptions
{
    /// <summary>
    /// Two independent password settings, one for explorer access and one for downloads, each with
    /// its own hash, salt and iteration count.
    /// </summary>
    public SecurityPasswordOptions ExplorerAccess { get; set; } = new();

    public SecurityPasswordOptions Download { get; set; } = new();
}

/// <summary>
/// A password stored only as a salted PBKDF2 hash; an empty instance means "no password".
/// </summary>
public sealed class SecurityPasswordOptions
{
    public string Hash { get; set; } = string.Empty;

    public string Salt { get; set; } = string.Empty;

    /// <summary>
    /// Hash, salt and iteration count start as empty, empty and zero.
    /// </summary>
    public int Iterations { get; set; }
}

public sealed class EncryptionOptions
{
    public string Password { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to the CbEnc format.
    /// </summary>
    public Security.BackupEncryptionFormat Format { get; set; } = Security.BackupEncryptionFormat.CbEnc;
}

public sealed class RansomwareProtectionOptions
{
    public bool ExtensionBlacklistEnabled { get; set; } = true;

    /// <summary>
    /// The default list holds fourteen extensions, each written with its leading dot; a setter call
    /// replaces the whole list.
    /// </summary>
    public List<string> BlacklistedExtensions { get; set; } =
        [".locked", ".encrypted", ".crypt", ".crypted", ".enc", ".locky", ".wncry", ".wnry", ".cerber", ".zepto", ".odin", ".ryuk", ".conti", ".lockbit"];

    public bool ChangeRateAnomalyEnabled { get; set; } = true;

    /// <summary>
    /// Both anomaly thresholds are whole percentages, defaulting to 50 for the change rate and 25
    /// for the suspicious-file ratio.
    /// </summary>
    public int ChangeRateAnomalyThresholdPercent { get; set; } = 50;

    public bool EntropyAnomalyEnabled { get; set; } = true;

    public int EntropySuspiciousFileRatioPercent { get; set; } = 25;

    /// <summary>
    /// All four ransomware checks start enabled.
    /// </summary>
    public bool ScanBeforeRestoreEnabled { get; set; } = true;
}
