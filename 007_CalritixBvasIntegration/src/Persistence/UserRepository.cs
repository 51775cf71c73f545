/*
 * Stores and checks user accounts in the SQL Server table dbo.Users. Each query runs on a
 * connection opened from the factory inside the method and disposed when it returns. Passwords are
 * kept as BCrypt hashes, and user names match case-insensitively because LOWER is applied to both
 * sides. Password reset takes two calls: RequestPasswordResetAsync saves a SHA-256 hash of a
 * six-digit code with a 15-minute expiry and emails the code, then CompletePasswordResetAsync
 * checks the code under a row lock, counts failed tries and replaces the hash. Map depends on the
 * column order of the full SELECT statements.
 */
using Microsoft.Data.SqlClient;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Calritix.Bvas.Core.Interfaces.Settings;

namespace Calritix.Bvas.Integration.Persistence;

using System.Security.Cryptography;
using System.Text;
using Calritix.Platform.Common.Email;

/// <summary>
/// Holds no state between calls apart from the three injected services, so every method stands on
/// its own.
/// </summary>
public sealed class UserRepository : IUserRepository
{
    private readonly IApplicationDbConnectionFactory _connectionFactory;
    /// <summary>
    /// Read again on each reset email, so SMTP changes take effect without rebuilding the
    /// repository.
    /// </summary>
    private readonly IApplicationSettingsStore _settingsStore;
    private readonly IEmailSender _emailSender;

    public UserRepository(IApplicationDbConnectionFactory connectionFactory, IApplicationSettingsStore settingsStore, IEmailSender emailSender)
    {
        _connectionFactory = connectionFactory;
        _settingsStore = settingsStore;
        _emailSender = emailSender;
    }

