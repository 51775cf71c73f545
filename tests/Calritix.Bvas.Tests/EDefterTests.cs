/*
 * Tests the e-Defter import in two stages: EDefterXmlParser reading a ledger XML file, and
 * EDefterImportService choosing a plan in PreviewAsync and carrying it out in CommitAsync. Each
 * test writes its ledger with WriteLedger into its own temporary folder. It then runs against
 * in-memory doubles of the import repository and the aggregation service. CommitAsync takes the
 * plan that PreviewAsync returned, so every commit test previews first. The repository double
 * records each call as a string, so commit tests can assert the order of writes. The plan kind
 * comes from the stored document summaries and, for a signed file over a signed period, from
 * comparing stored lines one by one.
 */
using System.Text;
using Calritix.Bvas.Core.EDefter;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Services.EDefter;

namespace Calritix.Bvas.Tests;

/// <summary>
/// xUnit builds a new instance for each test and disposes it afterwards, so every test starts with
/// an empty temporary folder that is removed when it ends.
/// </summary>
public sealed class EDefterTests : IDisposable
{
    private readonly TempFolder _temp = new();

    public void Dispose() => _temp.Dispose();

    /// <summary>Writes a small XBRL-GL "Yevmiye" file: lines are (entry, line, main, sub, amount, D/C, posting date).</summary>
    private string WriteLedger(string uniqueId, bool signed, params (string Entry, string Line, string Main, string? Sub, string Amount, string Dc, string Date)[] lines)
    {
        var xml = new StringBuilder();
        xml.Append("""
            <?xml version="1.0" encoding="UTF-8"?>
            <edefter:defter xmlns:edefter="http://www.edefter.gov.tr" xmlns:xbrli="http://www.xbrl.org/2003/instance"
                xmlns:gl-cor="http://www.xbrl.org/int/gl/cor/2006-10-25" xmlns:gl-bus="http://www.xbrl.org/int/gl/bus/2006-10-25"
                xmlns:ds="http://www.w3.org/2000/09/xmldsig#">
              <xbrli:xbrl>
                <xbrli:context id="c1"><xbrli:entity><xbrli:identifier scheme="http://www.gib.gov.tr">1234567890</xbrli:identifier></xbrli:entity></xbrli:context>
                <gl-cor:accountingEntries>
            """);
        // The document info carries the given unique id, a fixed January 2024 period and the
        // entries comment "Ocak", all of which the parser test reads back.
        xml.Append($"<gl-cor:documentInfo><gl-cor:uniqueID>{uniqueId}</gl-cor:uniqueID><gl-cor:periodCoveredStart>2024-01-01</gl-cor:periodCoveredStart>");
        xml.Append("<gl-cor:periodCoveredEnd>2024-01-31</gl-cor:periodCoveredEnd><gl-cor:entriesComment>Ocak</gl-cor:entriesComment></gl-cor:documentInfo>");
        // GroupBy keeps the order in which entry keys first appear, so JanuaryLines yields two
        // entryHeader elements: entry 1 with two detail lines, then entry 2 with one.
        foreach (var entry in lines.GroupBy(l => l.Entry))
        {
            // The entry comment and batch id are derived from the key, so entry "1" gets "Fiş 1"
            // and "B1", the values the parser test expects on the first line.
            xml.Append($"<gl-cor:entryHeader><gl-cor:entryNumber>{entry.Key}</gl-cor:entryNumber><gl-cor:entryComment>Fiş {entry.Key}</gl-cor:entryComment><gl-bus:batchID>B{entry.Key}</gl-bus:batchID>");
            foreach (var l in entry)
            {
                // A line without a sub account gets no accountSub element at all. This is why the
                // second line's HesapKodu comes out as its main id.
                var sub = l.Sub is null ? string.Empty : $"<gl-cor:accountSub><gl-cor:accountSubID>{l.Sub}</gl-cor:accountSubID><gl-cor:accountSubDescription>Alt</gl-cor:accountSubDescription></gl-cor:accountSub>";
                xml.Append($"<gl-cor:entryDetail><gl-cor:lineNumber>{l.Line}</gl-cor:lineNumber><gl-cor:account><gl-cor:accountMainID>{l.Main}</gl-cor:accountMainID>");
                xml.Append($"<gl-cor:accountMainDescription>HESAP {l.Main}</gl-cor:accountMainDescription>{sub}</gl-cor:account><gl-cor:amount>{l.Amount}</gl-cor:amount>");
                xml.Append($"<gl-cor:debitCreditCode>{l.Dc}</gl-cor:debitCreditCode><gl-cor:postingDate>{l.Date}</gl-cor:postingDate><gl-cor:documentType>invoice</gl-cor:documentType></gl-cor:entryDetail>");
            }

            xml.Append("</gl-cor:entryHeader>");
        }

        xml.Append("</gl-cor:accountingEntries></xbrli:xbrl>");
        // The signature element is the only difference between the signed and unsigned files. It
        // is what turns Taslak into Beratli in these tests.
        if (signed) xml.Append("<ds:Signature><ds:SignedInfo/></ds:Signature>");
        xml.Append("</edefter:defter>");
        // The file is named after the unique id, so ledgers with different ids can share one
        // test's folder.
        var path = _temp.File(uniqueId + ".xml");
        File.WriteAllText(path, xml.ToString());
        return path;
    }

