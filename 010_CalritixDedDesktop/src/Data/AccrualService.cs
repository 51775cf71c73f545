/*
 * Computes each employee's monthly deductions from ERP timesheet rows (puantaj), then saves the
 * results and writes payroll export files. CalculateAsync goes through each TC with active cases.
 * It takes the period net, records hakedis rows, applies priority cases first
 * (ProcessNafakaAsync), then spreads a capped budget over the remaining cases in order
 * (ProcessIcraAsync). Each case becomes an AccrualBaslik with AccrualHareket lines.
 * SavePeriodAsync takes that list, stores every header with a positive total, and ends by calling
 * ExportPayrollFilesAsync. Calculation is not read-only: it inserts hakedis rows through the data
 * service on every call.
 */
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using Calritix.Ded.Desktop.Security;
using Calritix.Ded.Domain.Settings;
using Calritix.Ded.Integrations.Abstractions;

namespace Calritix.Ded.Desktop.Data;

public sealed class AccrualService
{
    private readonly KestakipDataService _db;
    private readonly IErpConnector _erp;
    private readonly ApplicationSettingsStore _settingsStore;

    public AccrualService(KestakipDataService db, IErpConnector erp, ApplicationSettingsStore settingsStore)
    {
        _db = db;
        _erp = erp;
        _settingsStore = settingsStore;
    }

    public async Task<List<AccrualBaslik>> CalculateAsync(string yil, string ay, string? tekliTc = null, CancellationToken cancellationToken = default)
    {
        // Normalizes numeric text, so "03" becomes "3". Non-numeric input passes through
        // unchanged.
        yil = int.TryParse(yil, out var y) ? y.ToString() : yil;
        ay = int.TryParse(ay, out var m) ? m.ToString() : ay;

        var result = new List<AccrualBaslik>();

        // A non-blank tekliTc narrows the run to that one TC. It can also yield an empty list.
        var tcList = await GetFilteredTcListAsync(tekliTc);
        var personelMap = await GetPersonelMapAsync();

        foreach (var tc in tcList)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // When the personnel map has no name for this TC, the TC itself is used as the display
            // name.
            var adSoyad = personelMap.TryGetValue(tc, out var name) ? name : tc;
            var puantajTable = await _erp.GetPuantajNetAsync(tc, yil, ay);
            if (puantajTable.Rows.Count == 0) continue;

            // Employees with no timesheet rows, or with a period net of zero or less, get no
            // deductions and no hakedis rows.
            var donemNet = GetDonemNet(puantajTable);
            if (donemNet <= 0) continue;

            // These rows are written before any deduction is known. They are inserted even when no
            // case ends up with an amount.
            await InsertHakedisRowsAsync(tc, yil, ay, puantajTable);
            var kalanNet = donemNet;

            kalanNet = await ProcessNafakaAsync(tc, yil, ay, adSoyad, puantajTable, kalanNet, result, cancellationToken);
            if (kalanNet <= 0) continue;

            // The last argument is the total taken by priority cases. Example: donemNet 10,000
            // with 1,500 deducted leaves kalanNet 8,500 and passes 1,500.
            await ProcessIcraAsync(tc, yil, ay, adSoyad, puantajTable, kalanNet, result, cancellationToken, donemNet - kalanNet);
        }

