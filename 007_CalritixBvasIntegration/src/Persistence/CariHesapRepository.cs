/*
 * Reads and writes one table of account records for each company through hand-written SQL, opening
 * a fresh connection from the injected factory in every method so that no connection or state is
 * shared between calls. Reads go through the shared column list and the ordinal-based mapper, and
 * single-row writes share one parameter helper. The bulk replace deletes a company's rows and
 * inserts the new set inside one transaction. The lookup method builds on the company listing and
 * keys each account by its trimmed account code, ignoring case.
 */
using System.Data.Common;
using Calritix.Bvas.Core.Entities;
using Calritix.Bvas.Core.Interfaces.Persistence;
using Microsoft.Data.SqlClient;

namespace Calritix.Bvas.Integration.Persistence;

/// <summary>
/// Cari Hesaplar (cari hesap defteri) repozitoriyası. Birbaşa SQL ilə
/// <c>dbo.CariHesaplar</c> cədvəlinə müraciət edir.
///
/// Multi-tenancy: cədvəldə CompanyId sütunu var, ona görə siyahı
/// sorğuları <c>WHERE CompanyId = @CompanyId</c> ilə hər şirkət üçün
/// ayrıca süzülür.
///
/// <see cref="ReplaceAllAsync"/> şirkətin bütün cari hesablarını bir
/// tranzaksiya daxilində silib yenidən yazır.
/// </summary>
public sealed class CariHesapRepository : ICariHesapRepository
{
    /// <summary>
    /// Each call asks this factory for a new open connection and disposes it before returning.
    /// </summary>
    private readonly IApplicationDbConnectionFactory _connectionFactory;

    /// <summary>
    /// The column order here must match the ordinals 0 to 9 read in Map, so adding or reordering a
    /// column means changing both places.
    /// </summary>
    private const string SelectColumns = """
        Id, CompanyId, HesapKodu, AdSoyad, TcVergiKimlikNo,
        BankaSubeAdi, Iban, VergiDairesi, IsActive, CreatedAtUtc
        """;

    public CariHesapRepository(IApplicationDbConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Returns an empty list when the company has no rows; ordering by HesapKodu also decides which
    /// row wins in GetLookupByHesapKoduAsync.
    /// </summary>
    public async Task<IReadOnlyList<CariHesap>> GetAllAsync(int companyId, CancellationToken ct = default)
    {
        var result = new List<CariHesap>();
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand(
            $"SELECT {SelectColumns} FROM dbo.CariHesaplar WHERE CompanyId = @CompanyId ORDER BY HesapKodu",
            connection);
        command.Parameters.AddWithValue("@CompanyId", companyId);
        await using var reader = await command.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            result.Add(Map(reader));
        }

        return result;
    }

    /// <summary>
    /// Matches on Id alone, with no company filter, and returns null when no row is read.
    /// </summary>
    public async Task<CariHesap?> GetByIdAsync(int id, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand(
            $"SELECT {SelectColumns} FROM dbo.CariHesaplar WHERE Id = @Id",
            connection);
        command.Parameters.AddWithValue("@Id", id);
        await using var reader = await command.ExecuteReaderAsync(ct);
        return await reader.ReadAsync(ct) ? Map(reader) : null;
    }

    /// <summary>
    /// Sets the passed object's Id from the value returned by OUTPUT INSERTED.Id and returns that
    /// same instance; CreatedAtUtc is stamped here from the server clock rather than taken from the
    /// entity.
    /// </summary>
    public async Task<CariHesap> AddAsync(CariHesap cariHesap, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand(
            """
            INSERT INTO dbo.CariHesaplar
                (CompanyId, HesapKodu, AdSoyad, TcVergiKimlikNo, BankaSubeAdi, Iban, VergiDairesi, IsActive, CreatedAtUtc)
            OUTPUT INSERTED.Id
            VALUES
                (@CompanyId, @HesapKodu, @AdSoyad, @TcVergiKimlikNo, @BankaSubeAdi, @Iban, @VergiDairesi, @IsActive, @CreatedAtUtc)
            """,
            connection);
        AddParameters(command, cariHesap);
        command.Parameters.AddWithValue("@CreatedAtUtc", DateTime.UtcNow);
        cariHesap.Id = (int)(await command.ExecuteScalarAsync(ct))!;
        return cariHesap;
    }