    /// <summary>
    /// Counts only rows with IsActive = 1. SQL COUNT returns int, which is why the boxed result can
    /// be cast straight to int.
    /// </summary>
    public async Task<int> GetUserCountAsync()
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand("SELECT COUNT(1) FROM dbo.Users WHERE IsActive = 1", connection);
        var result = await command.ExecuteScalarAsync();
        return (int)result!;
    }

    /// <summary>
    /// Returns null for an unknown name, an inactive account or a wrong password alike, so callers
    /// cannot tell which one failed. Only the first matching row is read.
    /// </summary>
    public async Task<User?> AuthenticateAsync(string userName, string password)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand(
            "SELECT Id, UserName, PasswordHash, IsActive, IsAdmin, CreatedAtUtc, Email FROM dbo.Users WHERE LOWER(UserName) = LOWER(@UserName)",
            connection);
        command.Parameters.AddWithValue("@UserName", userName);
        await using var reader = await command.ExecuteReaderAsync();
        if (!await reader.ReadAsync())
        {
            return null;
        }

        var user = Map(reader);
        if (!user.IsActive)
        {
            return null;
        }

        // BCrypt.Verify hashes the candidate again with the salt and cost stored inside
        // PasswordHash and compares the two results.
        return BCrypt.Net.BCrypt.Verify(password, user.PasswordHash) ? user : null;
    }

    /// <summary>
    /// Runs the same lookup as AuthenticateAsync but skips the active and password checks, so
    /// inactive users are returned too.
    /// </summary>
    public async Task<User?> FindByUserNameAsync(string userName)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand(
            "SELECT Id, UserName, PasswordHash, IsActive, IsAdmin, CreatedAtUtc, Email FROM dbo.Users WHERE LOWER(UserName) = LOWER(@UserName)",
            connection);
        command.Parameters.AddWithValue("@UserName", userName);
        await using var reader = await command.ExecuteReaderAsync();
        return await reader.ReadAsync() ? Map(reader) : null;
    }

    /// <summary>
    /// The duplicate check ignores case, so "Admin" is rejected when "admin" already exists, and an
    /// InvalidOperationException is thrown instead of inserting.
    /// </summary>
    public async Task<User> CreateUserAsync(string userName, string password, bool isAdmin = false)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();

        await using (var checkCommand = new SqlCommand(
            "SELECT COUNT(1) FROM dbo.Users WHERE LOWER(UserName) = LOWER(@UserName)", connection))
        {
            checkCommand.Parameters.AddWithValue("@UserName", userName);
            var existingCount = (int)(await checkCommand.ExecuteScalarAsync())!;
            if (existingCount > 0)
            {
                throw new InvalidOperationException($"'{userName}' kullanıcı adı zaten kullanılıyor.");
            }
        }

        var createdAtUtc = DateTime.UtcNow;
        // OUTPUT INSERTED.Id returns the generated key as the scalar result. The Email column is
        // not part of the insert.
        await using var command = new SqlCommand(
            """
            INSERT INTO dbo.Users (UserName, PasswordHash, IsActive, IsAdmin, CreatedAtUtc)
            OUTPUT INSERTED.Id
            VALUES (@UserName, @PasswordHash, 1, @IsAdmin, @CreatedAtUtc)
            """, connection);
        command.Parameters.AddWithValue("@UserName", userName);
        command.Parameters.AddWithValue("@PasswordHash", BCrypt.Net.BCrypt.HashPassword(password));
        command.Parameters.AddWithValue("@IsAdmin", isAdmin);
        command.Parameters.AddWithValue("@CreatedAtUtc", createdAtUtc);
        var newId = (int)(await command.ExecuteScalarAsync())!;

        // The returned object is built locally rather than read back from the table, so
        // PasswordHash and Email stay unset on it.
        return new User
        {
            Id = newId,
            UserName = userName,
            IsActive = true,
            IsAdmin = isAdmin,
            CreatedAtUtc = createdAtUtc
        };
    }

    /// <summary>
    /// Checks the current password through AuthenticateAsync first, so an inactive account or a
    /// wrong password returns false and nothing is written. The update then runs on a second
    /// connection.
    /// </summary>
    public async Task<bool> ChangePasswordAsync(string userName, string currentPassword, string newPassword)
    {
        var user = await AuthenticateAsync(userName, currentPassword);
        if (user is null)
        {
            return false;
        }

        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand(
            "UPDATE dbo.Users SET PasswordHash = @PasswordHash WHERE LOWER(UserName) = LOWER(@UserName)",
            connection);
        command.Parameters.AddWithValue("@UserName", userName);
        command.Parameters.AddWithValue("@PasswordHash", BCrypt.Net.BCrypt.HashPassword(newPassword));
        await command.ExecuteNonQueryAsync();
        return true;
    }

    /// <summary>
    /// Includes inactive users and is sorted by UserName. It returns an empty list when the table
    /// is empty.
    /// </summary>
    public async Task<IReadOnlyList<User>> GetAllUsersAsync()
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand(
            "SELECT Id, UserName, PasswordHash, IsActive, IsAdmin, CreatedAtUtc, Email FROM dbo.Users ORDER BY UserName",
            connection);
        await using var reader = await command.ExecuteReaderAsync();
        var users = new List<User>();
        while (await reader.ReadAsync())
        {
            users.Add(Map(reader));
        }

        return users;
    }

    /// <summary>
    /// Writes only IsActive, IsAdmin and Email. UserName and PasswordHash are left as they are, and
    /// an Id with no row updates nothing.
    /// </summary>
    public async Task UpdateAsync(User user)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand(
            "UPDATE dbo.Users SET IsActive = @IsActive, IsAdmin = @IsAdmin, Email = @Email WHERE Id = @Id",
            connection);
        command.Parameters.AddWithValue("@Id", user.Id);
        command.Parameters.AddWithValue("@IsActive", user.IsActive);
        command.Parameters.AddWithValue("@IsAdmin", user.IsAdmin);
        // Through NormalizeEmail, a blank or whitespace-only address is stored as NULL rather than
        // as an empty string.
        command.Parameters.AddWithValue("@Email", (object?)NormalizeEmail(user.Email) ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    public async Task UpdateEmailAsync(int userId, string? email)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand(
            "UPDATE dbo.Users SET Email = @Email WHERE Id = @Id",
            connection);
        command.Parameters.AddWithValue("@Id", userId);
        command.Parameters.AddWithValue("@Email", (object?)NormalizeEmail(email) ?? DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns true in every case: unknown name, inactive account, no email, or code sent. The
    /// result therefore never shows whether the account exists.
    /// </summary>
    public async Task<bool> RequestPasswordResetAsync(string userName)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();

        int? userId = null;
        var active = false;
        string? email = null;
        await using (var readCommand = new SqlCommand(
                         "SELECT Id, Email, IsActive FROM dbo.Users WHERE LOWER(UserName) = LOWER(@UserName)",
                         connection))
        {
            readCommand.Parameters.AddWithValue("@UserName", userName);
            await using var reader = await readCommand.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                return true;
            }

            userId = reader.GetInt32(0);
            email = reader.IsDBNull(1) ? null : reader.GetString(1);
            active = reader.GetBoolean(2);
        }

        // A reset cannot be delivered without an email address, so the method returns here before
        // any code is stored.
        if (!active || string.IsNullOrWhiteSpace(email))
        {
            return true;
        }

        // The upper bound of GetInt32 is exclusive, so the code falls between 100000 and 999998
        // and always has six digits.
        var code = RandomNumberGenerator.GetInt32(100000, 999999).ToString();
        var expiresUtc = DateTime.UtcNow.AddMinutes(15);

        // Replaces any earlier code and sets the attempt counter back to 0, so only the newest
        // code can succeed.
        await using var updateCommand = new SqlCommand(
            """
            UPDATE dbo.Users
            SET ResetCodeHash = @ResetCodeHash, ResetCodeExpiresUtc = @ResetCodeExpiresUtc, ResetCodeAttempts = 0
            WHERE Id = @Id
            """,
            connection);
        updateCommand.Parameters.AddWithValue("@Id", userId!.Value);
        // Only the hash is stored. The plain code exists only in memory and in the email.
        updateCommand.Parameters.AddWithValue("@ResetCodeHash", HashResetCode(code));
        updateCommand.Parameters.AddWithValue("@ResetCodeExpiresUtc", expiresUtc);
        await updateCommand.ExecuteNonQueryAsync();

        // Runs after the code is saved. The mail errors it catches are swallowed, so the method
        // still returns true.
        await TrySendResetCodeEmailAsync(email, code);
        return true;
    }

    /// <summary>
    /// The transaction and UPDLOCK make two completions for the same user run one after the other,
    /// so neither can lose the other's attempt increment.
    /// </summary>
    public async Task<PasswordResetResult> CompletePasswordResetAsync(string userName, string code, string newPassword)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var transaction = connection.BeginTransaction();

        int? userId = null;
        string? resetCodeHash = null;
        DateTime? expiresUtc = null;
        var attempts = 0;

        await using (var readCommand = new SqlCommand(
                         """
                         SELECT Id, ResetCodeHash, ResetCodeExpiresUtc, ResetCodeAttempts
                         FROM dbo.Users WITH (UPDLOCK)
                         WHERE LOWER(UserName) = LOWER(@UserName)
                         """,
                         connection, transaction))
        {
            readCommand.Parameters.AddWithValue("@UserName", userName);
            await using var reader = await readCommand.ExecuteReaderAsync();
            if (!await reader.ReadAsync())
            {
                // Uses the same message as a wrong code. Returning here without a commit lets
                // disposal roll back the transaction.
                return PasswordResetResult.Fail("Kod hatalı veya süresi dolmuş.");
            }

            userId = reader.GetInt32(0);
            resetCodeHash = reader.IsDBNull(1) ? null : reader.GetString(1);
            expiresUtc = reader.IsDBNull(2) ? null : reader.GetDateTime(2);
            attempts = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
        }

        // Fails on a missing code, an expired code, five or more recorded attempts, or a hash that
        // does not match. For example, once attempts reaches 5, even the correct code is refused
        // until a new request sets the counter back to 0.
        if (resetCodeHash is null || expiresUtc is null || expiresUtc <= DateTime.UtcNow || attempts >= 5 || HashResetCode(code) != resetCodeHash)
        {
            // ISNULL treats the NULL left by an earlier successful reset as 0. The increment is
            // committed before returning so the failure counts.
            await using var attemptsCommand = new SqlCommand(
                """
                UPDATE dbo.Users
                SET ResetCodeAttempts = ISNULL(ResetCodeAttempts, 0) + 1
                WHERE Id = @Id
                """,
                connection, transaction);
            attemptsCommand.Parameters.AddWithValue("@Id", userId!.Value);
            await attemptsCommand.ExecuteNonQueryAsync();
            await transaction.CommitAsync();

            return PasswordResetResult.Fail("Kod hatalı veya süresi dolmuş.");
        }

        // Clearing all three reset columns in the same update as the new hash makes a code usable
        // only once.
        await using var command = new SqlCommand(
            """
            UPDATE dbo.Users
            SET PasswordHash = @PasswordHash, ResetCodeHash = NULL, ResetCodeExpiresUtc = NULL, ResetCodeAttempts = NULL
            WHERE Id = @Id
            """,
            connection, transaction);
        command.Parameters.AddWithValue("@Id", userId!.Value);
        command.Parameters.AddWithValue("@PasswordHash", BCrypt.Net.BCrypt.HashPassword(newPassword));
        await command.ExecuteNonQueryAsync();
        await transaction.CommitAsync();

        return PasswordResetResult.Ok();
    }


    /// <summary>
    /// Sets a new password without checking the old one. An unknown Id changes nothing.
    /// </summary>
    public async Task ResetPasswordAsync(int userId, string newPassword)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand(
            "UPDATE dbo.Users SET PasswordHash = @PasswordHash WHERE Id = @Id",
            connection);
        command.Parameters.AddWithValue("@Id", userId);
        command.Parameters.AddWithValue("@PasswordHash", BCrypt.Net.BCrypt.HashPassword(newPassword));
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Removes the row for good. An unknown Id changes nothing and raises no error.
    /// </summary>
    public async Task DeleteUserAsync(int userId)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync();
        await using var command = new SqlCommand("DELETE FROM dbo.Users WHERE Id = @Id", connection);
        command.Parameters.AddWithValue("@Id", userId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Column positions must match the SELECT lists. UserName and PasswordHash are read with
    /// GetString, so a NULL in them would throw, while Email may be NULL.
    /// </summary>
    private static User Map(SqlDataReader reader) => new()
    {
        Id = reader.GetInt32(0),
        UserName = reader.GetString(1),
        PasswordHash = reader.GetString(2),
        IsActive = reader.GetBoolean(3),
        IsAdmin = reader.GetBoolean(4),
        CreatedAtUtc = reader.GetDateTime(5),
        Email = reader.IsDBNull(6) ? null : reader.GetString(6)
    };

    private static string? NormalizeEmail(string? email)
    {
        var trimmed = email?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    /// <summary>
    /// Produces an uppercase hex SHA-256 of the code's UTF-8 bytes. The reset check compares this
    /// string exactly, so both sides must use this method.
    /// </summary>
    private static string HashResetCode(string code)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(code)));

    /// <summary>
    /// Returns without sending anything when the SMTP host or sender address is not configured.
    /// </summary>
    private async Task TrySendResetCodeEmailAsync(string toEmail, string code)
    {
        var settings = _settingsStore.Read();
        if (string.IsNullOrWhiteSpace(settings.ActivationSmtpHost) ||
            string.IsNullOrWhiteSpace(settings.ActivationSmtpFrom))
        {
            return;
        }

        var options = new EmailOptions
        {
            IsEnabled = true,
            FromAddress = settings.ActivationSmtpFrom,
            FromDisplayName = "Calritix BVAS",
            Smtp = new SmtpEmailSettings
            {
                Host = settings.ActivationSmtpHost,
                Port = settings.ActivationSmtpPort,
                SecurityMode = settings.ActivationSmtpPort == 465
                    ? EmailSecurityMode.SslOnConnect
                    : settings.ActivationSmtpUseSsl
                        ? EmailSecurityMode.StartTls
                        : EmailSecurityMode.None,
                AuthenticationMode = string.IsNullOrWhiteSpace(settings.ActivationSmtpUsername)
                    ? EmailAuthenticationMode.None
                    : EmailAuthenticationMode.Password,
                UserName = settings.ActivationSmtpUsername,
                Password = settings.ActivationSmtpPassword
            }
        };

        var message = new EmailMessage
        {
            Subject = "Calritix BVAS - Parola Sıfırlama Kodu",
            Body = ActivationEmailTemplates.BuildPasswordResetCodeHtml(code, "Calritix BVAS"),
            IsBodyHtml = true,
            Recipients = [new EmailRecipient(toEmail)]
        };

        // Only the four listed exception types are caught. Any other exception from the sender
        // reaches the caller of RequestPasswordResetAsync after the code has already been stored.
        try
        {
            await _emailSender.SendAsync(options, message);
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or TimeoutException or OperationCanceledException)
        {
            // Ignore mail errors to avoid breaking the reset-request flow.
        }
    }
}
