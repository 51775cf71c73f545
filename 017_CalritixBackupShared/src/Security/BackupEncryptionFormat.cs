using System.ComponentModel.DataAnnotations;

namespace Calritix.Backup.Shared.Security;

public enum BackupEncryptionFormat
{
    [Display(Name = "Chrono Backup (.cbenc)")]
    CbEnc,
    [Display(Name = "AES şifreli ZIP")]
    ZipAes
}

/// <summary>Raised when an encrypted backup is opened with a missing or wrong password.</summary>
public sealed class BackupPasswordException : Exception
{
    public BackupPasswordException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