        return result.OrderBy(r => r.AdSoyad).ToList();
    }

    /// <summary>
    /// Handles priority cases. A positive SabitKesintiTutar is used as-is; otherwise the case's
    /// rate rules are summed. Neither amount is capped by kalanNet, so the returned remainder can
    /// be negative.
    /// </summary>
    private async Task<decimal> ProcessNafakaAsync(string tc, string yil, string ay, string adSoyad,
        DataTable puantajTable, decimal kalanNet, List<AccrualBaslik> result, CancellationToken cancellationToken)
    {
        var nafakaDosyalar = await _db.GetActiveCasesByTcAsync(tc, onlyPriority: true);
        foreach (DataRow dosya in nafakaDosyalar.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var dosyaId = dosya["ID"].ToString() ?? string.Empty;
            var dosyaNo = dosya["DosyaNo"].ToString() ?? string.Empty;
            // The case total is the base debt plus the extra amount. Missing or unparsable values
            // count as zero.
            var borcTutar = GetDecimal(dosya["BorcTutar"]) + GetDecimal(dosya["EkTutar"]);

            var odenenTable = await _db.GetOdenenTutarByDosyaAsync(dosyaId);
            var odenen = odenenTable.Rows.Count > 0 ? GetDecimal(odenenTable.Rows[0]["Tutar"]) : 0m;

            var sabitTutar = GetDecimal(dosya["SabitKesintiTutar"]);
            decimal toplamKesinti;
            if (sabitTutar > 0)
            {
                toplamKesinti = Math.Round(sabitTutar, 2);
            }
            else
            {
                // A non-numeric case ID gives an empty rule table, so the rate deduction comes out
                // as 0.
                var oranlarTable = int.TryParse(dosyaId, out var dId) ? await _db.GetDeductionRulesAsync(dId) : new DataTable();
                toplamKesinti = await HesaplaOranKesintisiAsync(tc, yil, ay, puantajTable, oranlarTable);
                toplamKesinti = Math.Round(toplamKesinti, 2);
            }

            // DonemButcesi and OdemeButcesi both hold the remainder before this case's deduction.
            // Kalan is fixed at 0, so OdemeSonrasiKalan is 0 for these entries.
            result.Add(new AccrualBaslik
            {
                IcraDosyaId = dosyaId,
                DosyaNo = dosyaNo,
                DosyaTip = dosya["KesintiTip_ID"].ToString() ?? string.Empty,
                SicilNo = tc,
                AdSoyad = adSoyad,
                Sira = dosya["Oncelik"].ToString() ?? string.Empty,
                ToplamTutar = toplamKesinti,
                DonemButcesi = kalanNet,
                OdemeButcesi = kalanNet,
                ToplamDosyaTutari = borcTutar,
                ToplamOdenen = odenen,
                Kalan = 0m,
                Hareketler =
                [
                    new AccrualHareket
                    {
                        DosyaNo = dosyaNo,
                        SicilNo = tc,
                        KazancTip = "Genel",
                        KesintiTip = "Nafaka",
                        KesintiTutar = toplamKesinti
                    }
                ]
            });

            kalanNet -= toplamKesinti;

            // Only a rate-based case stops the loop once the budget is exhausted. Fixed-amount
            // cases keep being added even when kalanNet is already zero or negative.
            if (sabitTutar == 0m && kalanNet <= 0) break;
        }

        return kalanNet;
    }

    /// <summary>
    /// Builds one shared budget for the non-priority cases and spends it case by case in table
    /// order. The base is the KYK-adjusted net of every earnings type named by any case's positive
    /// rate rule, minus the priority deduction, divided by four.
    /// </summary>
    private async Task ProcessIcraAsync(string tc, string yil, string ay, string adSoyad,
        DataTable puantajTable, decimal kalanNet, List<AccrualBaslik> result, CancellationToken cancellationToken, decimal nafakaKesintisi = 0m)
    {
        // This quarter of kalanNet is overwritten below by the quarter of the rate-rule earnings
        // base.
        var icraKesilebilir = Math.Round(kalanNet / 4m, 2);

        var icraDosyalar = await _db.GetActiveCasesByTcAsync(tc, onlyPriority: false);

        // KazancTip kümesi: tüm icra dosyalarının yüzde oranlı kurallarındaki
        // farklı KazancTip değerleri toplanır.
        var kalemKumesi = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (DataRow dosya in icraDosyalar.Rows)
        {
            if (!int.TryParse(dosya["ID"]?.ToString(), out var kId)) continue;
            var rules = await _db.GetDeductionRulesAsync(kId);
            foreach (DataRow r in rules.Rows)
            {
                if (r["TutarOran"]?.ToString() != "Oran") continue;
                if (ParseDecimal(r["Deger"]?.ToString() ?? "0") <= 0) continue;
                var tip = r["KazancTip"]?.ToString() ?? string.Empty;
                if (tip.Length > 0) kalemKumesi.Add(tip);
            }
        }

        var aktifKalemToplami = 0m;
        foreach (var tip in kalemKumesi)
        {
            var kalem = GetKalemNeti(puantajTable, tip);
            aktifKalemToplami += await AdjustForKykAsync(tc, yil, ay, kalem, puantajTable, new DataTable());
        }

        // Example: aktifKalemToplami 8,000 minus nafakaKesintisi 1,500 gives 6,500, so the budget
        // is 1,625.
        var baseKesintiye = Math.Max(aktifKalemToplami - nafakaKesintisi, 0m);
        icraKesilebilir = Math.Round(baseKesintiye / 4m, 2);

        var settings = _settingsStore.Read();
        // A protected minimum caps the budget at kalanNet minus that amount. Example: kalanNet
        // 8,500 with a minimum of 7,000 caps 1,625 down to 1,500. A zero or negative setting
        // applies no cap.
        if (settings.MinimumIncomeProtectionAmount > 0)
        {
            var maximumDeduction = Math.Max(kalanNet - settings.MinimumIncomeProtectionAmount, 0m);
            icraKesilebilir = Math.Round(Math.Min(icraKesilebilir, maximumDeduction), 2);
        }

        // Bu personelin o anki toplam kesinti bütçesi.
        var donemButcesi = icraKesilebilir;

        foreach (DataRow dosya in icraDosyalar.Rows)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Once the shared budget is used up, no further cases get a header.
            if (icraKesilebilir <= 0m) break;

            var dosyaId = dosya["ID"].ToString() ?? string.Empty;
            var dosyaNo = dosya["DosyaNo"].ToString() ?? string.Empty;
            var borcTutar = GetDecimal(dosya["BorcTutar"]) + GetDecimal(dosya["EkTutar"]);
            // Cases with no positive debt, or with nothing left after payments, are skipped and
            // use no budget.
            if (borcTutar <= 0m) continue;

            var odenenTable = await _db.GetOdenenTutarByDosyaAsync(dosyaId);
            var odenen = odenenTable.Rows.Count > 0 ? GetDecimal(odenenTable.Rows[0]["Tutar"]) : 0m;
            var kalan = borcTutar - odenen;

            if (kalan <= 0m) continue;

            var oranlarTable = int.TryParse(dosyaId, out var dId) ? await _db.GetDeductionRulesAsync(dId) : new DataTable();
            var calculatedDeduction = await HesaplaOranKesintisiAsync(tc, yil, ay, puantajTable, oranlarTable);

            var odemeButcesi = Math.Min(icraKesilebilir, kalan);
            // The deduction is the smallest of the rate result, the remaining budget and the
            // remaining debt. Example: rate 2,000, budget 1,500, debt 5,000 gives 1,500.
            // OdemeButcesi records the same limit without the rate result.
            var toplamKesinti = Math.Round(Math.Min(calculatedDeduction, Math.Min(icraKesilebilir, kalan)), 2);

            // The next case sees only what this case left over.
            icraKesilebilir = Math.Round(icraKesilebilir - toplamKesinti, 2);

            var baslik = new AccrualBaslik
            {
                IcraDosyaId = dosyaId,
                DosyaNo = dosyaNo,
                DosyaTip = dosya["KesintiTip_ID"].ToString() ?? string.Empty,
                SicilNo = tc,
                AdSoyad = adSoyad,
                Sira = dosya["Oncelik"].ToString() ?? string.Empty,
                ToplamDosyaTutari = borcTutar,
                ToplamOdenen = odenen,
                Kalan = kalan,
                DonemButcesi = donemButcesi,
                OdemeButcesi = odemeButcesi,
                ToplamTutar = toplamKesinti,
                Hareketler = []
            };

            // Detail lines are built from the uncapped per-rule rate amounts, so their sum can
            // exceed ToplamTutar when the budget or debt limited it. Rules giving zero or less are
            // dropped.
            foreach (DataRow rule in oranlarTable.Rows)
            {
                if (rule["TutarOran"].ToString() != "Oran") continue;

                var kazancTip = rule["KazancTip"].ToString() ?? string.Empty;
                var deger = ParseDecimal(rule["Deger"].ToString() ?? "0");
                var kesintiTip = rule["KesintiTip"].ToString() ?? string.Empty;

                var kalem = GetKalemNeti(puantajTable, kazancTip);
                kalem = await AdjustForKykAsync(tc, yil, ay, kalem, puantajTable, oranlarTable);

                var tutar = Math.Round(kalem * deger / 100, 2);
                if (tutar <= 0m) continue;

                baslik.Hareketler.Add(new AccrualHareket
                {
                    DosyaNo = dosyaNo,
                    SicilNo = tc,
                    KazancTip = kazancTip,
                    KesintiTip = kesintiTip,
                    Neti = kalem,
                    KesintiTutar = tutar
                });
            }

            result.Add(baslik);

            // Stops when this case is not paid off this period, so later cases wait. Example:
            // kalan 5,000 against a deduction of 1,500 ends the loop.
            if (Math.Round(kalan, 2) > Math.Round(toplamKesinti, 2)) break;
        }
    }

    /// <summary>
    /// TCs are trimmed and blanks are dropped. Duplicates are kept, so a repeated TC is processed
    /// more than once.
    /// </summary>
    private async Task<List<string>> GetFilteredTcListAsync(string? tekliTc)
    {
        var tcListTable = await _db.GetActiveCaseTcListAsync();
        var tcList = tcListTable.Rows.Cast<DataRow>()
            .Select(r => r["TC"]?.ToString()?.Trim() ?? string.Empty)
            .Where(tc => !string.IsNullOrWhiteSpace(tc))
            .ToList();

        if (!string.IsNullOrWhiteSpace(tekliTc))
            tcList = tcList.Where(tc => tc == tekliTc.Trim()).ToList();

        return tcList;
    }

    private Task<Dictionary<string, string>> GetPersonelMapAsync()
        => _db.BuildPersonelMapAsync();

    /// <summary>
    /// Sums the amounts of the "Oran" rules with a positive Deger, each rounded to 2 places after
    /// the KYK adjustment. Other rule kinds are ignored. Example: a kalem of 4,000 at Deger 25 adds
    /// 1,000.
    /// </summary>
    private async Task<decimal> HesaplaOranKesintisiAsync(string tc, string yil, string ay,
        DataTable puantajTable, DataTable oranlarTable)
    {
        var toplam = 0m;
        foreach (DataRow rule in oranlarTable.Rows)
        {
            if (rule["TutarOran"].ToString() != "Oran") continue;

            var kazancTip  = rule["KazancTip"].ToString() ?? string.Empty;
            var deger      = ParseDecimal(rule["Deger"].ToString() ?? "0");
            if (deger <= 0) continue;

            var kalem = GetKalemNeti(puantajTable, kazancTip);
            kalem = await AdjustForKykAsync(tc, yil, ay, kalem, puantajTable, oranlarTable);

            toplam += Math.Round(kalem * deger / 100, 2);
        }

        return toplam;
    }

    /// <summary>
    /// Creates the period row first, even if no header qualifies. int.Parse throws on a non-numeric
    /// year or month after that row exists.
    /// </summary>
    public async Task<int> SavePeriodAsync(string yil, string ay, IReadOnlyList<AccrualBaslik> hesaplananListe)
    {
        var periodId = await _db.CreateAccrualPeriodAsync(yil, ay);

        var yilInt = int.Parse(yil);
        var ayInt = int.Parse(ay);
        // Documents are dated on the period's last day, for example day 28 for month 2 of a
        // non-leap year.
        var donemSonGun = new DateTime(yilInt, ayInt, DateTime.DaysInMonth(yilInt, ayInt));

        // Each qualifying header gets a document row, a header row and one detail row per
        // movement, then the export runs.
        foreach (var baslik in hesaplananListe.Where(b => b.ToplamTutar > 0))
        {
            await _db.InsertAccrualDocumentAsync(periodId, baslik.IcraDosyaId, donemSonGun, baslik.DosyaNo, yil, ay, baslik.ToplamTutar);

            var baslikId = await _db.InsertAccrualHeaderAsync(periodId, baslik.DosyaNo, baslik.DosyaTip,
                baslik.SicilNo, baslik.AdSoyad, baslik.Sira, baslik.ToplamTutar, yil, ay);

            foreach (var hareket in baslik.Hareketler)
            {
                await _db.InsertAccrualDetailAsync(baslikId, hareket.SicilNo, hareket.KazancTip, hareket.KesintiTip, hareket.KesintiTutar);
            }
        }

        await ExportPayrollFilesAsync(yil, ay);
        return periodId;
    }

    /// <summary>
    /// Reads every deduction type, collects its export rows for the period and hands them all to
    /// the ERP connector in one call.
    /// </summary>
    public async Task ExportPayrollFilesAsync(string yil, string ay)
    {
        var (separator, sayisalAyrac) = await GetParamsAsync();

        var kesintilerTable = await _db.QueryAsync("select * from dbo.ATA_T_KESINTITIP_KESTAKIP", null);

        var settings = _settingsStore.Read();
        // The folder name is month then year with no separator, for example "3" and "2024" give
        // "32024".
        var outputRoot = Path.Combine(settings.DocumentStoragePath, "DonemCikti", ay + yil);
        Directory.CreateDirectory(outputRoot);

        var exportData = new List<(string KesintiTipAdi, IReadOnlyList<(string Isyeri, string SicilNo, decimal Tutar, string AdSoyad)> Rows)>();

        foreach (DataRow kt in kesintilerTable.Rows)
        {
            var kesintiTipId = kt["ID"].ToString() ?? string.Empty;
            var tipAdi = kt["KesintiTip"].ToString() ?? kesintiTipId;

            var exportTable = await _db.GetExportDataByKesintiTipAsync(kesintiTipId, yil, ay);
            // Deduction types with no export rows are left out of the export.
            if (exportTable.Rows.Count == 0) continue;

            var rows = exportTable.Rows.Cast<DataRow>().Select(row => (
                Isyeri: row["ISYERI"]?.ToString() ?? string.Empty,
                SicilNo: row["SICILNO"]?.ToString() ?? string.Empty,
                Tutar: row["Tutar"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Tutar"]),
                AdSoyad: exportTable.Columns.Contains("AdSoyad") ? row["AdSoyad"]?.ToString() ?? string.Empty : string.Empty
            )).ToList();

            exportData.Add((tipAdi, rows));
        }

        await _erp.CreateErpExportFilesAsync(yil, ay, exportData, outputRoot, separator, sayisalAyrac);
    }

    private async Task<HashSet<string>> GetOncelikliTipIdsAsync()
    {
        var table = await _db.QueryAsync("select ID from dbo.ATA_T_KESINTITIP_KESTAKIP where isnull(Oncelik, 0) = 1", null);
        return table.Rows.Cast<DataRow>().Select(r => r["ID"].ToString() ?? string.Empty).ToHashSet();
    }

    private async Task InsertHakedisRowsAsync(string tc, string yil, string ay, DataTable puantajTable)
    {
        foreach (DataRow row in puantajTable.Rows)
        {
            var isyeri = row["ISYERI"]?.ToString() ?? string.Empty;
            var sicilNo = row["SICILNO"]?.ToString() ?? string.Empty;
            var neti = GetDecimal(row["NETI"]);

            if (string.IsNullOrWhiteSpace(isyeri) || string.IsNullOrWhiteSpace(sicilNo)) continue;

            await _db.InsertAccrualHakedisAsync(isyeri, sicilNo, tc, yil, ay, neti);
        }
    }

    /// <summary>
    /// Uses only the first timesheet row, and only when its KYK flag is exactly "H". The ERP ratio
    /// for that SICILNO is raised by 0.10.
    /// </summary>
    private async Task<decimal> AdjustForKykAsync(string tc, string yil, string ay,
        decimal kalemNeti, DataTable puantajTable, DataTable oranlarTable)
    {
        var firstRow = puantajTable.Rows.Count > 0 ? puantajTable.Rows[0] : null;
        if (firstRow is null) return kalemNeti;

        var kykFlag = firstRow["KYK"]?.ToString()?.Trim();
        if (kykFlag is not "H") return kalemNeti;

        var sicilNo = firstRow["SICILNO"]?.ToString() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(sicilNo)) return kalemNeti;

        var orn = await _erp.GetKykBrutOranAsync(sicilNo, yil, ay);

        decimal kykOrani;
        // Example: an ERP ratio of 0.05 becomes 0.15, so 1,000 is reduced to 850.
        if (orn.Rows.Count > 0 && GetDecimal(orn.Rows[0]["ORN"]) > 0)
            kykOrani = GetDecimal(orn.Rows[0]["ORN"]) + 0.10m;
        else
            kykOrani = 0.10m;

        // Removes the rate's share of kalemNeti. Example: with no ERP ratio the rate is 0.10, and
        // 1,000 becomes 1,000 − 100 = 900.
        return kalemNeti - (kalemNeti * kykOrani);
    }

    /// <summary>
    /// Sums NETI over rows whose trimmed TIP is 1 to 4. TIP 2 counts only when the setting allows
    /// it. Example: rows of TIP 1 = 6,000 and TIP 2 = 1,000 give 7,000 with the setting on and
    /// 6,000 with it off.
    /// </summary>
    private decimal GetDonemNet(DataTable puantajTable)
    {
        var settings = _settingsStore.Read();
        var includeTip2 = settings.IncludeTip2InCalculation;
        return puantajTable.Rows.Cast<DataRow>()
            .Where(r =>
            {
                var tip = r["TIP"]?.ToString()?.Trim();
                if (tip is not ("1" or "2" or "3" or "4")) return false;
                if (tip == "2" && !includeTip2) return false;
                return true;
            })
            .Sum(r => GetDecimal(r["NETI"]));
    }

    /// <summary>
    /// The first character of kazancTip is matched against TIP and the rest against SIRA_NO, so
    /// "12" selects TIP "1" with SIRA_NO "2". Unlike GetDonemNet, no trimming is done here.
    /// </summary>
    private decimal GetKalemNeti(DataTable puantajTable, string kazancTip)
    {
        if (kazancTip.Length < 1) return 0m;
        var tipStr = kazancTip[..1];
        var siraStr = kazancTip[1..];
        var settings = _settingsStore.Read();
        return puantajTable.Rows.Cast<DataRow>()
            .Where(r =>
            {
                var tip = r["TIP"].ToString();
                if (tip != tipStr) return false;
                if (r["SIRA_NO"].ToString() != siraStr) return false;
                if (tip == "2" && !settings.IncludeTip2InCalculation) return false;
                return true;
            })
            .Sum(r => GetDecimal(r["NETI"]));
    }

    /// <summary>
    /// Any query failure, or an empty table, falls back to ";" as the separator and "," as the
    /// number separator.
    /// </summary>
    private async Task<(string Separator, string SayisalAyrac)> GetParamsAsync()
    {
        try
        {
            var table = await _db.QueryAsync("select top 1 Seperator, SayisalAyrac from dbo.ATA_T_PARAMS order by ID", null);
            if (table.Rows.Count > 0)
            {
                return (
                    table.Rows[0]["Seperator"]?.ToString() ?? ";",
                    table.Rows[0]["SayisalAyrac"]?.ToString() ?? ","
                );
            }
        }
        catch { }

        return (";", ",");
    }

    /// <summary>
    /// Dots are turned into commas before parsing with the Turkish culture, so "1.5" and "1,5" both
    /// read as 1.5. Null, DBNull or unparsable input gives 0.
    /// </summary>
    private static decimal GetDecimal(object value)
    {
        if (value is null || value == DBNull.Value) return 0m;
        return decimal.TryParse(value.ToString()?.Replace('.', ','), NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out var d) ? d : 0m;
    }

    private static decimal ParseDecimal(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return 0m;
        return decimal.TryParse(value.Replace('.', ','), NumberStyles.Number, CultureInfo.GetCultureInfo("tr-TR"), out var d) ? d : 0m;
    }
}