    /// <summary>
    /// Entry 1 puts a 1,500.50 debit on 100/100.01 against a 1500.50 credit on 600, and entry 2 is
    /// a single 200 credit on 320. The first amount has a thousands comma; the parser test expects
    /// it to read as 1500.50m.
    /// </summary>
    private static readonly (string, string, string, string?, string, string, string)[] JanuaryLines =
    [
        ("1", "1", "100", "100.01", "1,500.50", "D", "2024-01-05"),
        ("1", "2", "600", null, "1500.50", "C", "2024-01-05"),
        ("2", "3", "320", null, "200", "C", "2024-01-20"),
    ];

    /// <summary>
    /// Builds a stored line with the entry, main account, side and posting date of JanuaryLines'
    /// first line, under a chosen document id, line number and amount, so a test can make it match
    /// or differ from the parsed line.
    /// </summary>
    private static EDefterLedgerLine Line(string doc, string lineNumber, decimal amount) => new()
    {
        DocumentUniqueId = doc, EntryNumber = "1", LineNumber = lineNumber, AccountMainId = "100", Amount = amount,
        DebitCreditCode = "D", PostingDate = new DateOnly(2024, 1, 5),
    };

    /// <summary>
    /// The two rows differ only in the signature, which ties the berat status to it.
    /// </summary>
    [Theory]
    [InlineData(true, EDefterBeratStatus.Beratli)]
    [InlineData(false, EDefterBeratStatus.Taslak)]
    public async Task Parser_reads_document_entries_lines_and_berat_status(bool signed, EDefterBeratStatus expected)
    {
        // SyncProgress reports on the caller's thread. Progress<T> would post reports to a
        // synchronization context or the thread pool, so the count could be checked before they
        // arrive.
        var progress = new List<EDefterImportProgress>();
        var info = await EDefterXmlParser.ParseAsync(WriteLedger("YEV1", signed, JanuaryLines), new SyncProgress(progress.Add));

        Assert.Equal(("YEV1", "1234567890", "Ocak"), (info.UniqueId, info.Vkn, info.EntriesComment));
        Assert.Equal((new DateOnly(2024, 1, 1), new DateOnly(2024, 1, 31)), (info.PeriodCoveredStart, info.PeriodCoveredEnd));
        Assert.Equal(expected, info.BeratStatus);
        // Two entries and three lines, matching the groups WriteLedger built from JanuaryLines.
        Assert.Equal((2, 3), (info.EntryCount, info.LineCount));
        var first = info.Lines[0];
        // The first line's HesapKodu is its sub account id, and its "1,500.50" text reads as
        // 1500.50m with D meaning debit.
        Assert.Equal(("1", "B1", "Fiş 1", "100.01", 1500.50m, true), (first.EntryNumber, first.BatchId, first.EntryComment, first.HesapKodu, first.Amount, first.IsDebit));
        Assert.Equal(new DateOnly(2024, 1, 5), first.PostingDate);
        Assert.Equal(("600", false), (info.Lines[1].HesapKodu, info.Lines[1].IsDebit));
        // There are as many reports as lines in this file, and each carries the same total of 3.
        Assert.Equal(3, progress.Count);
        Assert.All(progress, p => Assert.Equal(3, p.Total));
    }

