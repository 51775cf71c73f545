using System.Xml;
using System.Xml.Linq;
using Calritix.Bvas.Core.Enums;
using Calritix.Bvas.Core.Interfaces;
namespace Calritix.Bvas.Core.EDefter;

/// <summary>
/// e-Defter muhasebe defteri (XBRL GL) XML dosyalarını akış (streaming) yöntemiyle ayrıştırır.
/// XDocument.Load kullanılmaz; tüm parse XmlReader üzerinden yapılır ve entryDetail satırları
/// tek tek okunur. Böylece binlerce satırlık dosyalar bile çok düşük bellek ile ayrıştırılır.
/// </summary>
public static class EDefterXmlParser
{
    private const string GlCorNs = "http://www.xbrl.org/int/gl/cor/2006-10-25";
    private const string XbrliNs = "http://www.xbrl.org/2003/instance";
    // r4.1 zorunlu olarak XML Dijital İmza (ds:Signature) içerir. Ayrıştırmayı yavaşlatmamak için
    // imzanın yalnızca varlığı algılanır; kriptografik doğrulama YAPILMAZ (bkz. EDefterFileInfo).
    private const string DsNs = "http://www.w3.org/2000/09/xmldsig#";

    // documentInfo ve entryHeader düğümleri XElement olarak okunduktan sonra kullanılan isim alanları.
    private static readonly XNamespace GlCor = GlCorNs;
    private static readonly XNamespace GlBus = "http://www.xbrl.org/int/gl/bus/2006-10-25";

