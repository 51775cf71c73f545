/*
 * Authenticates users against USERTABLE in the configured Kestakip database, counts active users
 * and inserts an administrator row. When SQL mode is selected, LoginAsync first probes the ERP
 * database. It then looks up the user, checks the active flag and the password through
 * PasswordHashing, and afterwards stores a bcrypt hash in place of a matched plain-text password.
 * Every method builds its own connection from ApplicationSettings with
 * KestakipDatabaseProvisioner. LoginAsync turns all failures into an unsuccessful LoginResult,
 * while the other two methods let exceptions reach the caller.
 */
using Calritix.Ded.Domain.Erp;
using Calritix.Ded.Domain.Settings;
using Calritix.Ded.Infrastructure.Persistence;
using Microsoft.Data.SqlClient;
using System.Text;

namespace Calritix.Ded.Desktop.Security;

public sealed class LegacyDatabaseLoginService
{
    public async Task<LoginResult> LoginAsync(ApplicationSettings settings, string userName, string password, CancellationToken cancellationToken = default)
    {
        // Blank input is rejected before any database work, so no connection is opened.
        if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
        {
            return new LoginResult(false, "Kullanıcı adı ve şifre zorunludur.");
        }

        try
        {
            // An unreachable ERP database throws here, and the catch blocks below turn it into a
            // failed login even when the credentials are valid.
            await VerifyErpConnectionAsync(settings, cancellationToken);

            var connectionString = KestakipDatabaseProvisioner.BuildConnectionString(
                settings.ServerName,
                settings.KestakipPort,
                settings.KestakipDatabaseName,
                settings.SqlUserName,
                settings.SqlPassword,
                settings.UseIntegratedSecurity,
                settings.TrustServerCertificate,
                settings.Encrypt,
                settings.KestakipProvider);

            await using var connection = new SqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);

            string resolvedUserName;
            bool isAdmin;
            string? email;
            string? upgradedHash;

            using (var command = connection.CreateCommand())
            {
                command.CommandText = """
                                      select top 1 ID, UsersName, UserPassword, Aktif, Yetki5, Email
                                      from dbo.USERTABLE
                                      where UsersName = @userName
                                      """;
                // The name is trimmed, so ' admin ' and 'admin' find the same row; the update
                // below uses the same trimmed value.
                command.Parameters.AddWithValue("@userName", userName.Trim());
                await using var reader = await command.ExecuteReaderAsync(cancellationToken);

                if (!await reader.ReadAsync(cancellationToken))
                {
                    // An unknown user gets the same message as a wrong password.
                    return new LoginResult(false, "Kullanıcı adı veya şifre hatalı.");
                }

                // A NULL Aktif counts as active, which matches the count in GetUserCountAsync.
                var aktif = true;
                var aktifOrdinal = reader.GetOrdinal("Aktif");
                if (!reader.IsDBNull(aktifOrdinal))
                {
                    aktif = Convert.ToBoolean(reader.GetValue(aktifOrdinal));
                }

                if (!aktif)
                {
                    return new LoginResult(false, "Kullanıcı pasif durumda.");
                }

                var storedPassword = reader["UserPassword"]?.ToString();
                // When a plain-text stored password matches, Verify also returns a new hash in
                // upgradedHash; for bcrypt rows it stays null.
                if (!PasswordHashing.Verify(storedPassword, password, out upgradedHash))
                {
                    return new LoginResult(false, "Kullanıcı adı veya şifre hatalı.");
                }

                isAdmin = false;
                var yetki5Ordinal = reader.GetOrdinal("Yetki5");
                // A NULL Yetki5 means a non-admin user, and any value that Convert.ToBoolean
                // treats as true, such as 1, grants admin.
                if (!reader.IsDBNull(yetki5Ordinal))
                {
                    isAdmin = Convert.ToBoolean(reader.GetValue(yetki5Ordinal));
                }

                var emailOrdinal = reader.GetOrdinal("Email");
                email = reader.IsDBNull(emailOrdinal) ? null : reader.GetString(emailOrdinal);
                resolvedUserName = reader["UsersName"].ToString()!;
            }

            // The update runs only after the reader's using block has disposed it, because a
            // SqlConnection without multiple active result sets cannot run a second command while
            // a reader is open.
            if (upgradedHash != null)
            {
                try
                {
                    await using var updateCommand = connection.CreateCommand();
                    updateCommand.CommandText = "update dbo.USERTABLE set UserPassword = @hash where UsersName = @userName";
                    updateCommand.Parameters.AddWithValue("@hash", upgradedHash);
                    updateCommand.Parameters.AddWithValue("@userName", userName.Trim());
                    await updateCommand.ExecuteNonQueryAsync(cancellationToken);
                }
                catch
                {
                    // Hash'in yazılamaması girişi engellemez; bir sonraki giriş yine düz metin karşılaştırmasıyla
                    // geçer ve yükseltmeyi yeniden dener.
                }
            }

            return new LoginResult(true, "Giriş başarılı.", resolvedUserName, isAdmin, email);
        }
        catch (SqlException sqlException)
        {
            // SQL errors, including failed connections to either database, are reported with the
            // server's message.
            return new LoginResult(false, $"Veritabanı bağlantısı kurulamadı: {sqlException.Message}");
        }
        catch (Exception exception)
        {
            // Any other exception, including cancellation, also becomes a failed result rather
            // than being thrown.
            return new LoginResult(false, $"Giriş sırasında hata oluştu: {exception.Message}");
        }
    }

    private static async Task VerifyErpConnectionAsync(ApplicationSettings settings, CancellationToken cancellationToken)
    {
        // WebService modunda ERP verisi API'den gelir; SQL ERP bağlantısı test edilmez.
        if (settings.ErpConnectionMode == ErpConnectionMode.WebService)
        {
            return;
        }

        // Only opening the connection and running a trivial query is checked. The result is
        // discarded, and any failure reaches LoginAsync as an exception.
        var erpConnectionString = KestakipDatabaseProvisioner.BuildErpConnectionString(
            settings.SqlErp.ServerName,
            settings.SqlErp.Port,
            settings.SqlErp.DatabaseName,
            settings.SqlErp.UserName,
            settings.SqlErp.Password,
            settings.SqlErp.UseIntegratedSecurity,
            settings.SqlErp.TrustServerCertificate,
            settings.SqlErp.Encrypt);

        await using var erpConnection = new SqlConnection(erpConnectionString);
        await erpConnection.OpenAsync(cancellationToken);
        await using var erpCommand = erpConnection.CreateCommand();
        erpCommand.CommandText = "select 1";
        await erpCommand.ExecuteScalarAsync(cancellationToken);
    }

    /// <summary>
    /// Counts rows whose Aktif is 1 or NULL, the same rows LoginAsync treats as active. Connection
    /// or query errors propagate to the caller.
    /// </summary>
    public async Task<int> GetUserCountAsync(ApplicationSettings settings, CancellationToken cancellationToken = default)
    {
        var connectionString = KestakipDatabaseProvisioner.BuildConnectionString(
            settings.ServerName,
            settings.KestakipPort,
            settings.KestakipDatabaseName,
            settings.SqlUserName,
            settings.SqlPassword,
            settings.UseIntegratedSecurity,
            settings.TrustServerCertificate,
            settings.Encrypt,
            settings.KestakipProvider);

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT COUNT(*) FROM dbo.USERTABLE WHERE Aktif = 1 OR Aktif IS NULL";
        var result = await command.ExecuteScalarAsync(cancellationToken);
        // COUNT(*) yields a single integer, which Convert.ToInt32 converts; an empty table gives
        // 0.
        return Convert.ToInt32(result);
    }

    /// <summary>
    /// Inserts a user with all three operation permissions and Yetki5 set, so LoginAsync will
    /// report that user as an administrator. The password is trimmed and bcrypt-hashed, so the
    /// stored row never goes through the plain-text upgrade path.
    /// </summary>
    public async Task CreateAdminUserAsync(ApplicationSettings settings, string userName, string password, CancellationToken cancellationToken = default)
    {
        var connectionString = KestakipDatabaseProvisioner.BuildConnectionString(
            settings.ServerName,
            settings.KestakipPort,
            settings.KestakipDatabaseName,
            settings.SqlUserName,
            settings.SqlPassword,
            settings.UseIntegratedSecurity,
            settings.TrustServerCertificate,
            settings.Encrypt,
            settings.KestakipProvider);

        await using var connection = new SqlConnection(connectionString);
        await connection.OpenAsync(cancellationToken);
        await using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO dbo.USERTABLE
                (UsersName, UserPassword, YetkiDosyIslemleri, YetkiHesaplamaIslemleri,
                 YetkiTanimlamaIslemleri, Yetki5, Aktif)
            VALUES
                (@userName, @password, 1, 1, 1, 1, 1)
            """;
        command.Parameters.AddWithValue("@userName", userName.Trim());
        command.Parameters.AddWithValue("@password", PasswordHashing.Hash(password.Trim()));
        await command.ExecuteNonQueryAsync(cancellationToken);
    }
}