    [Fact]
    public async Task Preview_of_a_new_period_inserts_every_line()
    {
        var repository = new EDefterImportRepositoryDouble();
        // Company 7 and fiscal year 2024 throughout; with no stored summaries, the period is new.
        var plan = await new EDefterImportService(repository, new AggregationDouble()).PreviewAsync(7, 2024, WriteLedger("YEV1", false, JanuaryLines));

        Assert.Equal(EDefterImportPlanKind.YeniIceAktarim, plan.Kind);
        Assert.Equal(3, plan.LinesToInsert.Count);
        Assert.True(plan.CanProceed);
    }

    [Fact]
    public async Task Preview_replaces_a_previous_draft_of_the_same_period()
    {
        var repository = new EDefterImportRepositoryDouble();
        // The stored draft reports 10 lines, which the plan gives back as PreviousLineCount.
        repository.Summaries.Add(Summary("OLD", EDefterBeratStatus.Taslak));

        var plan = await new EDefterImportService(repository, new AggregationDouble()).PreviewAsync(7, 2024, WriteLedger("YEV2", true, JanuaryLines));

        Assert.Equal(EDefterImportPlanKind.TaslakDegistiriliyor, plan.Kind);
        Assert.Equal(("OLD", 10, 3), (plan.PreviousDocumentUniqueId, plan.PreviousLineCount, plan.LinesToInsert.Count));
    }

    [Fact]
    public async Task Preview_refuses_a_draft_over_a_signed_period()
    {
        var repository = new EDefterImportRepositoryDouble();
        // A Beratli document is stored, and the incoming file is unsigned.
        repository.Summaries.Add(Summary("OLD", EDefterBeratStatus.Beratli));

        var plan = await new EDefterImportService(repository, new AggregationDouble()).PreviewAsync(7, 2024, WriteLedger("YEV2", false, JanuaryLines));

        // A conflict plan can't proceed and carries no lines; the failure test shows that
        // CommitAsync refuses it.
        Assert.Equal(EDefterImportPlanKind.Cakisma, plan.Kind);
        Assert.False(plan.CanProceed);
        Assert.Empty(plan.LinesToInsert);
    }

    [Theory]
    [InlineData(1500.50, EDefterImportPlanKind.BeratliEkYukleme)]
    [InlineData(999, EDefterImportPlanKind.Cakisma)]
    public async Task Preview_of_signed_over_signed_compares_line_by_line(decimal storedAmount, EDefterImportPlanKind expected)
    {
        var repository = new EDefterImportRepositoryDouble();
        repository.Summaries.Add(Summary("OLD", EDefterBeratStatus.Beratli));
        repository.StoredLines.Add(Line("OLD", "1", storedAmount));
        // A line of another document: in the matching case, only one line is skipped and no
        // conflict arises, so this line counts as neither.
        repository.StoredLines.Add(Line("OTHER", "2", 1m));

        var plan = await new EDefterImportService(repository, new AggregationDouble()).PreviewAsync(7, 2024, WriteLedger("YEV2", true, JanuaryLines));

        Assert.Equal(expected, plan.Kind);
        if (expected == EDefterImportPlanKind.BeratliEkYukleme)
        {
            Assert.Equal((1, 2), (plan.SkippedIdenticalLineCount, plan.NewLineCount));
            Assert.Equal(["2", "3"], plan.LinesToInsert.Select(l => l.LineNumber));
        }
        else
        {
            // A changed amount on a stored signed line gives exactly one conflict detail, and it
            // names that line.
            Assert.Contains("Satır 1", Assert.Single(plan.ConflictDetails));
        }
    }

