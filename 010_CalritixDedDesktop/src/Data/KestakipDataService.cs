/*
 * Serves the desktop app's deduction-tracking screens from a SQL Server database and an
 * IErpConnector, returning DataTables and saving rows. Most members go through QueryAsync,
 * ExecuteAsync or ExecuteScalarIntAsync. Each of these opens a fresh SqlConnection built from the
 * stored settings, runs EnsureCompatibilitySchemaAsync on it, then sends one parameterized batch.
 * Several reports join query results in memory, either with the TC-to-name map from
 * BuildPersonelMapAsync or with ERP data, as in the workplace analysis and the ERP comparison. The
 * accrual methods form a chain: CreateAccrualPeriodAsync yields the period ID that the header and
 * document inserts need, and InsertAccrualHeaderAsync yields the header ID for
 * InsertAccrualDetailAsync. The document overloads that carry file bytes use their own connection
 * and transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Calritix.Ded.Desktop.Security;
using Calritix.Ded.Integrations.Abstractions;
using Microsoft.Data.SqlClient;

namespace Calritix.Ded.Desktop.Data;

/// <summary>
/// Holds no open connection between calls. Every database method builds and disposes its own
/// connection, so an instance carries only the ERP connector and the settings store, and one
/// instance can serve many calls in sequence.
/// </summary>
public sealed class KestakipDataService
{
    /// <summary>
    /// ERP source used by the passthrough reads, the personnel sync, the comparison report and
    /// automatic rule creation. The constructor stores it as given.
    /// </summary>
    private readonly IErpConnector _erp;
    /// <summary>
    /// Settings store read by CreateConnection for every new connection and by
    /// SaveDeductionCaseAsync for the closing-with-debt option. It is created here rather than
    /// passed in.
    /// </summary>
    private readonly ApplicationSettingsStore _settingsStore = new();

    public KestakipDataService(IErpConnector erpConnector)
    {
        _erp = erpConnector;
    }

    /// <summary>
    /// Returns the full result of sql as a disconnected DataTable. The connection, command and
    /// reader are disposed when the method returns, and the table stays usable afterwards.
    /// Dictionary keys must match the placeholders in sql including the @ sign, because
    /// AddParameters passes them through unchanged.
    /// </summary>
    public async Task<DataTable> QueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        // Runs before the caller's SQL on the same connection. This guarantees that columns such
        // as Sehir or Aktif on the office tables, and the sync history table, exist before queries
        // like GetEnforcementOfficesAsync reference them. It costs one extra round trip per call.
        await EnsureCompatibilitySchemaAsync(connection);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        AddParameters(command, parameters);

        var table = new DataTable();
        await using var reader = await command.ExecuteReaderAsync();
        // Load builds the table's columns from the reader's schema. Column names and types
        // therefore follow the SELECT aliases and casts, which later code relies on when it tests
        // values with is decimal or is bool.
        table.Load(reader);
        return table;
    }

    /// <summary>
    /// Returns the affected-row count that SQL Server reports for the batch; most callers here
    /// discard it. Uses the same open-and-check sequence as QueryAsync.
    /// </summary>
    public async Task<int> ExecuteAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await EnsureCompatibilitySchemaAsync(connection);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        AddParameters(command, parameters);
        return await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Returns the first column of the first row as an int. When the batch returns no rows,
    /// ExecuteScalarAsync yields null and Convert.ToInt32 turns that into 0, but a DBNull value
    /// throws InvalidCastException. The insert methods end with select cast(scope_identity() as
    /// int) so their new ID comes back through here.
    /// </summary>
    public async Task<int> ExecuteScalarIntAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null)
    {
        await using var connection = CreateConnection();
        await connection.OpenAsync();
        await EnsureCompatibilitySchemaAsync(connection);
        await using var command = connection.CreateCommand();
        command.CommandText = sql;
        AddParameters(command, parameters);
        var value = await command.ExecuteScalarAsync();
        return Convert.ToInt32(value);
    }

    /// <summary>
    /// Passes straight to the ERP connector. No database connection is opened and the schema check
    /// does not run; the same holds for the other _erp passthroughs below.
    /// </summary>
    public Task<DataTable> GetKykTanimAsync() => _erp.GetKykTanimAsync();

    public Task<DataTable> GetKykKesintiTanimAsync() => _erp.GetKykKesintiTanimAsync();

    /// <summary>
    /// Aktif is a constant true, so every type shows as active whatever is stored. Rows are sorted
    /// alphabetically by KesintiTip.
    /// </summary>
    public Task<DataTable> GetDeductionTypesAsync() =>
        QueryAsync("""
            select ID, KesintiTip, cast(1 as bit) as Aktif
            from dbo.ATA_T_KESINTITIP_KESTAKIP
            order by KesintiTip
            """);

    /// <summary>
    /// Walks movement rows to their header, and the header to its period, matching DosyaNo plus the
    /// period's year and month. try_cast compares the text columns as integers, so a stored Ay of
    /// '03' matches an argument of '3'. A non-numeric value becomes NULL and matches nothing.
    /// distinct collapses rows that repeat the same KazancTip, KesintiTip and amount.
    /// </summary>
    public Task<DataTable> GetDonemHareketleriByDosyaNoAsync(string dosyaNo, string yil, string ay) =>
        QueryAsync(
        """
        select distinct
            har.KazancTip,
            har.KesintiTip,
            cast(har.KesintiTutar as decimal(18,2)) as Kesinti
        from dbo.ATA_T_HESAPHAREKET_KESTAKIP har
        inner join dbo.ATA_T_HESAPBASLIK_KESTAKIP bas on bas.ID = har.Baslik_ID
        inner join dbo.ATA_T_HESAPDONEMKAPATMA_KESTAKIP kap on kap.ID = bas.DONEMKAPATMA_ID
        where bas.DosyaNo = @dosyaNo
          and try_cast(kap.[Yıl] as int) = try_cast(@yil as int)
          and try_cast(kap.Ay as int) = try_cast(@ay as int)
        """,
        new Dictionary<string, object?>
        {
            ["@dosyaNo"] = dosyaNo,
            ["@yil"] = yil,
            ["@ay"] = ay,
        });

    /// <summary>
    /// A NULL Aktif is reported as 1, the same as the column default that
    /// EnsureCompatibilitySchemaAsync adds.
    /// </summary>
    public Task<DataTable> GetEnforcementOfficesAsync() =>
        QueryAsync("""
            select ID, IcraDai, Sehir, Telefon, EPosta, KontaktKisi, isnull(Aktif, 1) as Aktif
            from dbo.ATA_T_ICRADAIRESI_KESTAKIP
            order by IcraDai
            """);

    public Task<DataTable> GetPuantajNetAsync(string tc, string yil, string ay) =>
        _erp.GetPuantajNetAsync(tc, yil, ay);

    public Task<DataTable> GetEnforcementOfficeBanksAsync(int? officeId = null) =>
        QueryAsync("""
            select bank.ID, bank.IcraDai_ID, office.IcraDai as IcraDairesi, bank.UNVAN, bank.IBAN, bank.HESAPNO,
                   isnull(bank.Aktif, 1) as Aktif
            from dbo.ATA_T_ICRADAIRESIBANKA_KESTAKIP bank
            left join dbo.ATA_T_ICRADAIRESI_KESTAKIP office on office.ID = bank.IcraDai_ID
            where (@officeId is null or bank.IcraDai_ID = @officeId)
            order by office.IcraDai, bank.UNVAN
            """,
            new Dictionary<string, object?> { ["@officeId"] = officeId });

    /// <summary>
    /// Renames several columns to the aliases ADI, SOYADI, AP, SICILNO, ISYERI and KYK.
    /// GetWorkplaceAnalysisAsync reads AP, ISYERI and KYK by these names, while
    /// BuildPersonelMapAsync reads TC and AdSoyad. Renaming an alias breaks those readers.
    /// </summary>
    public Task<DataTable> GetEmployeesAsync() =>
        QueryAsync("""
            select
                TC,
                Adi as ADI,
                Soyadi as SOYADI,
                AktifPasif as AP,
                AdSoyad,
                SicilNo as SICILNO,
                IsyeriKodu as ISYERI,
                IsyeriAdi,
                Kyk as KYK,
                IseGirisTarihi,
                IstenAyrilisTarihi,
                Kaynak
            from dbo.ATA_T_PERSONEL_KESTAKIP
            order by AdSoyad
            """);

    /// <summary>
    /// Builds an in-memory report with one row per workplace. It loads every employee, every
    /// deduction case and the workplace variant list, then resolves each employee's workplace
    /// through the saved mappings and counts personnel per workplace. Finally it assigns each case
    /// to its employee's workplace by TC. The join happens in memory, not in SQL, so the three
    /// loads each use their own connection.
    /// </summary>
    public async Task<DataTable> GetWorkplaceAnalysisAsync()
    {
        var employeesTable = await GetEmployeesAsync();
        var casesTable = await GetDeductionCasesAsync();
        var mappingsTable = await GetWorkplaceVariantsAsync();
        // The key is source, trimmed code and untrimmed name, compared with the tuple's default
        // ordinal, case-sensitive string equality. Lookups must build the key the same way.
        var mappings = new Dictionary<(string Source, string Code, string Name), string?>();
        foreach (DataRow mappingRow in mappingsTable.Rows)
        {
            var source = mappingRow["Kaynak"]?.ToString() ?? string.Empty;
            // A DBNull code becomes an empty string, matching the SQL side, which treats NULL and
            // '' as the same code.
            var code = mappingRow["IsyeriKodu"] == DBNull.Value ? string.Empty : mappingRow["IsyeriKodu"]?.ToString()?.Trim() ?? string.Empty;
            var name = mappingRow["IsyeriAdi"]?.ToString() ?? string.Empty;
            // A DBNull target stays null. Null or blank targets are ignored at lookup, so such a
            // variant keeps its raw name.
            var target = mappingRow["KanonikIsyeriAdi"] == DBNull.Value ? null : mappingRow["KanonikIsyeriAdi"]?.ToString();
            mappings[(source, code, name)] = target;
        }

        // Ignoring case merges workplace names that differ only in case, such as MERKEZ and
        // Merkez, into one bucket. The bucket's label is the first spelling seen.
        var stats = new Dictionary<string, WorkplaceStats>(StringComparer.OrdinalIgnoreCase);
        // Remembers each employee's resolved workplace by TC, ignoring case. If a TC appears
        // twice, the later row wins.
        var caseWorkplaceMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (DataRow row in employeesTable.Rows)
        {
            var rawWorkplace = row["IsyeriAdi"]?.ToString();
            // Blank workplace names go to a placeholder bucket and skip the mapping lookup. Other
            // names are trimmed, then replaced by a non-blank canonical name when one is mapped.
            var workplace = string.IsNullOrWhiteSpace(rawWorkplace) ? "(İşyeri Bilgisi Yok)" : rawWorkplace.Trim();
            if (!string.IsNullOrWhiteSpace(rawWorkplace))
            {
                var source = row["Kaynak"]?.ToString() ?? string.Empty;
                var code = row["ISYERI"] == DBNull.Value ? string.Empty : row["ISYERI"]?.ToString()?.Trim() ?? string.Empty;
                // The lookup passes rawWorkplace untrimmed, matching the untrimmed name stored in
                // the key by the mapping loop. The code is trimmed on both sides.
                if (mappings.TryGetValue((source, code, rawWorkplace), out var mappedWorkplace) && !string.IsNullOrWhiteSpace(mappedWorkplace))
                {
                    workplace = mappedWorkplace.Trim();
                }
            }
            var tc = row["TC"]?.ToString()?.Trim();
            if (!string.IsNullOrWhiteSpace(tc))
            {
                caseWorkplaceMap[tc] = workplace;
            }
            var stat = GetOrCreateWorkplaceStats(stats, workplace);
            // Every employee row is counted, including rows without a TC. Those still add to the
            // personnel counts but can never receive cases.
            stat.ToplamPersonel++;

            var aktifPasif = row["AP"]?.ToString()?.Trim();
            // Only 'E', in either case, counts as active. Any other value, including NULL, counts
            // as passive, so AktifPersonel plus PasifPersonel equals ToplamPersonel for each
            // workplace.
            if (string.Equals(aktifPasif, "E", StringComparison.OrdinalIgnoreCase))
            {
                stat.AktifPersonel++;
            }
            else
            {
                stat.PasifPersonel++;
            }

            // Counted apart from AP: any non-null leaving date adds one. An active employee with a
            // leaving date is therefore counted both as active and as having left.
            if (row["IstenAyrilisTarihi"] != DBNull.Value)
            {
                stat.IstenAyrilan++;
            }

            var kyk = row["KYK"]?.ToString()?.Trim();
            if (string.Equals(kyk, "E", StringComparison.OrdinalIgnoreCase))
            {
                stat.KyklPersonel++;
            }
        }

        // GetDeductionCasesAsync was called without a period, so cases of every date are assigned
        // here.
        foreach (DataRow row in casesTable.Rows)
        {
            var tc = row["TC"]?.ToString()?.Trim();
            // A case whose TC is blank or has no employee row falls into the placeholder bucket.
            // That bucket, like any workplace, can show cases while having zero personnel.
            var workplace = !string.IsNullOrWhiteSpace(tc) && caseWorkplaceMap.TryGetValue(tc, out var mappedWorkplace)
                ? mappedWorkplace
                : "(İşyeri Bilgisi Yok)";
            var stat = GetOrCreateWorkplaceStats(stats, workplace);

            // The SQL casts Aktif to BIT and the amounts to DECIMAL, so these pattern tests match;
            // DBNull fails the test and is skipped. Example: BorcTutar 1000, EkTutar 200 and
            // OdenenTutar 300 add 1000 to ToplamBorc and 900 to ToplamKalanBorc.
            if (row["Aktif"] is bool aktif && aktif)
            {
                stat.AktifDosyaSayisi++;
            }

            if (row["BorcTutar"] is decimal borc)
            {
                stat.ToplamBorc += borc;
            }

            if (row["KalanTutar"] is decimal kalan)
            {
                stat.ToplamKalanBorc += kalan;
            }
        }

        var table = new DataTable();
        table.Columns.Add("Isyeri", typeof(string));
        table.Columns.Add("ToplamPersonel", typeof(int));
        table.Columns.Add("AktifPersonel", typeof(int));
        table.Columns.Add("PasifPersonel", typeof(int));
        table.Columns.Add("IstenAyrilan", typeof(int));
        table.Columns.Add("KyklPersonel", typeof(int));
        table.Columns.Add("AktifDosyaSayisi", typeof(int));
        table.Columns.Add("ToplamBorc", typeof(decimal));
        table.Columns.Add("ToplamKalanBorc", typeof(decimal));

        // Largest workplaces come first, and ties are broken by name ignoring case. Example:
        // workplaces with 12, 30 and 12 personnel come out as the 30 one, then the two 12s in
        // alphabetical order.
        foreach (var stat in stats.Values
                     .OrderByDescending(x => x.ToplamPersonel)
                     .ThenBy(x => x.Isyeri, StringComparer.OrdinalIgnoreCase))
        {
            // The collection expression builds the object array that Rows.Add takes. Its order
            // must match the column order defined above.
            table.Rows.Add(
            [
                stat.Isyeri,
                stat.ToplamPersonel,
                stat.AktifPersonel,
                stat.PasifPersonel,
                stat.IstenAyrilan,
                stat.KyklPersonel,
                stat.AktifDosyaSayisi,
                stat.ToplamBorc,
                stat.ToplamKalanBorc
            ]);
        }

        return table;
    }

    /// <summary>
    /// Lists each distinct source, code and name combination in the personnel table, with its head
    /// count and any saved canonical name. The join treats a NULL code and an empty code as equal.
    /// When several mapping rows match the same combination, max picks one canonical name.
    /// </summary>
    public Task<DataTable> GetWorkplaceVariantsAsync() =>
        QueryAsync("""
            select
                p.Kaynak,
                p.IsyeriKodu,
                p.IsyeriAdi,
                count(*) as PersonelSayisi,
                max(e.KanonikIsyeriAdi) as KanonikIsyeriAdi
            from dbo.ATA_T_PERSONEL_KESTAKIP p
            left join dbo.ATA_T_ISYERI_ESLESTIRME e
                on e.Kaynak = p.Kaynak
               and e.IsyeriAdi = p.IsyeriAdi
               and isnull(e.IsyeriKodu, '') = isnull(p.IsyeriKodu, '')
            group by p.Kaynak, p.IsyeriKodu, p.IsyeriAdi
            order by count(*) desc, p.IsyeriAdi
            """);

    /// <summary>
    /// Upserts the mapping for one source, code and name variant, using the same isnull(...,'')
    /// rule as GetWorkplaceVariantsAsync, so a null isyeriKodu and an empty one address the same
    /// row. Only the canonical name is trimmed, so kanonikIsyeriAdi must not be null. The other
    /// values are stored as given, because the equality join in GetWorkplaceVariantsAsync compares
    /// them to the personnel columns exactly.
    /// </summary>
    public async Task SaveWorkplaceMappingAsync(string kaynak, string? isyeriKodu, string isyeriAdi, string kanonikIsyeriAdi)
    {
        var parameters = new Dictionary<string, object?>
        {
            ["@kaynak"] = kaynak,
            ["@kodu"] = isyeriKodu ?? (object)DBNull.Value,
            ["@adi"] = isyeriAdi,
            ["@kanonik"] = kanonikIsyeriAdi.Trim()
        };

        // On update, GuncellemeTarihi is set to server time. The insert branch does not set it, so
        // the table supplies whatever it defines.
        await ExecuteAsync("""
            merge dbo.ATA_T_ISYERI_ESLESTIRME as target
            using (select @kaynak as Kaynak, @kodu as IsyeriKodu, @adi as IsyeriAdi) as source
                on target.Kaynak = source.Kaynak
               and target.IsyeriAdi = source.IsyeriAdi
               and isnull(target.IsyeriKodu, '') = isnull(source.IsyeriKodu, '')
            when matched then update set
                KanonikIsyeriAdi = @kanonik,
                GuncellemeTarihi = sysdatetime()
            when not matched then insert
                (Kaynak, IsyeriKodu, IsyeriAdi, KanonikIsyeriAdi)
                values (source.Kaynak, source.IsyeriKodu, source.IsyeriAdi, @kanonik);
            """, parameters);
    }

    /// <summary>
    /// Deletes the mapping for one variant with the same NULL-equals-empty code rule.
    /// GetWorkplaceAnalysisAsync then falls back to the raw workplace name for that variant. A
    /// missing row is not an error; the delete simply affects nothing.
    /// </summary>
    public async Task ClearWorkplaceMappingAsync(string kaynak, string? isyeriKodu, string isyeriAdi)
    {
        var parameters = new Dictionary<string, object?>
        {
            ["@kaynak"] = kaynak,
            ["@kodu"] = isyeriKodu ?? (object)DBNull.Value,
            ["@adi"] = isyeriAdi
        };

        await ExecuteAsync("""
            delete from dbo.ATA_T_ISYERI_ESLESTIRME
            where Kaynak = @kaynak
              and IsyeriAdi = @adi
              and isnull(IsyeriKodu, '') = isnull(@kodu, '')
            """, parameters);
    }

    /// <summary>
    /// Removes every mapping row at once, with no filter.
    /// </summary>
    public Task ClearAllWorkplaceMappingsAsync() =>
        ExecuteAsync("delete from dbo.ATA_T_ISYERI_ESLESTIRME");

    /// <summary>
    /// Copies the ERP personnel list into the local personnel table. Rows without a TC are dropped,
    /// a missing or blank AP becomes 'E', duplicates by TC are collapsed, and the rest are merged
    /// in batches. Returns the number of distinct TCs sent, not the number of rows SQL Server
    /// changed.
    /// </summary>
    public async Task<int> SyncPersonelFromErpAsync()
    {
        var personelTable = await _erp.GetPersonelListesiAsync();

        var rows = new List<(string TC, string Adi, string Soyadi, string AktifPasif)>();
        foreach (DataRow row in personelTable.Rows)
        {
            var tc = row["TC"]?.ToString()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(tc))
                continue;

            var adi = row["ADI"]?.ToString() ?? string.Empty;
            var soyadi = row["SOYADI"]?.ToString() ?? string.Empty;
            // The ERP result may lack an AP column. Testing Columns.Contains first avoids the
            // ArgumentException that indexing a missing column throws.
            var apKaynak = personelTable.Columns.Contains("AP") ? row["AP"]?.ToString()?.Trim() : null;
            var ap = string.IsNullOrWhiteSpace(apKaynak) ? "E" : apKaynak;
            rows.Add((tc, adi, soyadi, ap));
        }

        // A TC may appear only once per merge source, so the last row of each TC is kept.
        rows = rows.GroupBy(r => r.TC, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).ToList();

        // Four parameters per row times 400 rows gives 1600 parameters per statement, under SQL
        // Server's limit of 2100 per request. Example: 1000 rows run as batches of 400, 400 and
        // 200. Each batch is its own ExecuteAsync call with no shared transaction, so a failure in
        // a later batch leaves earlier batches saved.
        for (var i = 0; i < rows.Count; i += 400)
        {
            var batch = rows.Skip(i).Take(400).ToList();
            // The VALUES list holds only placeholder names built from the index within the batch.
            // The names therefore restart at @tc0 in every batch, and the data reaches SQL only as
            // parameters.
            var values = string.Join(",", batch.Select((_, idx) => $"(@tc{idx},@adi{idx},@soy{idx},@ap{idx})"));
            var p = new Dictionary<string, object?>();
            for (var j = 0; j < batch.Count; j++)
            {
                p[$"@tc{j}"] = batch[j].TC;
                p[$"@adi{j}"] = batch[j].Adi;
                p[$"@soy{j}"] = batch[j].Soyadi;
                p[$"@ap{j}"]  = batch[j].AktifPasif;
            }

            // Matched TCs get their names, AktifPasif and update time refreshed; new TCs are
            // inserted with Kaynak N'ERP-Senkron'. There is no clause for rows missing from the
            // source, so local employees absent from the ERP list stay as they are. AdSoyad joins
            // both parts and is trimmed, so a blank surname leaves no trailing space.
            await ExecuteAsync($"""
                merge dbo.ATA_T_PERSONEL_KESTAKIP as target
                using (values {values}) as source(TC, Adi, Soyadi, AktifPasif)
                on target.TC = source.TC
                when matched then update set
                    AdSoyad          = ltrim(rtrim(isnull(source.Adi, '') + ' ' + isnull(source.Soyadi, ''))),
                    Adi              = source.Adi,
                    Soyadi           = source.Soyadi,
                    AktifPasif       = source.AktifPasif,
                    GuncellemeTarihi = sysdatetime()
                when not matched by target then insert
                    (TC, AdSoyad, Adi, Soyadi, AktifPasif, Kaynak)
                    values (
                        source.TC,
                        ltrim(rtrim(isnull(source.Adi, '') + ' ' + isnull(source.Soyadi, ''))),
                        source.Adi, source.Soyadi, source.AktifPasif, N'ERP-Senkron');
                """, p);
        }

        return rows.Count;
    }

    /// <summary>
    /// Returns cases with type and office names, optionally limited to one period. ay applies only
    /// when yil is given, so a month alone returns every case. TRY_CAST turns a non-numeric
    /// argument into NULL, which matches no rows.
    /// </summary>
    public async Task<DataTable> GetDeductionCasesAsync(string? yil = null, string? ay = null)
    {
        var dateFilter = string.Empty;
        var p = new Dictionary<string, object?>();
        if (!string.IsNullOrWhiteSpace(yil))
        {
            dateFilter = "WHERE YEAR(cases.Tarih) = TRY_CAST(@yil AS INT)";
            p["@yil"] = yil;
            if (!string.IsNullOrWhiteSpace(ay))
            {
                dateFilter += " AND MONTH(cases.Tarih) = TRY_CAST(@ay AS INT)";
                p["@ay"] = ay;
            }
        }

        // AdSoyad starts as a copy of TC and is replaced below by the personnel name when the TC
        // is known, so an unknown TC shows as itself. KalanTutar treats NULL amounts as 0:
        // BorcTutar 1000, Ektutar 150 and OdenenTutar 400 give 750. Only dateFilter, built from
        // fixed text, is interpolated into the SQL.
        var sql = $"""
        SELECT
            cases.ID,
            CAST(ISNULL(cases.Durum, 1) AS BIT) AS Aktif,
            cases.TC,
            cases.TC AS AdSoyad,
            types.KesintiTip,
            cases.DosyaNo,
            cases.Oncelik,
            offices.IcraDai,
            cases.Tarih,
            YEAR(cases.Tarih) AS Yil,
            MONTH(cases.Tarih) AS Ay,
            CAST(cases.BorcTutar AS DECIMAL(18,2)) AS BorcTutar,
            CAST(cases.Ektutar AS DECIMAL(18,2)) AS EkTutar,
            CAST(cases.OdenenTutar AS DECIMAL(18,2)) AS OdenenTutar,
            CAST((ISNULL(cases.BorcTutar, 0) + ISNULL(cases.Ektutar, 0) - ISNULL(cases.OdenenTutar, 0)) AS DECIMAL(18,2)) AS KalanTutar
        FROM dbo.ATA_T_ICRADOSYA_KESTAKIP cases
        LEFT JOIN dbo.ATA_T_KESINTITIP_KESTAKIP types ON types.ID = cases.KesintiTip_ID
        LEFT JOIN dbo.ATA_T_ICRADAIRESI_KESTAKIP offices ON offices.ID = cases.IcraDairesi_ID
        {dateFilter}
        ORDER BY cases.KayTarihi DESC, cases.ID DESC
        """;

        var cases = await QueryAsync(sql, p);
        // The name map comes from a separate query. The name replacement changes only the
        // in-memory rows and is never written back.
        var personelMap = await BuildPersonelMapAsync();
        foreach (DataRow row in cases.Rows)
        {
            var tc = row["TC"]?.ToString()?.Trim() ?? string.Empty;
            if (!string.IsNullOrEmpty(tc) && personelMap.TryGetValue(tc, out var adSoyad))
                row["AdSoyad"] = adSoyad;
        }
        return cases;
    }

    /// <summary>
    /// Returns cases for the personnel tracking view with office, bank and type details, ordered by
    /// case priority. It uses the same optional year and month filter as GetDeductionCasesAsync.
    /// After loading, the personnel name is split into ADI and SOYADI columns.
    /// </summary>
    public async Task<DataTable> GetPersonnelTrackingCasesAsync(bool includeAllEmployees, string? yil = null, string? ay = null)
    {
        var p = new Dictionary<string, object?>();
        var dateFilter = string.Empty;
        if (!string.IsNullOrWhiteSpace(yil))
        {
            dateFilter = "where year(cases.Tarih) = try_cast(@yil as int)";
            p["@yil"] = yil;
            if (!string.IsNullOrWhiteSpace(ay))
            {
                dateFilter += " and month(cases.Tarih) = try_cast(@ay as int)";
                p["@ay"] = ay;
            }
        }

        var cases = await QueryAsync(
            $"""
            select
                cases.ID,
                cases.TC,
                cases.Alacakli,
                cases.Tarih,
                cases.DosyaNo,
                cases.Oncelik,
                cast(cases.BorcTutar as decimal(18,2)) as BorcTutar,
                cast(cases.Ektutar as decimal(18,2)) as EkTutar,
                cast((isnull(cases.BorcTutar, 0) + isnull(cases.Ektutar, 0)) as decimal(18,2)) as ToplamTutar,
                cast(cases.OdenenTutar as decimal(18,2)) as OdenenTutar,
                cast((isnull(cases.BorcTutar, 0) + isnull(cases.Ektutar, 0) - isnull(cases.OdenenTutar, 0)) as decimal(18,2)) as KalanTutar,
                cases.DosyaNot,
                cases.Durum,
                year(cases.Tarih) as Yil,
                month(cases.Tarih) as Ay,
                cases.KayTarihi,
                offices.IcraDai,
                banks.UNVAN,
                banks.IBAN,
                banks.HESAPNO,
                types.KesintiTip
            from dbo.ATA_T_ICRADOSYA_KESTAKIP cases
            left join dbo.ATA_T_ICRADAIRESI_KESTAKIP offices on offices.ID = cases.IcraDairesi_ID
            left join dbo.ATA_T_ICRADAIRESIBANKA_KESTAKIP banks on banks.ID = cases.IcraDairesiBanka_ID
            left join dbo.ATA_T_KESINTITIP_KESTAKIP types on types.ID = cases.KesintiTip_ID
            {dateFilter}
            order by cases.Oncelik
            """, p);

        var personelMap = await BuildPersonelMapAsync();

        // ADI ve SOYADI ayrı sütunlar
        var tcOrdinal = cases.Columns["TC"].Ordinal;
        // The two columns are added at the end and then moved to sit right after TC. Moving ADI
        // first and SOYADI to the next slot keeps them in that order.
        cases.Columns.Add("ADI",    typeof(string));
        cases.Columns.Add("SOYADI", typeof(string));
        cases.Columns["ADI"].SetOrdinal(tcOrdinal + 1);
        cases.Columns["SOYADI"].SetOrdinal(tcOrdinal + 2);

        foreach (DataRow row in cases.Rows)
        {
            var tc = row["TC"]?.ToString()?.Trim() ?? string.Empty;
            // Rows whose TC has no personnel entry keep DBNull in ADI and SOYADI.
            if (personelMap.TryGetValue(tc, out var adSoyad))
            {
                // Splits at the first space only. A name of AAA BBB CCC gives ADI AAA and SOYADI
                // BBB CCC, and a single word gives an empty SOYADI.
                var parts = adSoyad.Split(' ', 2);
                row["ADI"]    = parts.Length > 0 ? parts[0] : adSoyad;
                row["SOYADI"] = parts.Length > 1 ? parts[1] : string.Empty;
            }
        }
        return cases;
    }

    /// <summary>
    /// Expects period as year and month joined by a dash, as in YYYY-MM. string.Split always
    /// returns at least one element, so the year is taken from the input even when the input is
    /// empty. Only a missing dash makes the month fall back to the current month, padded to two
    /// digits.
    /// </summary>
    public async Task<DataTable> GetAccrualCalculationPreviewAsync(string period)
    {
        var parts = period.Split('-');
        var year = parts.Length > 0 ? parts[0] : DateTime.Today.Year.ToString();
        var month = parts.Length > 1 ? parts[1] : DateTime.Today.Month.ToString("00");

        // Lists only cases whose Durum is 1 or NULL, sorted by TC and priority. ToplamTutar comes
        // back as 0 on every row.
        var cases = await QueryAsync(
            """
            select
                cases.TC,
                cases.DosyaNo,
                types.KesintiTip as DosyaTip,
                cases.Oncelik as Sira,
                cast((isnull(cases.BorcTutar, 0) + isnull(cases.Ektutar, 0)) as decimal(18,2)) as ToplamDosyaTutari,
                cast(isnull(cases.OdenenTutar, 0) as decimal(18,2)) as ToplamOdenen,
                cast((isnull(cases.BorcTutar, 0) + isnull(cases.Ektutar, 0) - isnull(cases.OdenenTutar, 0)) as decimal(18,2)) as Kalan,
                cast(0 as decimal(18,2)) as ToplamTutar
            from dbo.ATA_T_ICRADOSYA_KESTAKIP cases
            left join dbo.ATA_T_KESINTITIP_KESTAKIP types on types.ID = cases.KesintiTip_ID
            where isnull(cases.Durum, 1) = 1
            order by cases.TC, cases.Oncelik, cases.DosyaNo
            """);

        var personelMap = await BuildPersonelMapAsync();
        // Sicil numbers come from the hakedis rows stored for the same year and month, keyed by
        // MERNISNO.
        var sicilMap = await BuildSicilMapAsync(year, month);

        cases.Columns.Add("AdSoyad", typeof(string));
        cases.Columns.Add("SicilNo", typeof(string));
        foreach (DataRow row in cases.Rows)
        {
            var tc = row["TC"]?.ToString()?.Trim() ?? string.Empty;
            // AdSoyad falls back to the TC, and SicilNo to an empty string, when the maps have no
            // entry.
            row["AdSoyad"]  = personelMap.TryGetValue(tc, out var adSoyad) ? adSoyad : tc;
            row["SicilNo"]  = sicilMap.TryGetValue(tc, out var sicil)      ? sicil  : string.Empty;
        }
        return cases;
    }

    /// <summary>
    /// Maps trimmed TC to AdSoyad from the personnel table, ignoring case in the key. Blank TCs are
    /// skipped. A repeated TC keeps the last row read, which under the ordering in
    /// GetEmployeesAsync is the alphabetically later AdSoyad.
    /// </summary>
    public async Task<Dictionary<string, string>> BuildPersonelMapAsync()
    {
        var personelTable = await GetEmployeesAsync();
        var personelMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in personelTable.Rows)
        {
            var tc = row["TC"]?.ToString()?.Trim() ?? string.Empty;
            var ad = row["AdSoyad"]?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(tc))
            {
                personelMap[tc] = ad;
            }
        }
        return personelMap;
    }

    /// <summary>
    /// Maps trimmed MERNISNO to SICILNO for one period, comparing YIL and AY as integers so '3' and
    /// '03' both match. A repeated MERNISNO keeps the last row read.
    /// </summary>
    private async Task<Dictionary<string, string>> BuildSicilMapAsync(string yil, string ay)
    {
        var hakedisTable = await QueryAsync("""
            select MERNISNO, SICILNO
            from dbo.ATA_T_HESAPDONEMHAKEDIS_KESTAKIP
            where try_cast(YIL as int) = try_cast(@yil as int)
              and try_cast(AY  as int) = try_cast(@ay  as int)
            """,
            new Dictionary<string, object?> { ["@yil"] = yil, ["@ay"] = ay });

        var sicilMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow row in hakedisTable.Rows)
        {
            var tc    = row["MERNISNO"]?.ToString()?.Trim() ?? string.Empty;
            var sicil = row["SICILNO"]?.ToString() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(tc))
                sicilMap[tc] = sicil;
        }
        return sicilMap;
    }

    /// <summary>
    /// Returns one summary row for a case, or no rows for an unknown ID. The left join to documents
    /// repeats the case columns, so the case amounts are listed in the group by rather than summed
    /// and are not multiplied. Only the document counts and the Tip 3 amount are aggregated. A case
    /// with no documents still returns one row with zero counts, because the unmatched join gives
    /// NULL Tip values that fall into the else branches.
    /// </summary>
    public Task<DataTable> GetDeductionCaseSummaryAsync(int caseId)
    {
        return QueryAsync("""
            select
                cases.ID,
                cases.TC,
                cases.DosyaNo,
                cases.Alacakli,
                cases.DosyaNot,
                cases.Oncelik,
                types.KesintiTip,
                offices.IcraDai,
                banks.UNVAN  as Banka,
                banks.IBAN,
                banks.HESAPNO,
                cast(isnull(cases.BorcTutar,  0) as decimal(18,2)) as BorcTutar,
                cast(isnull(cases.Ektutar,    0) as decimal(18,2)) as EkTutar,
                cast(isnull(cases.OdenenTutar,0) as decimal(18,2)) as OdenenTutar,
                cast((isnull(cases.BorcTutar,0) + isnull(cases.Ektutar,0))
                     as decimal(18,2)) as ToplamTutar,
                cast((isnull(cases.BorcTutar,0) + isnull(cases.Ektutar,0)
                      - isnull(cases.OdenenTutar,0)) as decimal(18,2)) as KalanTutar,
                sum(case when documents.Tip = 1 then 1 else 0 end) as GelenEvrakAdedi,
                sum(case when documents.Tip = 2 then 1 else 0 end) as GidenEvrakAdedi,
                sum(case when documents.Tip = 3 then 1 else 0 end) as OdemeDekontAdedi,
                cast(sum(case when documents.Tip = 3
                         then isnull(documents.Tutar, 0) else 0 end)
                     as decimal(18,2)) as OdemeDekontTutari
            from dbo.ATA_T_ICRADOSYA_KESTAKIP cases
            left join dbo.ATA_T_KESINTITIP_KESTAKIP          types     on types.ID     = cases.KesintiTip_ID
            left join dbo.ATA_T_ICRADAIRESI_KESTAKIP         offices   on offices.ID   = cases.IcraDairesi_ID
            left join dbo.ATA_T_ICRADAIRESIBANKA_KESTAKIP    banks     on banks.ID     = cases.IcraDairesiBanka_ID
            left join dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP   documents on documents.IcraDosya_ID = cases.ID
            where cases.ID = @caseId
            group by
                cases.ID, cases.TC, cases.DosyaNo, cases.Alacakli, cases.DosyaNot, cases.Oncelik,
                types.KesintiTip, offices.IcraDai, banks.UNVAN, banks.IBAN, banks.HESAPNO,
                cases.BorcTutar, cases.Ektutar, cases.OdenenTutar
            """,
            new Dictionary<string, object?> { ["@caseId"] = caseId });
    }

    /// <summary>
    /// Runs the copy stored procedure with the old and new file numbers as parameters. What gets
    /// copied is decided inside that procedure.
    /// </summary>
    public Task CopyDeductionCaseAsync(string oldFileNo, string newFileNo) =>
        ExecuteAsync(
            "exec dbo.ATA_P_KESINTI_DOSYA_VIRMAN_KOPYALA @oldFileNo, @newFileNo",
            new Dictionary<string, object?>
            {
                ["@oldFileNo"] = oldFileNo,
                ["@newFileNo"] = newFileNo
            });

    /// <summary>
    /// If the period table does not exist yet, returns an empty result with the same column names
    /// and types, so grids can bind either way. Toplam sums Tip 3 documents dated in the period's
    /// month and year, not documents linked by DonemKapatma_ID. For example, a period for month 3
    /// includes every Tip 3 document dated in that month.
    /// </summary>
    public Task<DataTable> GetAccrualHistoryAsync() =>
        QueryAsync("""
            if object_id(N'dbo.ATA_T_HESAPDONEMKAPATMA_KESTAKIP', N'U') is null
            begin
                select top 0
                    cast(null as int) as ID,
                    cast(null as nvarchar(50)) as Yil,
                    cast(null as nvarchar(50)) as Ay,
                    cast(null as decimal(18,2)) as Toplam
            end
            else
            begin
                select
                    DNM.ID,
                    DNM.[Yıl] as Yil,
                    DNM.Ay,
                    cast((
                        select isnull(sum(dtay.Tutar), 0)
                        from dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP dtay
                        where month(dtay.Tarih) = try_cast(DNM.Ay as int)
                          and year(dtay.Tarih)  = try_cast(DNM.[Yıl] as int)
                          and dtay.Tip = 3
                    ) as decimal(18,2)) as Toplam
                from dbo.ATA_T_HESAPDONEMKAPATMA_KESTAKIP DNM
                order by DNM.ID desc
            end
            """);

    /// <summary>
    /// EnsureCompatibilitySchemaAsync, which QueryAsync runs first, creates the history table, so
    /// this query also works on a fresh database.
    /// </summary>
    public Task<DataTable> GetSyncHistoryAsync() =>
        QueryAsync("""
            select ID, TriggeredBy, StartedAt, FinishedAt, Status, Message, AffectedCount
            from dbo.ATA_T_SYNC_HISTORY_DED
            order by StartedAt desc, ID desc
            """);

    /// <summary>
    /// Inserts one history row and returns its identity. A null triggeredBy is stored as NULL
    /// through AddParameters. status must be non-null because its column is declared not null.
    /// </summary>
    public async Task<int> SaveSyncHistoryAsync(string? triggeredBy, DateTime startedAt, DateTime finishedAt,
        string status, string message, int affectedCount)
    {
        return await ExecuteScalarIntAsync("""
            insert into dbo.ATA_T_SYNC_HISTORY_DED
                (TriggeredBy, StartedAt, FinishedAt, Status, Message, AffectedCount)
            values
                (@triggeredBy, @startedAt, @finishedAt, @status, @message, @affectedCount);
            select cast(scope_identity() as int);
            """,
            new Dictionary<string, object?>
            {
                ["@triggeredBy"] = triggeredBy,
                ["@startedAt"] = startedAt,
                ["@finishedAt"] = finishedAt,
                ["@status"] = status,
                ["@message"] = message,
                ["@affectedCount"] = affectedCount,
            });
    }

    /// <summary>
    /// Undoes a closed accrual period in one batch. Documents are deleted one case file at a time.
    /// Then come the period's movement rows, found through their headers, then the headers, the
    /// hakedis rows for the same year and month, and finally the period row. Movements go before
    /// headers because they are located through the header IDs. Hakedis rows are chosen by year and
    /// month, not period ID, so all of that month's rows are removed. There is no explicit
    /// transaction, so an error partway leaves earlier deletes in place.
    /// </summary>
    public Task DeleteAccrualPeriodAsync(int periodId, string year, string month) =>
        ExecuteAsync("""
            -- ATA_TRG_DOSYA_DURUM_GUNCELLE tek bir IcraDosya_ID okuyor (çok satırlı DELETE'te sadece
            -- rastgele biri güncellenir). Bu yüzden belgeler dosya dosya silinerek trigger her dosya için
            -- ayrı çalıştırılır: KalanTutar/OdenenTutar yeniden hesaplanır, borcu olan dosya tekrar aktif olur.
            declare @dosyalar table (Sira int identity(1,1), DosyaID bigint);
            insert into @dosyalar (DosyaID)
            select distinct IcraDosya_ID from dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP
            where DonemKapatma_ID = @periodId;

            declare @i int = 1, @adet int = (select count(*) from @dosyalar), @dosyaId bigint;
            while @i <= @adet
            begin
                select @dosyaId = DosyaID from @dosyalar where Sira = @i;
                delete from dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP
                where DonemKapatma_ID = @periodId and IcraDosya_ID = @dosyaId;
                set @i = @i + 1;
            end;

            delete from dbo.ATA_T_HESAPHAREKET_KESTAKIP
            where Baslik_ID in
            (
                select ID from dbo.ATA_T_HESAPBASLIK_KESTAKIP
                where DONEMKAPATMA_ID = @periodId
            );

            delete from dbo.ATA_T_HESAPBASLIK_KESTAKIP
            where DONEMKAPATMA_ID = @periodId;

            delete from dbo.ATA_T_HESAPDONEMHAKEDIS_KESTAKIP
            where try_cast(AY as int)  = try_cast(@month as int)
              and try_cast(YIL as int) = try_cast(@year as int);

            delete from dbo.ATA_T_HESAPDONEMKAPATMA_KESTAKIP
            where ID = @periodId;
            """,
        new Dictionary<string, object?>
        {
            ["@periodId"] = periodId,
            ["@year"] = year,
            ["@month"] = month
        });

    /// <summary>
    /// Deletes the hakedis rows for one period, comparing YIL and AY as integers. Other tables are
    /// untouched.
    /// </summary>
    public Task DeleteHakedisVerileriAsync(string yil, string ay) =>
        ExecuteAsync("""
            delete from dbo.ATA_T_HESAPDONEMHAKEDIS_KESTAKIP
            where try_cast(YIL as int) = try_cast(@yil as int)
              and try_cast(AY  as int) = try_cast(@ay  as int)
            """,
            new Dictionary<string, object?> { ["@yil"] = yil, ["@ay"] = ay });

    /// <summary>
    /// Returns one row per TC that has at least one case with Durum 1 or NULL.
    /// </summary>
    public Task<DataTable> GetActiveCaseTcListAsync() =>
        QueryAsync("""
            select distinct TC
            from dbo.ATA_T_ICRADOSYA_KESTAKIP
            where isnull(Durum, 1) = 1
            """);

    /// <summary>
    /// Returns a person's open cases. With onlyPriority true, only cases whose type has Oncelik 1
    /// are returned; otherwise only those with type Oncelik 0 or NULL, so cases without a type
    /// appear only in the second list. Only the literal 1 or 0 is interpolated; the TC travels as a
    /// parameter. Amounts are cast to decimal(28,8), with NULLs read as 0.
    /// </summary>
    public Task<DataTable> GetActiveCasesByTcAsync(string tc, bool onlyPriority) =>
        QueryAsync($"""
            select
                cases.ID,
                cases.TC,
                cases.DosyaNo,
                cases.KesintiTip_ID,
                cases.Oncelik,
                cast(isnull(cases.BorcTutar, 0) as decimal(28,8)) as BorcTutar,
                cast(isnull(cases.Ektutar, 0) as decimal(28,8)) as EkTutar,
                cast(isnull(cases.OdenenTutar, 0) as decimal(28,8)) as OdenenTutar,
                cast(isnull(cases.SabitKesintiTutar, 0) as decimal(28,8)) as SabitKesintiTutar,
                cast(isnull(cases.SabitKesinti, 0) as bit) as SabitKesinti,
                types.Oncelik as TipOncelik,
                types.KesintiTip
            from dbo.ATA_T_ICRADOSYA_KESTAKIP cases
            left join dbo.ATA_T_KESINTITIP_KESTAKIP types on types.ID = cases.KesintiTip_ID
            where cases.TC = @tc
              and isnull(cases.Durum, 1) = 1
              and isnull(types.Oncelik, 0) = {(onlyPriority ? "1" : "0")}
            order by cases.Oncelik
            """,
            new Dictionary<string, object?> { ["@tc"] = tc });

    /// <summary>
    /// An aggregate without group by always returns exactly one row, with 0 when the case has no
    /// Tip 3 documents. dosyaId is sent as a string, and SQL Server converts it for the comparison.
    /// </summary>
    public Task<DataTable> GetOdenenTutarByDosyaAsync(string dosyaId) =>
        QueryAsync("""
            select isnull(sum(Tutar), 0) as Tutar
            from ATA_T_ICRADOSYAEKBELGE_KESTAKIP
            where Tip = 3
              and IcraDosya_ID = @dosyaId
            """,
            new Dictionary<string, object?> { ["@dosyaId"] = dosyaId });

    /// <summary>
    /// Inserts the period row and returns its new ID, which the header and document inserts take as
    /// periodId.
    /// </summary>
    public Task<int> CreateAccrualPeriodAsync(string yil, string ay) =>
        ExecuteScalarIntAsync("""
            insert into dbo.ATA_T_HESAPDONEMKAPATMA_KESTAKIP ([Yıl], Ay)
            values (@yil, @ay);
            select cast(scope_identity() as int);
            """,
            new Dictionary<string, object?> { ["@yil"] = yil, ["@ay"] = ay });

    /// <summary>
    /// Records a calculated deduction as a Tip 3 document marked for payroll, with a fresh NEWID
    /// UniqKey. The 'True' literal is converted to bit 1 by SQL Server. Example: dosyaNo X-7, yil Y
    /// and ay 03 give the DosyaAdı 'X-7 Y/03 Kesintisi'.
    /// </summary>
    public Task InsertAccrualDocumentAsync(int periodId, string dosyaId, DateTime tarih,
        string dosyaNo, string yil, string ay, decimal tutar) =>
        ExecuteAsync("""
            insert into dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP
                (DonemKapatma_ID, IcraDosya_ID, Tarih, [DosyaAdı], Aciklama, Tip, Tutar, UniqKey, PuantajYansit)
            values
                (@periodId, @dosyaId, @tarih,
                 @dosyaAdi, @aciklama, 3, @tutar, NEWID(), 'True')
            """,
            new Dictionary<string, object?>
            {
                ["@periodId"] = periodId,
                ["@dosyaId"] = dosyaId,
                ["@tarih"] = tarih,
                ["@dosyaAdi"] = $"{dosyaNo} {yil}/{ay} Kesintisi",
                ["@aciklama"] = $"{yil}/{ay} Dönem Hesaplanan Kesinti",
                ["@tutar"] = tutar
            });

    /// <summary>
    /// Inserts a header row and returns its ID, which InsertAccrualDetailAsync takes as baslikId.
    /// CreateDate is the client's local time, not the server's.
    /// </summary>
    public Task<int> InsertAccrualHeaderAsync(int periodId, string dosyaNo, string dosyaTip,
        string sicilNo, string adSoyad, string sira, decimal toplamTutar, string yil, string ay) =>
        ExecuteScalarIntAsync("""
            insert into dbo.ATA_T_HESAPBASLIK_KESTAKIP
                (DONEMKAPATMA_ID, DosyaNo, DosyaTip, SicilNo, AdSoyad, [Sıra], ToplamTutar, Yil, Ay, CreateDate)
            values
                (@periodId, @dosyaNo, @dosyaTip, @sicilNo, @adSoyad, @sira, @toplamTutar, @yil, @ay, @createDate);
            select cast(scope_identity() as int);
            """,
            new Dictionary<string, object?>
            {
                ["@periodId"] = periodId,
                ["@dosyaNo"] = dosyaNo,
                ["@dosyaTip"] = dosyaTip,
                ["@sicilNo"] = sicilNo,
                ["@adSoyad"] = adSoyad,
                ["@sira"] = sira,
                ["@toplamTutar"] = toplamTutar,
                ["@yil"] = yil,
                ["@ay"] = ay,
                ["@createDate"] = DateTime.Now
            });

    /// <summary>
    /// Adds one movement row under a header. DeleteAccrualPeriodAsync and
    /// GetDonemHareketleriByDosyaNoAsync find these rows through Baslik_ID.
    /// </summary>
    public Task InsertAccrualDetailAsync(int baslikId, string sicilNo, string kazancTip,
        string kesintiTip, decimal kesintiTutar) =>
        ExecuteAsync("""
            insert into dbo.ATA_T_HESAPHAREKET_KESTAKIP
                (Baslik_ID, SicilNo, KazancTip, KesintiTip, KesintiTutar)
            values
                (@baslikId, @sicilNo, @kazancTip, @kesintiTip, @kesintiTutar)
            """,
            new Dictionary<string, object?>
            {
                ["@baslikId"] = baslikId,
                ["@sicilNo"] = sicilNo,
                ["@kazancTip"] = kazancTip,
                ["@kesintiTip"] = kesintiTip,
                ["@kesintiTutar"] = kesintiTutar
            });

    /// <summary>
    /// Stores a net pay row for a person and period, with DURUM 'True'. BuildSicilMapAsync and the
    /// export queries read ISYERI and SICILNO back by MERNISNO, year and month.
    /// </summary>
    public Task InsertAccrualHakedisAsync(string isyeri, string sicilNo, string mernis,
        string yil, string ay, decimal neti) =>
        ExecuteAsync("""
            insert into dbo.ATA_T_HESAPDONEMHAKEDIS_KESTAKIP
                (ISYERI, SICILNO, MERNISNO, YIL, AY, NETI, DURUM)
            values
                (@isyeri, @sicilNo, @mernis, @yil, @ay, @neti, 'True')
            """,
            new Dictionary<string, object?>
            {
                ["@isyeri"] = isyeri,
                ["@sicilNo"] = sicilNo,
                ["@mernis"] = mernis,
                ["@yil"] = yil,
                ["@ay"] = ay,
                ["@neti"] = neti
            });

    /// <summary>
    /// Sums Tip 3, payroll-marked documents of one deduction type, per document date and TC, within
    /// the given period. Each correlated subquery takes the first matching hakedis or header row
    /// with no order by, so when several rows match, which one appears is not fixed. AdSoyad is
    /// taken from a header whose SicilNo equals the case TC.
    /// </summary>
    public Task<DataTable> GetExportDataByKesintiTipAsync(string kesintiTipId, string yil, string ay) =>
        QueryAsync("""
            select
                (select top 1 HESHAK.ISYERI
                 from ATA_T_HESAPDONEMHAKEDIS_KESTAKIP AS HESHAK
                 where try_cast(HESHAK.AY as int)  = month(HAR.Tarih)
                   and try_cast(HESHAK.YIL as int) = year(HAR.Tarih)
                   and HESHAK.MERNISNO = ICDOS.TC) AS ISYERI,
                (select top 1 HESHAK.SICILNO
                 from ATA_T_HESAPDONEMHAKEDIS_KESTAKIP AS HESHAK
                 where try_cast(HESHAK.AY as int)  = month(HAR.Tarih)
                   and try_cast(HESHAK.YIL as int) = year(HAR.Tarih)
                   and HESHAK.MERNISNO = ICDOS.TC) AS SICILNO,
                (select top 1 bas.AdSoyad
                    from ATA_T_HESAPBASLIK_KESTAKIP AS bas
                    where bas.SicilNo = ICDOS.TC) AS AdSoyad,
                sum(HAR.Tutar) as Tutar
            from ATA_T_ICRADOSYAEKBELGE_KESTAKIP AS HAR
            inner join ATA_T_ICRADOSYA_KESTAKIP AS ICDOS on HAR.IcraDosya_ID = ICDOS.ID
            where ICDOS.KesintiTip_ID = @kesintiTipId
              and isnull(HAR.PuantajYansit, 0) = 1
              and HAR.Tip = 3
              and year(HAR.Tarih)  = try_cast(@yil as int)
              and month(HAR.Tarih) = try_cast(@ay as int)
            group by HAR.Tarih, ICDOS.TC
            """,
            new Dictionary<string, object?>
            {
                ["@kesintiTipId"] = kesintiTipId,
                ["@yil"] = yil,
                ["@ay"] = ay
            });

    /// <summary>
    /// Builds the payment list for one period. Tip 3, payroll-marked documents are summed per file,
    /// office, bank and type, with workplace and sicil taken from that month's hakedis rows. The
    /// inner join to offices drops documents whose case has no office row. Sirano numbers rows in
    /// whatever order SQL Server produces, since it orders by a constant.
    /// </summary>
    public async Task<DataTable> GetOdemeListesiAsync(string yil, string ay)
    {
        var table = await QueryAsync("""
            select
                ROW_NUMBER() OVER(ORDER BY (SELECT 1)) as Sirano,
                ICDAI.IcraDai      AS IcraDairesi,
                cast(sum(HAR.Tutar) as decimal(28,2)) as Tutar,
                ICDBAN.UNVAN       AS BankaAdi,
                ICDBAN.IBAN,
                ICDOS.TC,
                ICDOS.DosyaNo,
                KESTIP.KesintiTip,
                year(HAR.Tarih)    AS OdemeYil,
                month(HAR.Tarih)   AS OdemeAy,
                (select top 1 HESHAK.ISYERI
                 from ATA_T_HESAPDONEMHAKEDIS_KESTAKIP AS HESHAK
                 where try_cast(HESHAK.AY  as int) = month(HAR.Tarih)
                   and try_cast(HESHAK.YIL as int) = year(HAR.Tarih)
                   and HESHAK.MERNISNO = ICDOS.TC) AS ISYERI,
                (select top 1 HESHAK.SICILNO
                 from ATA_T_HESAPDONEMHAKEDIS_KESTAKIP AS HESHAK
                 where try_cast(HESHAK.AY  as int) = month(HAR.Tarih)
                   and try_cast(HESHAK.YIL as int) = year(HAR.Tarih)
                   and HESHAK.MERNISNO = ICDOS.TC) AS SICILNO
            from ATA_T_ICRADOSYAEKBELGE_KESTAKIP AS HAR
            inner join ATA_T_ICRADOSYA_KESTAKIP        ICDOS  on HAR.IcraDosya_ID      = ICDOS.ID
            inner join dbo.ATA_T_ICRADAIRESI_KESTAKIP  ICDAI  on ICDAI.ID              = ICDOS.IcraDairesi_ID
            left  join dbo.ATA_T_ICRADAIRESIBANKA_KESTAKIP ICDBAN on ICDOS.IcraDairesiBanka_ID = ICDBAN.ID
            left  join dbo.ATA_T_KESINTITIP_KESTAKIP   KESTIP on ICDOS.KesintiTip_ID   = KESTIP.ID
            where isnull(HAR.PuantajYansit, 0) = 1
              and HAR.Tip = 3
              and year(HAR.Tarih)  = try_cast(@yil as int)
              and month(HAR.Tarih) = try_cast(@ay  as int)
            group by
                year(HAR.Tarih), month(HAR.Tarih),
                ICDOS.TC, ICDAI.IcraDai, ICDBAN.UNVAN, ICDBAN.IBAN,
                ICDOS.KesintiTip_ID, ICDOS.DosyaNo, KESTIP.KesintiTip
            """,
            new Dictionary<string, object?> { ["@yil"] = yil, ["@ay"] = ay });

        var personelMap = await BuildPersonelMapAsync();

        table.Columns.Add("PersonelAdSoyad", typeof(string));
        table.Columns.Add("Aciklama", typeof(string));

        // Adds a display name and a payment description to each row; an unknown TC is shown as the
        // name.
        foreach (DataRow row in table.Rows)
        {
            var tc = row["TC"]?.ToString()?.Trim() ?? string.Empty;
            var adSoyad = personelMap.TryGetValue(tc, out var ad) ? ad : tc;
            var dosyaNo = row["DosyaNo"]?.ToString() ?? string.Empty;
            var kesintiTip = row["KesintiTip"]?.ToString() ?? string.Empty;
            // OdemeYil and OdemeAy come from year() and month(), so they hold integers, and the
            // month is padded to two digits. Example: OdemeAy 3 gives 03, and Aciklama reads
            // '<name> <DosyaNo> <KesintiTip> ÖDM.<year>/03'.
            var odemeYil = row["OdemeYil"]?.ToString() ?? yil;
            var odemeAy = int.TryParse(row["OdemeAy"]?.ToString() ?? ay, out var ayInt)
                ? ayInt.ToString("00")
                : row["OdemeAy"]?.ToString() ?? ay;
            row["PersonelAdSoyad"] = adSoyad;
            row["Aciklama"] = $"{adSoyad} {dosyaNo} {kesintiTip} ÖDM.{odemeYil}/{odemeAy}";
        }
        return table;
    }

    /// <summary>
    /// Returns every column of the case with that ID, or an empty table. Callers read the columns
    /// by their stored names.
    /// </summary>
    public Task<DataTable> GetDeductionCaseAsync(int id) =>
        QueryAsync("select top 1 * from dbo.ATA_T_ICRADOSYA_KESTAKIP where ID = @id",
            new Dictionary<string, object?> { ["@id"] = id });

    /// <summary>
    /// Chosen when type is an int. The byte overload further down also returns the image bytes. The
    /// derived table renames DosyaAdı, so the outer query and callers use DosyaAdi.
    /// </summary>
    public Task<DataTable> GetCaseDocumentsAsync(int caseId, int type) =>
        QueryAsync("""
            select ID, Tarih, DosyaAdi, DosyaYolu, Tutar, Aciklama, PuantajYansit, UniqKey
            from (
                select ID, Tarih, [DosyaAdı] as DosyaAdi, DosyaYolu, Tutar, Aciklama, PuantajYansit, UniqKey, IcraDosya_ID, Tip
                from dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP
            ) documents
            where IcraDosya_ID = @caseId and Tip = @type
            order by Tarih desc, ID desc
            """,
            new Dictionary<string, object?> { ["@caseId"] = caseId, ["@type"] = type });

    /// <summary>
    /// Returns an empty result with the same columns when the rule table does not exist. Otherwise
    /// returns the case's rules ordered by ID.
    /// </summary>
    public Task<DataTable> GetDeductionRulesAsync(int caseId) =>
        QueryAsync("""
            if object_id(N'dbo.ATA_T_KESINTIORANTANIM_KESTAKIP', N'U') is null
            begin
                select top 0
                    cast(null as int) as ID, cast(null as bit) as Secim,
                    cast(null as nvarchar(50)) as KazancTip, cast(null as nvarchar(20)) as TutarOran,
                    cast(null as decimal(18,2)) as Deger, cast(null as nvarchar(50)) as KesintiTip,
                    cast(null as int) as IcraDosya_ID
            end
            else
            begin
                select ID, Secim, KazancTip, TutarOran, Deger, KesintiTip, IcraDosya_ID
                from dbo.ATA_T_KESINTIORANTANIM_KESTAKIP
                where IcraDosya_ID = @caseId
                order by ID
            end
            """,
            new Dictionary<string, object?> { ["@caseId"] = caseId });

    /// <summary>
    /// Inserts a document row without any image and returns its ID. A null date is stored as NULL
    /// through AddParameters. A missing uniqueKey gets a new GUID, so DeleteCaseDocumentAsync can
    /// address the row later.
    /// </summary>
    public async Task<int> SaveCaseDocumentAsync(int caseId, int type, DateTime? date, string fileName, string filePath, decimal amount, string description, bool reflectToPayroll, Guid? uniqueKey = null)
    {
        var sql = """
            insert into dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP
                (PuantajYansit, IcraDosya_ID, Tarih, [DosyaAdı], DosyaYolu, Aciklama, Tip, Tutar, UniqKey)
            values
                (@reflectToPayroll, @caseId, @date, @fileName, @filePath, @description, @type, @amount, @uniqueKey);
            select cast(scope_identity() as int);
            """;
        var p = new Dictionary<string, object?>
        {
            ["@caseId"] = caseId, ["@type"] = type, ["@date"] = date,
            ["@fileName"] = fileName, ["@filePath"] = filePath, ["@amount"] = amount,
            ["@description"] = description, ["@reflectToPayroll"] = reflectToPayroll,
            ["@uniqueKey"] = uniqueKey ?? Guid.NewGuid()
        };
        return await ExecuteScalarIntAsync(sql, p);
    }

    public Task DeleteCaseDocumentAsync(Guid uniqueKey) =>
        ExecuteAsync("""
            declare @documentId int;
            select @documentId = ID from dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP where UniqKey = @uniqueKey;
            delete from dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP where UniqKey = @uniqueKey;
            if object_id(N'dbo.ATA_T_RESIMLER_KESTAKIP', N'U') is not null
                delete from dbo.ATA_T_RESIMLER_KESTAKIP where DosyaEkbelge_ID = @documentId;
            """,
            new Dictionary<string, object?> { ["@uniqueKey"] = uniqueKey });

    /// <summary>
    /// An id that is null, zero or negative inserts a new type and returns its identity. A positive
    /// id updates that row and returns the same id, even when no row has it.
    /// </summary>
    public async Task<int> SaveDeductionTypeAsync(int? id, string name)
    {
        if (id is null or <= 0)
        {
            return await ExecuteScalarIntAsync("""
                insert into dbo.ATA_T_KESINTITIP_KESTAKIP (KesintiTip) values (@name);
                select cast(scope_identity() as int);
                """,
                new Dictionary<string, object?> { ["@name"] = name });
        }

        await ExecuteAsync(
            "update dbo.ATA_T_KESINTITIP_KESTAKIP set KesintiTip = @name where ID = @id",
            new Dictionary<string, object?> { ["@id"] = id, ["@name"] = name });
        return id.Value;
    }

    /// <summary>
    /// Blank optional text values are stored as NULL, and a null deger as DBNull; kazancTip and
    /// secim are stored as given. caseId is written only on insert, so an update never moves a rule
    /// to another case.
    /// </summary>
    public async Task SaveDeductionRuleAsync(int? id, int caseId, string kazancTip, string? tutarOran, decimal? deger,
        string? kesintiTip, string? tc, string? dosyaNo, bool secim)
    {
        if (id is null or <= 0)
        {
            await ExecuteAsync("""
                insert into dbo.ATA_T_KESINTIORANTANIM_KESTAKIP
                    (IcraDosya_ID, KazancTip, TutarOran, Deger, KesintiTip, TC, DosyaNo, Secim)
                values
                    (@caseId, @kazancTip, @tutarOran, @deger, @kesintiTip, @tc, @dosyaNo, @secim)
                """,
                new Dictionary<string, object?>
                {
                    ["@caseId"] = caseId,
                    ["@kazancTip"] = kazancTip,
                    ["@tutarOran"] = string.IsNullOrWhiteSpace(tutarOran) ? DBNull.Value : (object)tutarOran,
                    ["@deger"] = (object?)deger ?? DBNull.Value,
                    ["@kesintiTip"] = string.IsNullOrWhiteSpace(kesintiTip) ? DBNull.Value : (object)kesintiTip,
                    ["@tc"] = string.IsNullOrWhiteSpace(tc) ? DBNull.Value : (object)tc,
                    ["@dosyaNo"] = string.IsNullOrWhiteSpace(dosyaNo) ? DBNull.Value : (object)dosyaNo,
                    ["@secim"] = secim
                });
            return;
        }

        await ExecuteAsync("""
            update dbo.ATA_T_KESINTIORANTANIM_KESTAKIP
            set KazancTip  = @kazancTip,
                TutarOran  = @tutarOran,
                Deger      = @deger,
                KesintiTip = @kesintiTip,
                TC         = @tc,
                DosyaNo    = @dosyaNo,
                Secim      = @secim
            where ID = @id
            """,
            new Dictionary<string, object?>
            {
                ["@id"] = id.Value,
                ["@kazancTip"] = kazancTip,
                ["@tutarOran"] = string.IsNullOrWhiteSpace(tutarOran) ? DBNull.Value : (object)tutarOran,
                ["@deger"] = (object?)deger ?? DBNull.Value,
                ["@kesintiTip"] = string.IsNullOrWhiteSpace(kesintiTip) ? DBNull.Value : (object)kesintiTip,
                ["@tc"] = string.IsNullOrWhiteSpace(tc) ? DBNull.Value : (object)tc,
                ["@dosyaNo"] = string.IsNullOrWhiteSpace(dosyaNo) ? DBNull.Value : (object)dosyaNo,
                ["@secim"] = secim
            });
    }

    /// <summary>
    /// Compares ERP amounts with local paid amounts per TC, year and month. Both sides are folded
    /// into totals keyed by BuildComparisonKey, and a row is emitted only for each ERP key, so
    /// local totals without an ERP counterpart do not appear. FARK is ERP total minus local total.
    /// Example: ERP rows of 500 and 250 against a local 600 give TOPLAM_TUTAR 750, ODENEN_TUTAR 600
    /// and FARK 150.
    /// </summary>
    public async Task<DataTable> GetErpComparisonReportAsync(string yil, string ay)
    {
        var erpTable = await _erp.GetKarsilastirmaRaporuAsync(yil, ay);

        // Yil and Ay are select-list aliases, which WHERE cannot see, so the filter repeats the
        // expressions on Tarih.
        var localTable = await QueryAsync("""
            select TC, YEAR(Tarih) Yil, MONTH(Tarih) Ay, OdenenTutar
            from dbo.ATA_T_ICRADOSYA_KESTAKIP
            where YEAR(Tarih) = try_cast(@yil as int)
              and MONTH(Tarih) = try_cast(@ay as int)
            """,
            new Dictionary<string, object?> { ["@yil"] = yil, ["@ay"] = ay });

        // Uses the dictionary's default case-sensitive key comparison. BuildComparisonKey
        // normalizes the keys on both sides.
        var localTotals = new Dictionary<string, decimal>();
        foreach (DataRow row in localTable.Rows)
        {
            var key = BuildComparisonKey(row["TC"], row["Yil"], row["Ay"]);
            var amount = row["OdenenTutar"] == DBNull.Value ? 0m : Convert.ToDecimal(row["OdenenTutar"]);
            // Several cases for the same TC and period add up under one key.
            localTotals[key] = localTotals.TryGetValue(key, out var current) ? current + amount : amount;
        }

        var erpTotals = new Dictionary<string, (string Isyeri, string Sicil, string Tc, string Yil, string Ay, decimal Toplam)>();
        foreach (DataRow row in erpTable.Rows)
        {
            // Without an IDTCNO column, every ERP row gets an empty TC, so all rows of the same
            // year and month fall into one key.
            var tc = erpTable.Columns.Contains("IDTCNO")
                ? row["IDTCNO"]?.ToString() ?? string.Empty
                : string.Empty;
            // A DBNull YIL or AY becomes an empty string through DBNull.ToString(), not the method
            // argument; the fallback applies only to a null reference.
            var yilValue = row["YIL"]?.ToString() ?? yil;
            var ayValue = row["AY"]?.ToString() ?? ay;
            var key = BuildComparisonKey(tc, yilValue, ayValue);
            var tutar = row["TUTAR"] == DBNull.Value ? 0m : Convert.ToDecimal(row["TUTAR"]);

            // The first ERP row for a key fixes ISYERI and SICILNO. Later rows only add their
            // TUTAR.
            if (erpTotals.TryGetValue(key, out var existing))
            {
                erpTotals[key] = (existing.Isyeri, existing.Sicil, existing.Tc, existing.Yil, existing.Ay, existing.Toplam + tutar);
            }
            else
            {
                erpTotals[key] = (
                    row["ISYERI"]?.ToString() ?? string.Empty,
                    row["SICILNO"]?.ToString() ?? string.Empty,
                    tc,
                    yilValue,
                    ayValue,
                    tutar);
            }
        }

        var comparison = new DataTable();
        comparison.Columns.Add("ISYERI", typeof(string));
        comparison.Columns.Add("SICILNO", typeof(string));
        comparison.Columns.Add("IDTCNO", typeof(string));
        comparison.Columns.Add("YIL", typeof(string));
        comparison.Columns.Add("AY", typeof(string));
        comparison.Columns.Add("TOPLAM_TUTAR", typeof(decimal));
        comparison.Columns.Add("ODENEN_TUTAR", typeof(decimal));
        comparison.Columns.Add("FARK", typeof(decimal));

        foreach (var item in erpTotals)
        {
            var localTotal = localTotals.TryGetValue(item.Key, out var value) ? value : 0m;
            comparison.Rows.Add(
                item.Value.Isyeri,
                item.Value.Sicil,
                item.Value.Tc,
                item.Value.Yil,
                item.Value.Ay,
                item.Value.Toplam,
                localTotal,
                item.Value.Toplam - localTotal);
        }

        return comparison;
    }

    /// <summary>
    /// Lists the headers of the closed period that matches yil and ay. DosyaTip is tried as a type
    /// ID: when it joins, the type name is shown, otherwise the stored value. Case amounts come
    /// from the case table's current values, found by DosyaNo with top 1, so they show the case as
    /// it is now rather than at closing.
    /// </summary>
    public async Task<DataTable> GetKapatilmisDonemListesiAsync(string yil, string ay) =>
        await QueryAsync("""
            select
                bas.SicilNo,
                bas.AdSoyad,
                bas.DosyaNo,
                isnull(tip.KesintiTip, bas.DosyaTip) as DosyaTip,
                bas.Sıra as Sira,
                cast(isnull((select top 1 BorcTutar from dbo.ATA_T_ICRADOSYA_KESTAKIP where DosyaNo = bas.DosyaNo), 0)
                    + isnull((select top 1 Ektutar from dbo.ATA_T_ICRADOSYA_KESTAKIP where DosyaNo = bas.DosyaNo), 0) as decimal(18,2)) as ToplamDosyaTutari,
                cast(isnull((select top 1 OdenenTutar from dbo.ATA_T_ICRADOSYA_KESTAKIP where DosyaNo = bas.DosyaNo), 0) as decimal(18,2)) as ToplamOdenen,
                cast(isnull((select top 1 BorcTutar from dbo.ATA_T_ICRADOSYA_KESTAKIP where DosyaNo = bas.DosyaNo), 0)
                    + isnull((select top 1 Ektutar from dbo.ATA_T_ICRADOSYA_KESTAKIP where DosyaNo = bas.DosyaNo), 0)
                    - isnull((select top 1 OdenenTutar from dbo.ATA_T_ICRADOSYA_KESTAKIP where DosyaNo = bas.DosyaNo), 0) as decimal(18,2)) as Kalan,
                cast(bas.ToplamTutar as decimal(18,2)) as ToplamTutar
            from dbo.ATA_T_HESAPBASLIK_KESTAKIP bas
            left join dbo.ATA_T_KESINTITIP_KESTAKIP tip on tip.ID = try_cast(bas.DosyaTip as int)
            inner join dbo.ATA_T_HESAPDONEMKAPATMA_KESTAKIP kap
                on kap.ID = bas.DONEMKAPATMA_ID
                and try_cast(kap.[Yıl] as int) = try_cast(@yil as int)
                and try_cast(kap.Ay as int) = try_cast(@ay as int)
            order by bas.AdSoyad, bas.DosyaNo
            """,
            new Dictionary<string, object?> { ["@yil"] = yil, ["@ay"] = ay });

    public Task ExportOdemeListesiAsync(DataTable table, string filePath, string firmaAdi, string yil, string ay) =>
        _erp.ExportOdemeListesiAsync(table, filePath, firmaAdi, yil, ay);

    public Task<DataTable> GetKarsilastirmaRaporuAsync(string yil, string ay) =>
        _erp.GetKarsilastirmaRaporuAsync(yil, ay);


    /// <summary>
    /// Shortcut for name-only edits. On update it also writes empty city, phone, e-mail and
    /// contact, and sets Aktif to 1, replacing any values stored before.
    /// </summary>
    public async Task<int> SaveEnforcementOfficeAsync(int? id, string name)
        => await SaveEnforcementOfficeAsync(id, name, string.Empty, string.Empty, string.Empty, string.Empty, true);

    /// <summary>
    /// A null or non-positive id inserts a row and returns the new identity. Otherwise the row is
    /// updated and the same id returned.
    /// </summary>
    public async Task<int> SaveEnforcementOfficeAsync(
        int? id,
        string name,
        string city,
        string phone,
        string email,
        string contactPerson,
        bool active = true)
    {
        var parameters = new Dictionary<string, object?>
        {
            ["@name"] = name,
            ["@city"] = city,
            ["@phone"] = phone,
            ["@email"] = email,
            ["@contactPerson"] = contactPerson,
            ["@active"] = active,
        };

        if (id is null or <= 0)
        {
            return await ExecuteScalarIntAsync("""
                insert into dbo.ATA_T_ICRADAIRESI_KESTAKIP (IcraDai, Sehir, Telefon, EPosta, KontaktKisi, Aktif)
                values (@name, @city, @phone, @email, @contactPerson, @active);
                select cast(scope_identity() as int);
                """,
                parameters);
        }

        // The id parameter is added only for the update, because the insert text does not
        // reference it.
        parameters["@id"] = id;
        await ExecuteAsync("""
            update dbo.ATA_T_ICRADAIRESI_KESTAKIP
            set IcraDai = @name, Sehir = @city, Telefon = @phone, EPosta = @email, KontaktKisi = @contactPerson, Aktif = @active
            where ID = @id
            """,
            parameters);
        return id.Value;
    }

    public async Task<int> SaveBankAsync(int? id, int officeId, string title, string iban, string accountNumber, bool active = true)
    {
        var parameters = new Dictionary<string, object?>
        {
            ["@id"] = id,
            ["@officeId"] = officeId,
            ["@title"] = title,
            ["@iban"] = iban,
            ["@accountNumber"] = accountNumber,
            ["@active"] = active,
        };

        if (id is null or <= 0)
        {
            return await ExecuteScalarIntAsync("""
                insert into dbo.ATA_T_ICRADAIRESIBANKA_KESTAKIP (IcraDai_ID, UNVAN, IBAN, HESAPNO, Aktif)
                values (@officeId, @title, @iban, @accountNumber, @active);
                select cast(scope_identity() as int);
                """,
                parameters);
        }

        await ExecuteAsync("""
            update dbo.ATA_T_ICRADAIRESIBANKA_KESTAKIP
            set IcraDai_ID = @officeId, UNVAN = @title, IBAN = @iban, HESAPNO = @accountNumber, Aktif = @active
            where ID = @id
            """,
            parameters);
        return id.Value;
    }

    /// <summary>
    /// Marks a row deleted by setting IsDelete = 1 when the table has that column, and otherwise
    /// deletes the row. The name is wrapped in brackets with any ] doubled, and for the string
    /// literal inside col_length any ' is doubled as well. Example: tableName A]B becomes [A]]B],
    /// and a null tableName becomes []. The column check and the change run on separate
    /// connections.
    /// </summary>
    public async Task SoftDeleteAsync(string tableName, int id)
    {
        var quotedName = "[" + (tableName ?? string.Empty).Replace("]", "]]") + "]";
        var literalName = quotedName.Replace("'", "''");
        // SQL Server compiles a whole batch first and stops at a missing IsDelete column, so the
        // column test runs as its own query and only the statement it chooses is sent.
        var hasIsDelete = await ExecuteScalarIntAsync(
            $"select case when col_length(N'dbo.{literalName}', N'IsDelete') is not null then 1 else 0 end") == 1;
        await ExecuteAsync(hasIsDelete
                ? $"update dbo.{quotedName} set IsDelete = 1 where ID = @id;"
                : $"delete from dbo.{quotedName} where ID = @id;",
            new Dictionary<string, object?> { ["@id"] = id });
    }

    /// <summary>
    /// The column name is interpolated into the SQL. The three public callers below pass fixed
    /// column names.
    /// </summary>
    private Task<int> CountLinkedDeductionCasesAsync(string columnName, int id) =>
        ExecuteScalarIntAsync($"select count(1) from dbo.ATA_T_ICRADOSYA_KESTAKIP where {columnName} = @id",
            new Dictionary<string, object?> { ["@id"] = id });

    public Task<int> CountDeductionCasesForTypeAsync(int deductionTypeId) =>
        CountLinkedDeductionCasesAsync("KesintiTip_ID", deductionTypeId);

    public Task<int> CountDeductionCasesForOfficeAsync(int officeId) =>
        CountLinkedDeductionCasesAsync("IcraDairesi_ID", officeId);

    public Task<int> CountDeductionCasesForBankAsync(int bankId) =>
        CountLinkedDeductionCasesAsync("IcraDairesiBanka_ID", bankId);

    public async Task<int> SaveDeductionCaseAsync(Dictionary<string, object?> values)
    {
        // A missing or null @id counts as 0 and takes the insert branch. Convert.ToInt32 throws
        // for a non-numeric value.
        var id = values.TryGetValue("@id", out var raw) ? Convert.ToInt32(raw ?? 0) : 0;
        // Firma genel parametresi: borcu kalan dosyanın elle "Dosyayı Kapat" ile
        // kapatılmasına izin veriliyor mu?
        var allowClosingWithDebt = _settingsStore.Read().AllowClosingFileWithRemainingDebt;
        // A missing or non-bool @active counts as false.
        var selectedActive = values.TryGetValue("@active", out var activeObj)
            && activeObj is bool activeValue
            && activeValue;
        values["@manuelKapatildi"] = allowClosingWithDebt && !selectedActive;

        // On insert, the debt test uses @debtAmount. On update, it uses the stored KalanTutar,
        // falling back to @debtAmount when that column is NULL.
        if (id <= 0)
        {
            return await ExecuteScalarIntAsync("""
                insert into dbo.ATA_T_ICRADOSYA_KESTAKIP
                    (TC, DosyaNo, Alacakli, Tarih, KesintiTip_ID, IcraDairesi_ID, IcraDairesiBanka_ID,
                     SabitKesinti, SabitKesintiTutar, BorcTutar, Ektutar, OdenenTutar, Oncelik, DosyaNot, Durum,
                     ManuelKapatildi)
                values
                    (@tc, @fileNo, @claimant, @fileDate, @deductionTypeId, @officeId, @bankId,
                     @hasFixedAmount, @fixedAmount, @debtAmount, @extraAmount, @paidAmount, @priority, @note,
                     CASE WHEN @manuelKapatildi = 1 THEN @active WHEN @debtAmount > 0 THEN 1 ELSE @active END,
                     @manuelKapatildi);
                select cast(scope_identity() as int);
                """,
                values);
        }

        await ExecuteAsync("""
            update dbo.ATA_T_ICRADOSYA_KESTAKIP
            set TC = @tc, DosyaNo = @fileNo, Alacakli = @claimant, Tarih = @fileDate,
                KesintiTip_ID = @deductionTypeId, IcraDairesi_ID = @officeId, IcraDairesiBanka_ID = @bankId,
                SabitKesinti = @hasFixedAmount, SabitKesintiTutar = @fixedAmount,
                BorcTutar = @debtAmount, Ektutar = @extraAmount, OdenenTutar = @paidAmount,
                Oncelik = @priority, DosyaNot = @note,
                Durum = CASE WHEN @manuelKapatildi = 1 THEN @active
                             WHEN ISNULL(KalanTutar, @debtAmount) > 0 THEN 1
                             ELSE @active END,
                ManuelKapatildi = @manuelKapatildi
            where ID = @id
            """, values);
        return id;
    }

    /// <summary>
    /// Returns the non-null priorities of a person's other open cases in ascending order. excludeId
    /// leaves out the case being edited.
    /// </summary>
    public async Task<System.Collections.Generic.List<int>> GetActivePrioritiesAsync(string tc, int excludeId)
    {
        var table = await QueryAsync(
            """
            select Oncelik from dbo.ATA_T_ICRADOSYA_KESTAKIP
            where TC = @tc and ISNULL(Durum, 1) = 1 and ID <> @excludeId and Oncelik is not null
            order by Oncelik
            """,
            new System.Collections.Generic.Dictionary<string, object?> { ["@tc"] = tc, ["@excludeId"] = excludeId });
        // Convert.ToInt32 accepts whatever numeric type Oncelik has in the database.
        return System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(
            System.Linq.Enumerable.Cast<DataRow>(table.Rows), r => Convert.ToInt32(r["Oncelik"])));
    }

    /// <summary>
    /// True when another open case of the same TC already uses this priority. Open means Durum 1 or
    /// NULL, as in the other priority checks.
    /// </summary>
    public async Task<bool> HasActivePriorityConflictAsync(string tc, int priority, int excludeId)
    {
        var count = await ExecuteScalarIntAsync(
            """
            select count(1) from dbo.ATA_T_ICRADOSYA_KESTAKIP
            where TC = @tc and ISNULL(Durum, 1) = 1 and ID <> @excludeId and Oncelik = @priority
            """,
            new System.Collections.Generic.Dictionary<string, object?>
            {
                ["@tc"] = tc,
                ["@priority"] = priority,
                ["@excludeId"] = excludeId
            });
        return count > 0;
    }

    /// <summary>
    /// Counts a person's open cases other than excludeId, with the same Durum rule.
    /// </summary>
    public Task<int> GetActiveDeductionCaseCountAsync(string tc, int excludeId)
        => ExecuteScalarIntAsync(
            "select count(*) from dbo.ATA_T_ICRADOSYA_KESTAKIP\r\nwhere TC = @tc and ISNULL(Durum, 1) = 1 and ID <> @excludeId",
            new System.Collections.Generic.Dictionary<string, object?>
            {
                ["@tc"] = tc,
                ["@excludeId"] = excludeId,
            });

    /// <summary>
    /// Creates default rule rows for a case from the ERP definition list. Each ERP row with TIP 1
    /// or 2 and a non-blank ACIKLAMA becomes a rule whose KazancTip is that row's Code. It is
    /// skipped when the case already has a rule with that KazancTip, ignoring case. Only
    /// IcraDosya_ID, KazancTip, TC and DosyaNo are set, and each insert runs as its own command.
    /// </summary>
    public async Task OtomatikKesintioranTanimOlusturAsync(string dosyaNo, string tc, long icraDosyaId)
    {
        var erpTanimlar = await _erp.GetKykTanimAsync();
        var mevcut = await QueryAsync(
            "select KazancTip from dbo.ATA_T_KESINTIORANTANIM_KESTAKIP where IcraDosya_ID = @icraDosyaId",
            new Dictionary<string, object?> { ["@icraDosyaId"] = icraDosyaId });
        var mevcutSet = new System.Collections.Generic.HashSet<string>(
            System.Linq.Enumerable.Select(mevcut.AsEnumerable(), r => r["KazancTip"]?.ToString() ?? ""),
            StringComparer.OrdinalIgnoreCase);

        foreach (DataRow erpRow in erpTanimlar.Rows)
        {
            var tip = erpRow["TIP"]?.ToString() ?? "";
            if (tip != "1" && tip != "2") continue;
            if (string.IsNullOrWhiteSpace(erpRow["ACIKLAMA"]?.ToString())) continue;
            var code = erpRow["Code"]?.ToString() ?? "";
            if (mevcutSet.Contains(code)) continue;
            await ExecuteAsync(
                """
                insert into dbo.ATA_T_KESINTIORANTANIM_KESTAKIP
                    (IcraDosya_ID, KazancTip, TC, DosyaNo)
                values
                    (@icraDosyaId, @kazancTip, @tc, @dosyaNo)
                """,
                new Dictionary<string, object?>
                {
                    ["@icraDosyaId"] = icraDosyaId,
                    ["@kazancTip"] = code,
                    ["@tc"] = tc,
                    ["@dosyaNo"] = dosyaNo
                });
        }
    }

    /// <summary>
    /// Permission columns come back as bits with NULL read as 0, while a NULL Aktif reads as 1.
    /// </summary>
    public Task<DataTable> GetUsersAsync() =>
        QueryAsync("""
            select ID, UsersName, Email,
                cast(isnull(YetkiDosyIslemleri, 0) as bit)       as YetkiDosyIslemleri,
                cast(isnull(YetkiHesaplamaIslemleri, 0) as bit)  as YetkiHesaplamaIslemleri,
                cast(isnull(YetkiTanimlamaIslemleri, 0) as bit)  as YetkiTanimlamaIslemleri,
                cast(isnull(Yetki5, 0) as bit) as Yetki5,
                cast(isnull(Aktif, 1) as bit)  as Aktif
            from dbo.USERTABLE
            order by UsersName
            """);

    public async Task<int> SaveUserAsync(Dictionary<string, object?> values)
    {
        // Yalnızca yeni şifre verilmişse hashle — boş (güncelleme) şifreyi değiştirmemeli
        if (values.TryGetValue("@password", out var pwRaw) &&
            pwRaw is string pwStr &&
            !string.IsNullOrEmpty(pwStr))
        {
            values["@password"] = PasswordHashing.Hash(pwStr);
        }

        var id = values.TryGetValue("@id", out var raw) ? Convert.ToInt32(raw ?? 0) : 0;
        // On insert, an empty @password is stored as the empty string it is, since only non-empty
        // values are hashed.
        if (id <= 0)
        {
            return await ExecuteScalarIntAsync("""
                insert into dbo.USERTABLE
                    (UsersName, Email, UserPassword, YetkiDosyIslemleri, YetkiHesaplamaIslemleri,
                     YetkiTanimlamaIslemleri, Yetki5, Aktif)
                values
                    (@userName, @email, @password, @filePermission, @calculationPermission,
                     @definitionPermission, @permission5, @active);
                select cast(scope_identity() as int);
                """,
                values);
        }

        // Şifre alanı boşsa (yeni girilmemişse) mevcut şifreyi koru
        await ExecuteAsync("""
            update dbo.USERTABLE
            set UsersName = @userName,
                Email = @email,
                UserPassword = case when @password is null or @password = N'' then UserPassword else @password end,
                YetkiDosyIslemleri = @filePermission,
                YetkiHesaplamaIslemleri = @calculationPermission,
                YetkiTanimlamaIslemleri = @definitionPermission,
                Yetki5 = @permission5, Aktif = @active
            where ID = @id
            """,
            values);
        return id;
    }

    /// <summary>
    /// Returns false when the user name is unknown or the current password does not verify.
    /// Otherwise stores the hash of newPassword and returns true. The user name is compared as
    /// given, without the trimming the reset methods below apply.
    /// </summary>
    public async Task<bool> ChangeOwnPasswordAsync(string userName, string currentPassword, string newPassword)
    {
        var table = await QueryAsync(
            "select UserPassword from dbo.USERTABLE where UsersName = @userName",
            new Dictionary<string, object?> { ["@userName"] = userName });
        if (table.Rows.Count == 0) return false;

        var stored = table.Rows[0]["UserPassword"]?.ToString();
        if (!PasswordHashing.Verify(stored, currentPassword, out _)) return false;

        await ExecuteAsync(
            "update dbo.USERTABLE set UserPassword = @newPassword where UsersName = @userName",
            new Dictionary<string, object?>
            {
                ["@userName"] = userName,
                ["@newPassword"] = PasswordHashing.Hash(newPassword)
            });
        return true;
    }

    /// <summary>
    /// Counts users other than excludeId with Aktif = 1 and Yetki5 = 1. A NULL Aktif is not counted
    /// here, although GetUsersAsync shows it as active.
    /// </summary>
    public Task<int> CountOtherActiveAdminsAsync(int excludeId) =>
        ExecuteScalarIntAsync(
            "select count(1) from dbo.USERTABLE where Aktif = 1 and Yetki5 = 1 and ID <> @id",
            new Dictionary<string, object?> { ["@id"] = excludeId });

    /// <summary>
    /// Looks up the trimmed user name and returns the first row, or null when none matches. The row
    /// stays attached to its DataTable.
    /// </summary>
    public async Task<DataRow?> GetUserForPasswordResetAsync(string userName)
    {
        var table = await QueryAsync(
            """
            select top 1 ID, UsersName, Email, Aktif, ResetCodeHash, ResetCodeExpiresUtc, ResetCodeAttempts
            from dbo.USERTABLE
            where UsersName = @userName
            """,
            new Dictionary<string, object?> { ["@userName"] = userName.Trim() });
        return table.Rows.Count > 0 ? table.Rows[0] : null;
    }

    /// <summary>
    /// Stores the code hash and expiry for the trimmed user name and resets the attempt counter to
    /// 0, so a new code starts with a fresh count.
    /// </summary>
    public Task SetPasswordResetCodeAsync(string userName, string codeHash, DateTime expiresUtc) =>
        ExecuteAsync(
            """
            update dbo.USERTABLE
            set ResetCodeHash = @codeHash, ResetCodeExpiresUtc = @expiresUtc, ResetCodeAttempts = 0
            where UsersName = @userName
            """,
            new Dictionary<string, object?>
            {
                ["@userName"] = userName.Trim(),
                ["@codeHash"] = codeHash,
                ["@expiresUtc"] = expiresUtc
            });

    /// <summary>
    /// A NULL counter is treated as 0, so the first failure stores 1.
    /// </summary>
    public Task IncrementPasswordResetAttemptsAsync(string userName) =>
        ExecuteAsync(
            """
            update dbo.USERTABLE
            set ResetCodeAttempts = isnull(ResetCodeAttempts, 0) + 1
            where UsersName = @userName
            """,
            new Dictionary<string, object?> { ["@userName"] = userName.Trim() });

    /// <summary>
    /// Stores the new password's hash and sets the three reset columns to NULL in one statement, so
    /// the used code's hash no longer exists.
    /// </summary>
    public Task CompletePasswordResetAsync(string userName, string newPassword) =>
        ExecuteAsync(
            """
            update dbo.USERTABLE
            set UserPassword = @newPasswordHash,
                ResetCodeHash = NULL, ResetCodeExpiresUtc = NULL, ResetCodeAttempts = NULL
            where UsersName = @userName
            """,
            new Dictionary<string, object?>
            {
                ["@userName"] = userName.Trim(),
                ["@newPasswordHash"] = PasswordHashing.Hash(newPassword)
            });

    /// <summary>
    /// Reads the settings on every call and builds the connection string through the shared
    /// provisioner, so port, database name, credentials and encryption options all come from the
    /// stored settings. The connection is returned unopened, and callers open and dispose it.
    /// </summary>
    private SqlConnection CreateConnection()
    {
        var settings = _settingsStore.Read();
        return new SqlConnection(Calritix.Ded.Infrastructure.Persistence.KestakipDatabaseProvisioner.BuildConnectionString(
            settings.ServerName,
            settings.KestakipPort,
            settings.KestakipDatabaseName,
            settings.SqlUserName,
            settings.SqlPassword,
            settings.UseIntegratedSecurity,
            settings.TrustServerCertificate,
            settings.Encrypt,
            settings.KestakipProvider));
    }

    /// <summary>
    /// Adds each entry with AddWithValue, which infers the SQL type from the value's CLR type. null
    /// becomes DBNull so the parameter is still sent. Keys are used as parameter names and must
    /// carry the @ prefix.
    /// </summary>
    private static void AddParameters(SqlCommand command, IReadOnlyDictionary<string, object?>? parameters)
    {
        if (parameters is null)
        {
            return;
        }

        foreach (var parameter in parameters)
        {
            command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
        }
    }

    /// <summary>
    /// Brings older databases up to the columns and the table this service reads. Each alter or
    /// create is guarded by an existence check, so running it on every connection changes nothing
    /// once the schema is current. Adding Aktif as not null default 1 fills existing rows with 1.
    /// Missing office tables are left alone rather than created.
    /// </summary>
    private static async Task EnsureCompatibilitySchemaAsync(SqlConnection connection)
    {
        await using var command = connection.CreateCommand();
        command.CommandText = """
            if object_id(N'dbo.ATA_T_ICRADAIRESI_KESTAKIP', N'U') is not null
            begin
                if col_length(N'dbo.ATA_T_ICRADAIRESI_KESTAKIP', N'Sehir') is null
                    alter table dbo.ATA_T_ICRADAIRESI_KESTAKIP add Sehir nvarchar(100) null;
                if col_length(N'dbo.ATA_T_ICRADAIRESI_KESTAKIP', N'Telefon') is null
                    alter table dbo.ATA_T_ICRADAIRESI_KESTAKIP add Telefon nvarchar(50) null;
                if col_length(N'dbo.ATA_T_ICRADAIRESI_KESTAKIP', N'EPosta') is null
                    alter table dbo.ATA_T_ICRADAIRESI_KESTAKIP add EPosta nvarchar(150) null;
                if col_length(N'dbo.ATA_T_ICRADAIRESI_KESTAKIP', N'KontaktKisi') is null
                    alter table dbo.ATA_T_ICRADAIRESI_KESTAKIP add KontaktKisi nvarchar(150) null;
                if col_length(N'dbo.ATA_T_ICRADAIRESI_KESTAKIP', N'Aktif') is null
                    alter table dbo.ATA_T_ICRADAIRESI_KESTAKIP add Aktif bit not null default 1;
            end

            if object_id(N'dbo.ATA_T_ICRADAIRESIBANKA_KESTAKIP', N'U') is not null
            begin
                if col_length(N'dbo.ATA_T_ICRADAIRESIBANKA_KESTAKIP', N'Aktif') is null
                    alter table dbo.ATA_T_ICRADAIRESIBANKA_KESTAKIP add Aktif bit not null default 1;
            end

            if object_id(N'dbo.ATA_T_SYNC_HISTORY_DED', N'U') is null
            begin
                create table dbo.ATA_T_SYNC_HISTORY_DED
                (
                    ID int identity(1,1) not null primary key,
                    TriggeredBy nvarchar(150) null,
                    StartedAt datetime2 not null,
                    FinishedAt datetime2 null,
                    Status nvarchar(50) not null,
                    Message nvarchar(1000) null,
                    AffectedCount int not null default 0
                );
            end
            """;
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Inserts a document and, when fileData has bytes, its image in one transaction, returning the
    /// new document ID. This overload opens its own connection and does not run
    /// EnsureCompatibilitySchemaAsync. The caller supplies uniqKey.
    /// </summary>
    public async Task<int> SaveCaseDocumentAsync(int caseId, byte tip, DateTime? tarih, string dosyaAdi, string dosyaYolu, decimal tutar, string aciklama, bool puantajYansit, Guid uniqKey, byte[]? fileData)
    {
        using var connection = CreateConnection();
        await connection.OpenAsync();
        // BeginTransactionAsync returns a DbTransaction; the cast gives the SqlTransaction that
        // SqlCommand.Transaction needs.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();

        try
        {
            // Belge ekle
            const string docSql = """
                insert into dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP 
                    (IcraDosya_ID, Tarih, [DosyaAdı], DosyaYolu, Aciklama, Tip, Tutar, UniqKey, PuantajYansit)
                values 
                    (@caseId, @tarih, @dosyaAdi, @dosyaYolu, @aciklama, @tip, @tutar, @uniqKey, @puantajYansit);
                select cast(scope_identity() as int);
                """;

            using var cmdDoc = connection.CreateCommand();
            // SqlCommand throws when a command on a connection with an open transaction is not
            // enlisted in it, so every command here sets Transaction.
            cmdDoc.Transaction = transaction;
            cmdDoc.CommandText = docSql;
            cmdDoc.Parameters.AddWithValue("@caseId", caseId);
            cmdDoc.Parameters.AddWithValue("@tarih", (object?)tarih ?? DBNull.Value);
            cmdDoc.Parameters.AddWithValue("@dosyaAdi", dosyaAdi);
            cmdDoc.Parameters.AddWithValue("@dosyaYolu", dosyaYolu);
            cmdDoc.Parameters.AddWithValue("@aciklama", aciklama);
            cmdDoc.Parameters.AddWithValue("@tip", tip);
            cmdDoc.Parameters.AddWithValue("@tutar", tutar);
            cmdDoc.Parameters.AddWithValue("@uniqKey", uniqKey);
            cmdDoc.Parameters.AddWithValue("@puantajYansit", puantajYansit);

            // The new ID links the image row to its document; DeleteCaseDocumentAsync and
            // GetDocumentInfoAsync find images through it.
            var newDocId = Convert.ToInt32(await cmdDoc.ExecuteScalarAsync());

            // Resim dosyası varsa resimler tablosuna da ekle
            if (fileData != null && fileData.Length > 0)
            {
                const string imgSql = """
                    insert into dbo.ATA_T_RESIMLER_KESTAKIP (IcraDosya_ID, DosyaEkbelge_ID, ResimDosya)
                    values (@caseId, @docId, @resimDosya);
                    """;
                using var cmdImg = connection.CreateCommand();
                cmdImg.Transaction = transaction;
                cmdImg.CommandText = imgSql;
                cmdImg.Parameters.AddWithValue("@caseId", caseId);
                cmdImg.Parameters.AddWithValue("@docId", newDocId);
                // Size -1 sends the bytes as varbinary(max), so a file of any length is sent whole
                // rather than cut to an inferred size.
                cmdImg.Parameters.Add("@resimDosya", SqlDbType.VarBinary, -1).Value = fileData;
                await cmdImg.ExecuteNonQueryAsync();
            }

            await transaction.CommitAsync();
            return newDocId;
        }
        catch
        {
            // A failure in either insert rolls back both, so no document is left without its
            // image, and the exception still reaches the caller.
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Updates a document's date, name, amount, description and payroll flag. When fileData has
    /// bytes, it also replaces the document's image or inserts one, all in one transaction. A null
    /// or empty fileData leaves any stored image in place. caseId is used only when a new image row
    /// is inserted.
    /// </summary>
    public async Task UpdateCaseDocumentAsync(int docId, int caseId, DateTime tarih, string dosyaAdi, decimal tutar, string aciklama, bool puantajYansit, byte[]? fileData)
    {
        using var connection = CreateConnection();
        await connection.OpenAsync();
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync();

        try
        {
            const string docSql = """
                UPDATE dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP 
                SET Tarih = @tarih, [DosyaAdı] = @dosyaAdi, Tutar = @tutar, 
                    Aciklama = @aciklama, PuantajYansit = @puantajYansit 
                WHERE ID = @id
                """;

            using var cmdDoc = new SqlCommand(docSql, connection, transaction);
            cmdDoc.Parameters.AddWithValue("@id", docId);
            cmdDoc.Parameters.AddWithValue("@tarih", tarih);
            cmdDoc.Parameters.AddWithValue("@dosyaAdi", dosyaAdi);
            cmdDoc.Parameters.AddWithValue("@tutar", tutar);
            cmdDoc.Parameters.AddWithValue("@aciklama", aciklama);
            cmdDoc.Parameters.AddWithValue("@puantajYansit", puantajYansit);
            await cmdDoc.ExecuteNonQueryAsync();

            if (fileData != null && fileData.Length > 0)
            {
                const string checkImgSql = "SELECT COUNT(1) FROM dbo.ATA_T_RESIMLER_KESTAKIP WHERE DosyaEkbelge_ID = @id";
                using var cmdCheckImg = new SqlCommand(checkImgSql, connection, transaction);
                cmdCheckImg.Parameters.AddWithValue("@id", docId);
                // The count decides between update and insert. If several image rows share the
                // document ID, the update rewrites all of them.
                var imgCount = Convert.ToInt32(await cmdCheckImg.ExecuteScalarAsync());

                if (imgCount > 0)
                {
                    const string updateImgSql = "UPDATE dbo.ATA_T_RESIMLER_KESTAKIP SET ResimDosya = @resim WHERE DosyaEkbelge_ID = @id";
                    using var cmdUpdateImg = new SqlCommand(updateImgSql, connection, transaction);
                    cmdUpdateImg.Parameters.AddWithValue("@id", docId);
                    cmdUpdateImg.Parameters.Add("@resim", SqlDbType.VarBinary, -1).Value = fileData;
                    await cmdUpdateImg.ExecuteNonQueryAsync();
                }
                else
                {
                    const string insertImgSql = "INSERT INTO dbo.ATA_T_RESIMLER_KESTAKIP (IcraDosya_ID, DosyaEkbelge_ID, ResimDosya) VALUES (@caseId, @id, @resim)";
                    using var cmdInsertImg = new SqlCommand(insertImgSql, connection, transaction);
                    cmdInsertImg.Parameters.AddWithValue("@caseId", caseId);
                    cmdInsertImg.Parameters.AddWithValue("@id", docId);
                    cmdInsertImg.Parameters.Add("@resim", SqlDbType.VarBinary, -1).Value = fileData;
                    await cmdInsertImg.ExecuteNonQueryAsync();
                }
            }

            await transaction.CommitAsync();
        }
        catch
        {
            await transaction.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Chosen when tip is a byte. Besides the columns of the int overload, it returns Tip and the
    /// image bytes as FileData. The left join gives DBNull FileData for a document without an
    /// image, and one row per image when a document has several.
    /// </summary>
    public Task<DataTable> GetCaseDocumentsAsync(int caseId, byte tip)
    {
        const string sql = """
            select 
                doc.ID,
                doc.Tarih,
                doc.[DosyaAdı] AS DosyaAdi,
                doc.DosyaYolu,
                doc.Aciklama,
                doc.Tip,
                cast(isnull(doc.Tutar, 0) as decimal(18,2)) as Tutar,
                doc.UniqKey,
                isnull(doc.PuantajYansit, 0) as PuantajYansit,
                img.ResimDosya AS FileData
            from dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP doc
            left join dbo.ATA_T_RESIMLER_KESTAKIP img on doc.ID = img.DosyaEkbelge_ID
            where doc.IcraDosya_ID = @caseId and doc.Tip = @tip
            order by doc.Tarih desc, doc.ID desc
            """;
        return QueryAsync(sql, new Dictionary<string, object?>
        {
            ["@caseId"] = caseId,
            ["@tip"] = tip
        });
    }

    /// <summary>
    /// Returns the image bytes and stored name for a document. The result is (null, null) when the
    /// ID is unknown, and (null, name) when there is no image, because the as cast turns DBNull
    /// into null. This method also skips the schema check.
    /// </summary>
    public async Task<(byte[]? FileData, string? FileName)> GetDocumentInfoAsync(int docId)
    {
        await using var connection = CreateConnection();
        const string sql = """
            SELECT img.ResimDosya, doc.[DosyaAdı] AS DosyaAdi 
            FROM dbo.ATA_T_ICRADOSYAEKBELGE_KESTAKIP doc
            LEFT JOIN dbo.ATA_T_RESIMLER_KESTAKIP img ON doc.ID = img.DosyaEkbelge_ID
            WHERE doc.ID = @id
            """;

        using var cmd = new SqlCommand(sql, connection);
        cmd.Parameters.AddWithValue("@id", docId);
        await connection.OpenAsync();

        using var reader = await cmd.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            var file = reader["ResimDosya"];
            var name = reader["DosyaAdi"]?.ToString();
            return (file as byte[], name);
        }
        return (null, null);
    }

    /// <summary>
    /// Builds the key that joins local and ERP totals. TC is trimmed, and year and month are parsed
    /// as integers when possible, so formatting differences vanish. Example: (" 12 ", "0005", "03")
    /// gives 12|5|3. A non-numeric value is trimmed and kept as text.
    /// </summary>
    internal static string BuildComparisonKey(object? tc, object? yil, object? ay)
    {
        var normalizedTc = tc?.ToString()?.Trim() ?? string.Empty;
        var normalizedYil = int.TryParse(yil?.ToString(), out var yilValue) ? yilValue.ToString() : yil?.ToString()?.Trim() ?? string.Empty;
        var normalizedAy = int.TryParse(ay?.ToString(), out var ayValue) ? ayValue.ToString() : ay?.ToString()?.Trim() ?? string.Empty;
        return $"{normalizedTc}|{normalizedYil}|{normalizedAy}";
    }

    /// <summary>
    /// Returns the counters for a workplace, adding a zeroed entry the first time the name is seen.
    /// The dictionary's case-insensitive comparer decides which names share an entry.
    /// </summary>
    private static WorkplaceStats GetOrCreateWorkplaceStats(IDictionary<string, WorkplaceStats> stats, string workplace)
    {
        if (!stats.TryGetValue(workplace, out var stat))
        {
            stat = new WorkplaceStats(workplace);
            stats[workplace] = stat;
        }

        return stat;
    }

    /// <summary>
    /// Mutable per-workplace counters. The fields are public so GetWorkplaceAnalysisAsync can
    /// increment and add to them directly, and Isyeri keeps the spelling that created the entry.
    /// </summary>
    private sealed class WorkplaceStats(string isyeri)
    {
        public string Isyeri { get; } = isyeri;
        public int ToplamPersonel;
        public int AktifPersonel;
        public int PasifPersonel;
        public int IstenAyrilan;
        public int KyklPersonel;
        public int AktifDosyaSayisi;
        public decimal ToplamBorc;
        public decimal ToplamKalanBorc;
    }
}
