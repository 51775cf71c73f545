namespace Calritix.Bvas.Core.Interfaces.Persistence
{
    /// <summary>Admin yeni şifre set etme sonucu (POCO).</summary>
    public sealed record PasswordResetResult(bool Success, string? ErrorMessage)
    {
        /// <summary>
        /// Success always carries a null message.
        /// </summary>
        public static PasswordResetResult Ok() => new(true, null);
        /// <summary>
        /// Failure always carries a message; the parameter is non-nullable.
        /// </summary>
        public static PasswordResetResult Fail(string errorMessage) => new(false, errorMessage);
    }
}
