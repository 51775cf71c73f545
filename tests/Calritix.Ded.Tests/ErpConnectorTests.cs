/*
 * Tests the SQL-based ERP connectors: the query loader that reads each connector's SQL files from
 * the output directory, the per-deduction-type export files and the payment-list workbook. Each
 * test instance gets its own temporary directory, which Dispose deletes with its contents. Since
 * xUnit creates a new instance for each test, tests share no files.
 */
using System.Data;
using System.Text.RegularExpressions;
using Calritix.Ded.Domain.Settings;
using Calritix.Ded.Integrations.Abstractions;
using Calritix.Ded.Integrations.Logo;
using Calritix.Ded.Integrations.LogoJHROnPremise;
using Calritix.Ded.Integrations.Netsis;
using ClosedXML.Excel;

namespace Calritix.Ded.Tests;

public sealed class ErpConnectorTests : IDisposable
{
    private const string Conn = "Server=erp;Database=PER9;Integrated Security=true";
    private readonly string _dir = Directory.CreateTempSubdirectory("ded-erp-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void QueryLoader_FindsEveryQueryOfTheSqlConnectorsWithTheParametersTheyPass()
    {
        // These are the expected parameter names for each query id, upper-cased. An empty array
        // means the query must take no parameters.
        var parameters = new Dictionary<string, string[]>
        {
            ["personel-listesi"] = [], ["personel-bilgi"] = ["@TC"], ["puantaj-net"] = ["@TC", "@YIL", "@AY"],
            ["kyk-tanim"] = [], ["kyk-kesinti-tanim"] = [], ["kyk-brut-oran"] = ["@SICILNO", "@YIL", "@AY"],
            ["karsilastirma-raporu"] = ["@YIL", "@AY"],
        };
        IErpConnector[] connectors = [new NetsisErpConnector(Conn), new LogoErpConnector(Conn), new LogoJHROnPremiseErpConnector(Conn)];
        foreach (var erpType in connectors.Select(c => c.ErpType))
            foreach (var (id, expected) in parameters)
            {
                var sql = ErpQueryLoader.Load(erpType, id, AppContext.BaseDirectory).Sql;
                // Parameter names are pulled from the SQL with a regex, upper-cased and
                // de-duplicated, so a parameter used twice counts once. Any extra or missing
                // parameter fails the comparison.
                var used = Regex.Matches(sql, @"@\w+").Select(m => m.Value.ToUpperInvariant()).Distinct().Order();
                Assert.Equal(expected.Order(), used);
            }

        // An unknown query id surfaces as a FileNotFoundException that names the id.
        var ex = Assert.Throws<FileNotFoundException>(() => ErpQueryLoader.Load("Netsis", "yok-boyle-sorgu", AppContext.BaseDirectory));
        Assert.Contains("yok-boyle-sorgu", ex.Message);
    }

    /// <summary>
    /// There are two deduction types. One has two rows, with a three-word name and a one-word name;
    /// the other has no rows, to show that empty types still get a file.
    /// </summary>
    private static IReadOnlyList<(string KesintiTipAdi, IReadOnlyList<(string Isyeri, string SicilNo, decimal Tutar, string AdSoyad)> Rows)> ExportData() =>
    [
        ("Nafaka", [("IS01", "1001", 1234.5m, "Ali Veli Yılmaz"), ("IS02", "1002", 10m, "Ayşe")]),
        ("Icra", []),
    ];

    [Fact]
    public async Task Netsis_CreateErpExportFiles_WritesOneTextFilePerDeductionType()
    {
        await new NetsisErpConnector(Conn).CreateErpExportFilesAsync("2024", "03", ExportData(), _dir, ";", ",");

        // The file name is month, then year, then type. Fields are joined with the given separator
        // and amounts get the given decimal separator and eight decimals, so 1234.5 becomes
        // 1234,50000000.
        Assert.Equal(["IS01;1001;1234,50000000", "IS02;1002;10,00000000"], File.ReadAllLines(Path.Combine(_dir, "032024Nafaka.txt")));
        // A type without rows still yields a file, which is empty.
        Assert.Empty(File.ReadAllLines(Path.Combine(_dir, "032024Icra.txt")));
    }

    public static TheoryData<string> LogoFamily => new() { "Logo", "LogoJHROnPremise" };

    [Theory]
    [MemberData(nameof(LogoFamily))]
    public async Task LogoFamily_CreateErpExportFiles_WritesTheJhrImportCsv(string erp)
    {
        // Only the on-premise connector takes export settings here. Its SocialSecurityDays of 25
        // replaces the 30 written by the other connector.
        IErpConnector connector = erp switch
        {
            "Logo" => new LogoErpConnector(Conn),
            _ => new LogoJHROnPremiseErpConnector(Conn, new LogoJhrExportSettings { SocialSecurityDays = 25 }),
        };
        await connector.CreateErpExportFilesAsync("2024", "03", ExportData(), _dir, ";", ",");

        // The file has a header plus one line per row, so two rows give three lines.
        var lines = File.ReadAllLines(Path.Combine(_dir, "032024Nafaka.csv"));
        Assert.Equal(3, lines.Length);
        Assert.EndsWith(";Nafaka TUTAR", lines[0]);
        var first = lines[1].Split(';');
        // Column 0 holds the number. The name is split at its last space into columns 1 and 2.
        // Column 3 holds the days, column 11 the workplace and column 17 the amount with two
        // decimals.
        Assert.Equal(("1001", "Ali Veli", "Yılmaz", erp == "LogoJHROnPremise" ? "25" : "30", "IS01", "1234,50"),
            (first[0], first[1], first[2], first[3], first[11], first[17]));
        // A one-word name goes whole into column 1 and leaves column 2 empty.
        Assert.Equal(("Ayşe", ""), (lines[2].Split(';')[1], lines[2].Split(';')[2]));
        // The empty type gets a CSV with only the header line.
        Assert.Single(File.ReadAllLines(Path.Combine(_dir, "032024Icra.csv")));
    }

    [Theory]
    [InlineData("Netsis")]
    [InlineData("Logo")]
    public async Task ExportOdemeListesi_WritesThePaymentWorkbook(string erp)
    {
        IErpConnector connector = erp switch
        {
            "Netsis" => new NetsisErpConnector(Conn),
            _ => new LogoErpConnector(Conn),
        };
        var table = new DataTable();
        foreach (var c in new[] { "Sirano", "IcraDairesi", "Tutar", "BankaAdi", "IBAN", "Aciklama" }) table.Columns.Add(c);
        // Amounts arrive as text in Turkish format, so 1.234,56 must be read as 1234.56.
        table.Rows.Add("1", "Ankara 3. İcra", "1.234,56", "Ziraat", "TR000000000000000000000001", "Ali ÖDM.2024/03");
        // An amount that cannot be parsed is written as 0 and does not fail the export.
        table.Rows.Add("2", "İzmir 1. İcra", "abc", "Vakıf", "TR2", "x");
        var path = Path.Combine(_dir, "odeme.xlsx");

        await connector.ExportOdemeListesiAsync(table, path, "Firma A.Ş.", "2024", "03");

        using var book = new XLWorkbook(path);
        var ws = book.Worksheet("Ödeme Listesi");
        // The company name is in row 2 and the period in row 3. Data rows start at row 6, with the
        // amount in column 3 and the IBAN in column 5.
        Assert.Equal("Firma A.Ş.", ws.Cell(2, 1).GetString());
        Assert.StartsWith("Dönem: 03/2024", ws.Cell(3, 1).GetString());
        Assert.Equal(("Ankara 3. İcra", 1234.56, "TR000000000000000000000001"), (ws.Cell(6, 2).GetString(), ws.Cell(6, 3).GetDouble(), ws.Cell(6, 5).GetString()));
        Assert.Equal(0d, ws.Cell(7, 3).GetDouble());
    }
}