/// <summary>
/// One deduction result for one case of one employee. Its Hareketler lines become the saved detail
/// rows.
/// </summary>
public sealed class AccrualBaslik
{
    public string IcraDosyaId { get; set; } = string.Empty;
    public string DosyaNo { get; set; } = string.Empty;
    public string DosyaTip { get; set; } = string.Empty;
    public string SicilNo { get; set; } = string.Empty;
    public string AdSoyad { get; set; } = string.Empty;
    public string Sira { get; set; } = "0";
    public decimal ToplamDosyaTutari { get; set; }
    public decimal ToplamOdenen { get; set; }
    public decimal Kalan { get; set; }
    public decimal ToplamTutar { get; set; }
    public decimal DonemButcesi { get; set; }
    public decimal OdemeButcesi { get; set; }
    /// <summary>
    /// Never negative. Example: Kalan 5,000 with ToplamTutar 1,500 gives 3,500.
    /// </summary>
    public decimal OdemeSonrasiKalan => Math.Max(Kalan - ToplamTutar, 0m);
    public List<AccrualHareket> Hareketler { get; set; } = [];
}

/// <summary>
/// One line of a case: the earnings type, the deduction type and the amount. Neti is filled only
/// for rate-rule lines.
/// </summary>
public sealed class AccrualHareket
{
    public string DosyaNo { get; set; } = string.Empty;
    public string SicilNo { get; set; } = string.Empty;
    public string KazancTip { get; set; } = string.Empty;
    public string KesintiTip { get; set; } = string.Empty;
    public decimal Neti { get; set; }
    public decimal KesintiTutar { get; set; }
}