    /// <summary>
    /// CompanyId and CreatedAtUtc are not in the SET list, so they keep their stored values; if no
    /// row has this Id, nothing changes and no error is raised.
    /// </summary>
    public async Task UpdateAsync(CariHesap cariHesap, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand(
            """
            UPDATE dbo.CariHesaplar
            SET HesapKodu = @HesapKodu, AdSoyad = @AdSoyad, TcVergiKimlikNo = @TcVergiKimlikNo,
                BankaSubeAdi = @BankaSubeAdi, Iban = @Iban, VergiDairesi = @VergiDairesi, IsActive = @IsActive
            WHERE Id = @Id
            """,
            connection);
        AddParameters(command, cariHesap);
        command.Parameters.AddWithValue("@Id", cariHesap.Id);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Deleting an Id that does not exist affects zero rows and does not throw.
    /// </summary>
    public async Task DeleteAsync(int id, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        await using var command = new SqlCommand("DELETE FROM dbo.CariHesaplar WHERE Id = @Id", connection);
        command.Parameters.AddWithValue("@Id", id);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// With an empty items list, this removes every row of the company and commits, leaving it with
    /// no accounts.
    /// </summary>
    public async Task ReplaceAllAsync(int companyId, IReadOnlyList<CariHesap> items, CancellationToken ct = default)
    {
        await using var connection = await _connectionFactory.CreateOpenConnectionAsync(ct);
        // Every command below must be given this transaction, because SqlClient refuses to run a
        // command on a connection that has a pending transaction unless the command is enlisted in
        // it.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        try
        {
            // Sadəcə bu firmaya məxsus olanları əvəz edilir; digər
            // firmaların cari hesaplarına dəymirik.
            await using (var deleteCommand = new SqlCommand(
                "DELETE FROM dbo.CariHesaplar WHERE CompanyId = @CompanyId",
                connection,
                transaction))
            {
                deleteCommand.Parameters.AddWithValue("@CompanyId", companyId);
                await deleteCommand.ExecuteNonQueryAsync(ct);
            }

            // Each item is written with the companyId argument and IsActive set to true, so the
            // item's own CompanyId and IsActive are ignored; the generated Ids are not read back
            // into the items.
            foreach (var item in items)
            {
                await using var insertCommand = new SqlCommand(
                    """
                    INSERT INTO dbo.CariHesaplar
                        (CompanyId, HesapKodu, AdSoyad, TcVergiKimlikNo, BankaSubeAdi, Iban, VergiDairesi, IsActive, CreatedAtUtc)
                    VALUES
                        (@CompanyId, @HesapKodu, @AdSoyad, @TcVergiKimlikNo, @BankaSubeAdi, @Iban, @VergiDairesi, @IsActive, @CreatedAtUtc)
                    """,
                    connection,
                    transaction);
                insertCommand.Parameters.AddWithValue("@CompanyId", companyId);
                insertCommand.Parameters.AddWithValue("@HesapKodu", item.HesapKodu);
                insertCommand.Parameters.AddWithValue("@AdSoyad", item.AdSoyad);
                insertCommand.Parameters.AddWithValue("@TcVergiKimlikNo", item.TcVergiKimlikNo);
                insertCommand.Parameters.AddWithValue("@BankaSubeAdi", item.BankaSubeAdi);
                insertCommand.Parameters.AddWithValue("@Iban", item.Iban);
                insertCommand.Parameters.AddWithValue("@VergiDairesi", item.VergiDairesi);
                insertCommand.Parameters.AddWithValue("@IsActive", true);
                insertCommand.Parameters.AddWithValue("@CreatedAtUtc", DateTime.UtcNow);
                await insertCommand.ExecuteNonQueryAsync(ct);
            }

            await transaction.CommitAsync(ct);
        }
        catch
        {
            await transaction.RollbackAsync(ct);
            throw;
        }
    }

    /// <summary>
    /// Keys are trimmed and compared without regard to case, so rows coded "A01 " and "a01" share
    /// one key and only the first row from GetAllAsync's order is kept; codes that are empty or
    /// blank after trimming are skipped.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, CariHesap>> GetLookupByHesapKoduAsync(
        int companyId,
        CancellationToken ct = default)
    {
        var all = await GetAllAsync(companyId, ct);
        var dict = new Dictionary<string, CariHesap>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in all)
        {
            var key = item.HesapKodu.Trim();
            if (key.Length > 0 && !dict.ContainsKey(key))
            {
                dict[key] = item;
            }
        }

        return dict;
    }

    private static void AddParameters(SqlCommand command, CariHesap cariHesap)
    {
        command.Parameters.AddWithValue("@CompanyId", cariHesap.CompanyId);
        command.Parameters.AddWithValue("@HesapKodu", cariHesap.HesapKodu);
        command.Parameters.AddWithValue("@AdSoyad", cariHesap.AdSoyad);
        command.Parameters.AddWithValue("@TcVergiKimlikNo", cariHesap.TcVergiKimlikNo);
        command.Parameters.AddWithValue("@BankaSubeAdi", cariHesap.BankaSubeAdi);
        command.Parameters.AddWithValue("@Iban", cariHesap.Iban);
        command.Parameters.AddWithValue("@VergiDairesi", cariHesap.VergiDairesi);
        command.Parameters.AddWithValue("@IsActive", cariHesap.IsActive);
    }

    /// <summary>
    /// Reads by ordinal in the order of SelectColumns; a NULL in any of these columns makes the
    /// matching Get call throw, so each column is read as non-null.
    /// </summary>
    private static CariHesap Map(SqlDataReader reader) => new()
    {
        Id = reader.GetInt32(0),
        CompanyId = reader.GetInt32(1),
        HesapKodu = reader.GetString(2),
        AdSoyad = reader.GetString(3),
        TcVergiKimlikNo = reader.GetString(4),
        BankaSubeAdi = reader.GetString(5),
        Iban = reader.GetString(6),
        VergiDairesi = reader.GetString(7),
        IsActive = reader.GetBoolean(8),
        CreatedAtUtc = reader.GetDateTime(9),
    };
}