    /// <summary>
    /// Dosyayı akış tabanlı olarak okur; entryDetail satırlarını işler ve belgeye
    /// işlenmiş <see cref="EDefterFileInfo"/> üst verisini döndürür.
    /// <para>
    /// Her satır işlemede <see cref="IProgress{T}"/>'e ilerleme durumu raporlanır (isteğe bağlı).
    /// </para>
    /// </summary>
    public static async Task<EDefterFileInfo> ParseAsync(
        string filePath,
        IProgress<EDefterImportProgress>? progress = null,
        CancellationToken ct = default)
    {
        // Progress aktifse önce toplam entryDetail sayısını hesapla (ayrı kısa XmlReader passı).
        // Böylece UI mesajı "12 / 4240 satır" şeklinde gösterebilir.
        var totalCount = 0;
        // The count pass runs only when progress is requested, so without a reporter Total stays 0
        // and the file is read once.
        if (progress is not null)
        {
            totalCount = await CountEntryDetailLinesAsync(filePath, ct).ConfigureAwait(false);
        }

        var settings = new XmlReaderSettings
        {
            Async = true,
            IgnoreWhitespace = true,
            // XBRL/GL şemalarında DTD kullanılmaz; XXE (external entity) saldırılarını engellemek için kapat.
            DtdProcessing = DtdProcessing.Prohibit,
        };

        FileStream? stream = null;
        try
        {
            stream = File.OpenRead(filePath);
            using var reader = XmlReader.Create(stream, settings);

            string? vkn = null;
            var uniqueId = string.Empty;
            DateOnly periodStart = default;
            DateOnly periodEnd = default;
            string? entriesComment = null;
            var beratVarMi = false;
            // İşlenen entryDetail satırı sayısı.
            var processed = 0;

            var lines = new List<EDefterLedgerLine>();

            // Eleman içeriği okunduğunda reader zaten bir sonraki düğümdedir; o turda yeniden okunmaz.
            var needsRead = true;

            while (true)
            {
                // After ReadElementContentAsStringAsync or XNode.ReadFrom the reader already sits
                // on the following node, so reading again here would skip that sibling.
                if (needsRead && !await reader.ReadAsync().ConfigureAwait(false))
                {
                    break;
                }

                needsRead = true;

                // Okuma sırasında iptal kontrolü; uzun passlarda performanstan ödün vermeden kesintiye hazır kalır.
                ct.ThrowIfCancellationRequested();

                if (reader.NodeType != XmlNodeType.Element)
                {
                    continue;
                }

                switch (reader.LocalName)
                {
                    case "identifier":
                        if (reader.NamespaceURI == XbrliNs)
                        {
                            // Every xbrli identifier overwrites the previous one, so the last one
                            // in the file wins.
                            vkn = await reader.ReadElementContentAsStringAsync().ConfigureAwait(false);
                            needsRead = false;
                        }
                        break;

                    case "documentInfo":
                        if (reader.NamespaceURI == GlCorNs)
                        {
                            // ReadFrom materializes only this subtree and leaves the reader past
                            // its end tag, which keeps memory bounded to one documentInfo.
                            var doc = (XElement)XNode.ReadFrom(reader);
                            // Missing values fall back to an empty string or default dates, never
                            // null, so later lines always get a value.
                            uniqueId = doc.Element(GlCor + "uniqueID")?.Value ?? string.Empty;
                            periodStart = ParseDate(doc.Element(GlCor + "periodCoveredStart")?.Value) ?? default;
                            periodEnd = ParseDate(doc.Element(GlCor + "periodCoveredEnd")?.Value) ?? default;
                            entriesComment = doc.Element(GlCor + "entriesComment")?.Value;
                            needsRead = false;
                        }
                        break;

                    // entryHeader'ı oku, satırları çıkar
                    case "entryHeader":
                        if (reader.NamespaceURI == GlCorNs)
                        {
                            // Only one entryHeader is held in memory at a time; its entryDetail
                            // children are walked through LINQ to XML.
                            var header = (XElement)XNode.ReadFrom(reader);
                            var entryNumber = header.Element(GlCor + "entryNumber")?.Value ?? string.Empty;
                            var entryComment = header.Element(GlCor + "entryComment")?.Value;
                            var batchId = header.Element(GlBus + "batchID")?.Value;

                            // Only direct entryDetail children are taken, matching the count pass,
                            // which counts every gl-cor entryDetail anywhere.
                            foreach (var detail in header.Elements(GlCor + "entryDetail"))
                            {
                                ct.ThrowIfCancellationRequested();

                                var account = detail.Element(GlCor + "account");
                                var accountSub = account?.Element(GlCor + "accountSub");

                                var accountMainId = account?.Element(GlCor + "accountMainID")?.Value ?? string.Empty;
                                var accountMainDescription = account?.Element(GlCor + "accountMainDescription")?.Value;

                                var line = new EDefterLedgerLine
                                {
                                    DocumentUniqueId = uniqueId,
                                    PeriodCoveredStart = periodStart,
                                    PeriodCoveredEnd = periodEnd,
                                    EntryNumber = entryNumber,
                                    EntryComment = entryComment,
                                    BatchId = batchId,
                                    LineNumber = detail.Element(GlCor + "lineNumber")?.Value ?? string.Empty,
                                    AccountMainId = accountMainId,
                                    AccountMainDescription = accountMainDescription,
                                    AccountSubId = accountSub?.Element(GlCor + "accountSubID")?.Value,
                                    AccountSubDescription = accountSub?.Element(GlCor + "accountSubDescription")?.Value,
                                    Amount = ParseAmount(detail.Element(GlCor + "amount")?.Value),
                                    DebitCreditCode = detail.Element(GlCor + "debitCreditCode")?.Value ?? string.Empty,
                                    PostingDate = ParseDate(detail.Element(GlCor + "postingDate")?.Value) ?? default,
                                    DocumentType = detail.Element(GlCor + "documentType")?.Value,
                                    DocumentTypeDescription = detail.Element(GlCor + "documentTypeDescription")?.Value,
                                    DocumentNumber = detail.Element(GlCor + "documentNumber")?.Value,
                                    DocumentReference = detail.Element(GlCor + "documentReference")?.Value,
                                    DocumentDate = ParseDate(detail.Element(GlCor + "documentDate")?.Value),
                                    DetailComment = detail.Element(GlCor + "detailComment")?.Value,
                                };

                                lines.Add(line);

                                // Ilerleme raporu her satir eklendikten hemen sonra yapilir. Boylece UI
                                // ("12 / 4240" + son hesap kodu) akisla birlikte guncellenir.
                                processed++;
                                // Total is 0 when counting was skipped; with a reporter present it
                                // is the count-pass result.
                                progress?.Report(new EDefterImportProgress
                                {
                                    Phase = EDefterImportPhase.Okunuyor,
                                    Processed = processed,
                                    Total = totalCount,
                                    CurrentEntryNumber = entryNumber,
                                    CurrentAccountCode = line.HesapKodu,
                                    CurrentAccountName = accountMainDescription,
                                });
                            }

                            needsRead = false;
                        }
                        break;

                    // r4.1 imza varlığı; doğrulama yapılmaz.
                    case "Signature":
                        // Detection is by presence alone; the reader does not consume the element,
                        // so its children are scanned like any other nodes.
                        if (reader.NamespaceURI == DsNs)
                        {
                            beratVarMi = true;
                        }
                        break;
                }
            }

            return new EDefterFileInfo
            {
                UniqueId = uniqueId,
                Vkn = vkn,
                PeriodCoveredStart = periodStart,
                PeriodCoveredEnd = periodEnd,
                EntriesComment = entriesComment,
                // r4.1 "Signature" element'in varlığı kriptografik doğrulama ANLAMINA GELMEZ;
                // yalnızca imzalı mı algılaması yapılır.
                BeratStatus = beratVarMi ? EDefterBeratStatus.Beratli : EDefterBeratStatus.Taslak,
                Lines = lines,
            };
        }
        finally
        {
            // The stream is released only after the reader's using scope ends, since the reader
            // was created over it.
            if (stream is not null)
            {
                await stream.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// gl-cor isim alanındaki entryDetail düğümlerini sayar.
    /// Ayrı bir reader ile dosya baştan sona bir kez okunur; sonuç ilerleme raporunda toplam olarak kullanılır.
    /// </summary>
    private static async Task<int> CountEntryDetailLinesAsync(string filePath, CancellationToken ct)
    {
        var settings = new XmlReaderSettings
        {
            Async = true,
            IgnoreWhitespace = true,
            DtdProcessing = DtdProcessing.Prohibit,
        };

        await using var stream = File.OpenRead(filePath);
        using var reader = XmlReader.Create(stream, settings);

        var count = 0;
        while (await reader.ReadAsync().ConfigureAwait(false))
        {
            ct.ThrowIfCancellationRequested();
            if (reader.NodeType == XmlNodeType.Element
                && reader.LocalName == "entryDetail"
                && reader.NamespaceURI == GlCorNs)
            {
                count++;
            }
        }
        return count;
    }

    private static DateOnly? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // The xs:date form is tried first; other formats go through the invariant fallback, and
        // anything else gives null.
        if (DateOnly.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
        {
            return date;
        }

        // Diğer tarih biçimleri için yedek ayrıştırma.
        if (DateOnly.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fallback))
        {
            return fallback;
        }

        return null;
    }

    private static decimal ParseAmount(string? value)
    {
        // Number style with the invariant culture accepts thousands commas and a dot decimal, so
        // "1,234.50" gives 1234.50; null or invalid text gives 0.
        return decimal.TryParse(value, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var amount)
            ? amount
            : 0m;
    }
}
