using System.Data;
using Calritix.Bvas.Core.EDefter;
using Calritix.Bvas.Services.Bvas;
using Calritix.Bvas.Services.EDefter;

namespace Calritix.Bvas.Tests;

public sealed class AggregationAndArchiveTests
{
    private static EDefterLedgerLine Line(string entry, string main, string? sub, string name, decimal amount, string dc, int month) => new()
    {
        DocumentUniqueId = "YEV", EntryNumber = entry, LineNumber = entry + main, AccountMainId = main, AccountSubId = sub,
        AccountMainDescription = name, AccountSubDescription = sub is null ? null : name + " ALT", Amount = amount, DebitCreditCode = dc,
        PostingDate = new DateOnly(2024, month, 10), DetailComment = "Açıklama " + entry, DocumentTypeDescription = "Fatura",
    };

    private static object?[] Row(DataTable table, string code) =>
        table.Rows.Cast<DataRow>().Single(r => Equals(r[0], code)).ItemArray;

    [Fact]
    public async Task Rebuild_derives_the_report_tables_from_the_ledger_lines()
    {
        var ledger = new EDefterImportRepositoryDouble();
        ledger.StoredLines.AddRange(
        [
            Line("1", "100", null, "KASA", 1000m, "D", 1),
            Line("1", "600", null, "YURTİÇİ SATIŞLAR", 1000m, "C", 1),
            Line("2", "153", "153.01", "TİCARİ MALLAR", 400m, "D", 4),
            Line("2", "320", null, "SATICILAR", 400m, "C", 4),
            Line("3", "100", null, "KASA", 50m, "C", 5),
            Line("3", "621", null, "SATILAN TİCARİ MALLAR MALİYETİ", 50m, "D", 5),
        ]);
        var manual = new ManualErpDataRepositoryDouble();

        var result = await new EDefterErpAggregationService(ledger, manual).RebuildAsync(7, 2024);

        Assert.Equal(new EDefterAggregationResult(6, 3, 2, 5, 6), result);
        var bilanco = manual.Get("bilanco");
        Assert.Equal(["100", "153", "320"], bilanco.Rows.Cast<DataRow>().Select(r => r[0]));
        Assert.Equal(new object[] { "100", "Kasa", "AKTIF", "1", "10", 950m }, Row(bilanco, "100"));
        Assert.Equal(new object[] { "320", "Satıcılar", "PASIF", "3", "32", -400m }, Row(bilanco, "320"));
        var gelir = manual.Get("gelir-tablosu");
        Assert.Equal(1000m, Row(gelir, "600")[3]);
        Assert.Equal(50m, Row(gelir, "621")[3]);
        Assert.Equal(new object[] { "100", "Kasa", 1000m, 50m, 950m, 0m }, Row(manual.Get("kesin-mizan"), "100"));
        Assert.Equal(new object[] { "320", "Satıcılar", 0m, 400m, 0m, 400m }, Row(manual.Get("kesin-mizan"), "320"));

        Assert.Equal(2, manual.Get("gecici-mizan", 1).Rows.Count);
        Assert.Equal(1000m, Row(manual.Get("gecici-mizan", 2), "100")[2]);
        Assert.Equal(5, manual.Get("gecici-mizan", 2).Rows.Count);
        Assert.Equal(0, manual.Get("gecici-mizan", 3).Rows.Count);

        var journal = manual.Get("birlestirilmis-veriler");
        Assert.Equal(6, journal.Rows.Count);
        var subLine = journal.Rows.Cast<DataRow>().Single(r => Equals(r["HESAPKODU"], "153.01"));
        Assert.Equal(new DateTime(2024, 4, 10), subLine["YEVMIYETARIHI"]);
        Assert.Equal(("TİCARİ MALLAR ALT", 400m, 0m, "Açıklama 2", "Fatura"),
            (subLine["HESAPADI"], subLine["BORC"], subLine["ALACAK"], subLine["ACIKLAMA"], subLine["FISTIP"]));
        Assert.All(manual.Replaced, r => Assert.Equal(("e-Defter (XML)", 2024), (r.SourceLabel, r.FiscalYear)));
    }

    [Fact]
    public async Task Archive_zips_and_removes_the_folder_and_restore_brings_it_back()
    {
        using var temp = new TempFolder();
        var folder = Directory.CreateDirectory(temp.File("v1_Paket")).FullName;
        await File.WriteAllTextAsync(Path.Combine(folder, "4.1.csv"), "MALİ YIL");
        var zip = folder + ".zip";
        var service = new BvasBatchArchiveService();

        await service.ArchiveAsync(folder, zip);

        Assert.False(Directory.Exists(folder));
        Assert.True(File.Exists(zip));

        await service.RestoreAsync(zip, folder);

        Assert.False(File.Exists(zip));
        Assert.Equal("MALİ YIL", await File.ReadAllTextAsync(Path.Combine(folder, "4.1.csv")));
        await Assert.ThrowsAsync<DirectoryNotFoundException>(() => service.ArchiveAsync(temp.File("yok"), zip));
        await Assert.ThrowsAsync<FileNotFoundException>(() => service.RestoreAsync(zip, folder));
    }
}