    [Fact]
    public async Task Commit_replaces_the_draft_writes_lines_rebuilds_reports_and_records_the_batch()
    {
        var repository = new EDefterImportRepositoryDouble();
        repository.Summaries.Add(Summary("OLD", EDefterBeratStatus.Taslak));
        var aggregation = new AggregationDouble();
        var service = new EDefterImportService(repository, aggregation);
        var plan = await service.PreviewAsync(7, 2024, WriteLedger("YEV2", true, JanuaryLines));

        var batch = await service.CommitAsync(7, plan, "admin");

        // 42 is the id the repository double returns for every batch.
        Assert.Equal(42, batch.Id);
        Assert.Equal(1, aggregation.Calls);
        // Order asserted here: the batch row with status Basarili first, then deletion of the
        // draft's lines, then insertion of the 3 new lines under batch 42, then the batch update.
        Assert.Equal("InsertBatch:Basarili", repository.Calls[0]);
        Assert.Equal("DeleteLines:OLD", repository.Calls[1]);
        Assert.Equal("InsertLines:42:Beratli:3", repository.Calls[2]);
        // StartsWith is used because a summary follows the count; Contains checks the line total
        // inside it.
        Assert.StartsWith("UpdateBatch:42:Basarili:3:", repository.Calls[3]);
        Assert.Contains("Konsolide Veri 3 satır", repository.Calls[3]);
    }

    [Fact]
    public async Task Commit_failure_marks_the_batch_as_error_and_a_conflict_plan_is_refused()
    {
        // Every line insert throws IOException("disk"), while the earlier steps succeed.
        var repository = new EDefterImportRepositoryDouble { InsertLinesFailure = new IOException("disk") };
        repository.Summaries.Add(Summary("DRAFT", EDefterBeratStatus.Taslak));
        repository.StoredLines.Add(Line("DRAFT", "1", 10m));
        var service = new EDefterImportService(repository, new AggregationDouble());
        // An unsigned file over a stored draft plans a replacement, so the commit deletes DRAFT's
        // lines before the failing insert.
        var plan = await service.PreviewAsync(7, 2024, WriteLedger("YEV1", false, JanuaryLines));

        await Assert.ThrowsAsync<IOException>(() => service.CommitAsync(7, plan, "admin"));
        // The batch ends as Hata with 0 lines, and the exception message is its error text.
        Assert.Equal("UpdateBatch:42:Hata:0:disk", repository.Calls[^1]);
        // The replaced draft's lines are deleted in the same transaction as the failed insert.
        Assert.Equal("DRAFT", Assert.Single(repository.StoredLines).DocumentUniqueId);

        // Replacing the summary with a Beratli one turns the same unsigned file's preview into a
        // conflict.
        repository.Summaries.Clear();
        repository.Summaries.Add(Summary("OLD", EDefterBeratStatus.Beratli));
        var conflict = await service.PreviewAsync(7, 2024, WriteLedger("YEV3", false, JanuaryLines));
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.CommitAsync(7, conflict, "admin"));
    }

    /// <summary>
    /// Stored summary for January 2024 with 10 lines, the count the draft-replacement test reads
    /// back.
    /// </summary>
    private static EDefterImportedDocumentSummary Summary(string id, EDefterBeratStatus status) => new()
    {
        DocumentUniqueId = id, BeratStatus = status, LineCount = 10,
        PeriodCoveredStart = new DateOnly(2024, 1, 1), PeriodCoveredEnd = new DateOnly(2024, 1, 31),
    };

    private sealed class SyncProgress(Action<EDefterImportProgress> report) : IProgress<EDefterImportProgress>
    {
        public void Report(EDefterImportProgress value) => report(value);
    }
}
