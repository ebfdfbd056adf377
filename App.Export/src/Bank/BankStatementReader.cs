using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using App.Core.Payments;
using App.Export.Resources;
namespace App.Export.Bank;

/// Reads a bank statement — CAMT.053 (XML, also delivered as ZIP) or a CSV export from the bank's web
/// portal — into the application's neutral <see cref="BankTransaction"/>s. The only format difference
/// between banks is in the XML, so this is the single place an unusual bank would need to be added.
/// Each bank's export columns are identified by header and normalised, so a bank that
/// lists debits and credits in separate columns, or separates thousands with a point and decimals with
/// a comma, needs no special handling. Only the standalone app does this: the portal has no file access.
public static class BankStatementReader
{
    /// <summary>
    /// Decides the format by the content (the file name and extension are taken from the customer — see
    /// <see cref="App.Export.Import.ImportFileReader.Read" />): a ZIP is opened like one file.
    /// </summary>
    public static BankStatement Read(string file)
    {
        // Lowercased so ".ZIP" also takes the archive path; for other extensions only the content
        // decides.
        var extension = Path.GetExtension(file).ToLowerInvariant();
        var bytes = File.ReadAllBytes(file);
        try
        {
            // Anything that starts like XML is read as CAMT whatever its extension; everything
            // else falls through to CSV.
            return extension switch
            {
                ".zip" => ReadZip(bytes),
                ".xml" or ".camt" or ".sta" when LooksLikeXml(bytes) => new BankStatement("CAMT.053", ReadCamt(bytes)),
                _ when LooksLikeXml(bytes) => new BankStatement("CAMT.053", ReadCamt(bytes)),
                _ => new BankStatement("CSV", ReadCsv(App.Export.Import.ImportFileReader.DecodeCsv(bytes))),
            };
        }
        catch (Exception exception) when (exception is XmlException or InvalidDataException or FormatException)
        {
            // Only XML, archive and format errors become this message; exceptions of other types
            // pass through unchanged.
            throw new BankStatementException(ImportTexts.Bank_Unreadable);
        }
    }

    /// <summary>
    /// Only the start is decoded; the UTF-8 byte order mark decodes to U+FEFF and is trimmed with
    /// whitespace.
    /// </summary>
    private static bool LooksLikeXml(byte[] bytes)
        => Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 200)).TrimStart('\uFEFF', ' ', '\r', '\n', '\t').StartsWith('<');

    private static BankStatement ReadZip(byte[] bytes)
    {
        using var archive = new ZipArchive(new MemoryStream(bytes), ZipArchiveMode.Read);
        var transactions = new List<BankTransaction>();
        // Only entries ending in ".xml" are read; other entries are ignored.
        foreach (var entry in archive.Entries.Where(e => e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            using var stream = entry.Open();
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            transactions.AddRange(ReadCamt(buffer.ToArray()));
        }

        // This fires only when no entry ends in ".xml"; XML entries without booked entries give an
        // empty statement.
        if (transactions.Count == 0 && archive.Entries.All(e => !e.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
            throw new BankStatementException(ImportTexts.Bank_ZipWithoutCamt);
        return new BankStatement("CAMT.053", transactions);
    }

    /// <summary>The booked transactions of a CAMT.053 document (one per entry, which a statement may split
    /// among several remittance references); pending entries are skipped.</summary>
    public static IReadOnlyList<BankTransaction> ReadCamt(byte[] bytes)
    {
        // A DOCTYPE raises an XmlException, which Read reports as an unreadable file.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(new MemoryStream(bytes), settings);
        var document = XDocument.Load(reader);
        // Matched by local name, so any namespace version is accepted, as is the account-report
        // root.
        if (document.Root == null || !document.Descendants().Any(e =>
                e.Name.LocalName is "BkToCstmrStmt" or "BkToCstmrAcctRpt"))
            throw new BankStatementException(ImportTexts.Bank_NotCamt);

        var transactions = new List<BankTransaction>();
        foreach (var entry in document.Descendants().Where(e => e.Name.LocalName == "Ntry"))
        {
            var status = Child(entry, "Sts");
            // The status is either a bare code or wrapped in "Cd"; both forms are checked.
            if (status != null && (Child(status, "Cd")?.Value ?? status.Value).Trim() is "PDNG" or "INFO")
                continue; // pending or informational — only booked entries are movements

            // Anything but "CRDT", including a missing indicator, counts as a debit.
            var credit = Child(entry, "CdtDbtInd")?.Value.Trim() == "CRDT";
            // Booking date before value date, date before date-time; if all are missing the whole
            // file is unreadable.
            var date = ParseIsoDate(At(entry, "BookgDt", "Dt") ?? At(entry, "BookgDt", "DtTm")
                                    ?? At(entry, "ValDt", "Dt") ?? At(entry, "ValDt", "DtTm"));
            // CAMT amounts are unsigned; the sign comes from the indicator, e.g. 12.50 with "DBIT"
            // becomes -12.50.
            var amount = decimal.Parse(Child(entry, "Amt")!.Value, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture);
            var reference = Child(entry, "AcctSvcrRef")?.Value.Trim();

            // An entry may split into several transactions, each naming its own party and purpose
            // (“TxDtls”); without details the entry is one transaction of its own.
            var details = entry.Descendants().Where(e => e.Name.LocalName == "TxDtls").ToList();
            // Used both when there are no details and when a detail has no purpose of its own.
            var entryInfo = Child(entry, "AddtlNtryInf")?.Value.Trim() ?? "";
            if (details.Count == 0)
            {
                transactions.Add(new BankTransaction(date, credit ? amount : -amount, "", null, entryInfo, reference));
                continue;
            }
            foreach (var detail in details)
            {
                // The detail's own "Amt" is used only when there are several details; a single
                // detail without "TxAmt" takes the entry amount. An entry of 100 with details of
                // 60 and 40 gives two transactions.
                var position = At(detail, "AmtDtls", "TxAmt", "Amt") ?? (details.Count == 1 ? null : At(detail, "Amt"));
                var part = position == null ? amount : decimal.Parse(position, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture);
                // On a credit the counterparty is the debtor, on a debit the creditor.
                var party = credit ? "Dbtr" : "Cdtr";
                var related = Child(detail, "RltdPties");
                var name = (related == null ? null
                               : At(related, party, "Nm") ?? At(related, party, "Pty", "Nm")
                                 ?? At(related, "Ultmt" + party, "Nm")) ?? "";
                var iban = related == null ? null : At(related, party + "Acct", "Id", "IBAN");
                // All unstructured lines, then structured creditor references, joined by spaces,
                // with empty pieces dropped.
                var purpose = string.Join(" ", detail.Descendants().Where(e => e.Name.LocalName == "Ustrd")
                    .Select(e => e.Value.Trim()));
                purpose = string.Join(" ", new[] { purpose }
                    .Concat(detail.Descendants().Where(e => e.Name.LocalName == "Ref"
                                                            && e.Parent?.Name.LocalName == "CdtrRefInf")
                        .Select(e => e.Value.Trim()))
                    .Where(s => s.Length > 0));
                if (purpose.Length == 0) purpose = entryInfo;
                // "NOTPROVIDED" is a placeholder, so the bank's own reference is used instead.
                var endToEnd = At(detail, "Refs", "EndToEndId");
                transactions.Add(new BankTransaction(date, credit ? part : -part, name.Trim(),
                    iban?.Trim(), purpose,
                    endToEnd == null || endToEnd == "NOTPROVIDED" ? reference : endToEnd));
            }
        }
        return transactions;
    }

    /// <summary>
    /// Direct children only, matched by local name so namespaces are ignored; the first match wins.
    /// </summary>
    private static XElement? Child(XElement element, string name)
        => element.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>
    /// Null as soon as any step of the path is missing.
    /// </summary>
    private static string? At(XElement element, params string[] names)
    {
        XElement? current = element;
        foreach (var name in names)
            current = current == null ? null : Child(current, name);
        return current?.Value.Trim();
    }

    /// <summary>
    /// Only the first ten characters are parsed, so the time and offset of a date-time are dropped.
    /// </summary>
    private static DateOnly ParseIsoDate(string? text)
        => text is null ? throw new FormatException("date missing")
            : DateOnly.FromDateTime(DateTime.Parse(text[..Math.Min(10, text.Length)],
                System.Globalization.CultureInfo.InvariantCulture)); // an xsd:date, '+01:00' offset included

    /// <summary>
    /// Each list is in priority order and holds keys in the form HeaderKey produces.
    /// </summary>
    private static readonly string[] DateNames = ["buchungstag", "buchungsdatum", "buchung", "datum", "wertstellung", "valutadatum", "valuta"];
    private static readonly string[] AmountNames = ["betrag", "betrageur", "umsatz", "umsatzeur", "umsatzineur", "betragineur"];
    private static readonly string[] NameNames = ["beguenstigterzahlungspflichtiger", "namezahlungsbeteiligter",
                                                  "auftraggeberempfaenger", "zahlungspflichtigerin", "zahlungspflichtiger",
                                                  "zahlungsempfaengerin", "zahlungsempfaenger", "empfaengerauftraggeber",
                                                  "auftraggeber", "empfaenger", "name", "gegenkonto"];
    private static readonly string[] PurposeNames = ["verwendungszweck", "vorgangverwendungszweck", "buchungstextverwendungszweck",
                                                     "beschreibung", "buchungstext"];
    private static readonly string[] IbanNames = ["kontonummeriban", "ibanzahlungsbeteiligter", "iban",
                                                  "ibanauftraggeberempfaenger", "kontonummer"];
    private static readonly string[] ReferenceNames = ["endtoendreferenz", "kundenreferenz", "kundenreferenzendtoend", "referenz"];

    /// <summary>The booked movements of a bank's CSV export (German “;”-separated export of Sparkasse,
    /// Volksbank, DKB, ING, Targobank, Postbank …; English exports with “,” work too). Columns are
    /// identified by header names that vary between banks.</summary>
    public static IReadOnlyList<BankTransaction> ReadCsv(string text)
    {
        var rows = App.Export.Import.ImportFileReader.ParseCsv(text,
            App.Export.Import.ImportFileReader.DetectDelimiter(FirstDataLikeLine(text)));
        // Rows before the header are skipped; the first row that qualifies is taken as the header,
        // even if no data follows.
        for (var h = 0; h < Math.Min(rows.Count, 40); h++)
        {
            // header detection: the first row (no more than 40) that holds all columns we need
            var header = rows[h].Select(HeaderKey).ToList();
            var dateCol = Find(header, DateNames);
            var amountCol = Find(header, AmountNames);
            var debitCol = header.FindIndex(c => c is "soll" or "solleur" or "ausgang");
            var creditCol = header.FindIndex(c => c is "haben" or "habeneur" or "eingang");
            var signCol = header.FindIndex(c => c is "sollhaben" or "sh" or "habensoll");
            // A header needs a date and either an amount column or both debit and credit columns.
            if (dateCol < 0 || (amountCol < 0 && (debitCol < 0 || creditCol < 0))) continue;
            var nameCol = Find(header, NameNames);
            var purposeCol = Find(header, PurposeNames);
            var ibanCol = Find(header, IbanNames);
            var referenceCol = Find(header, ReferenceNames);

            var transactions = new List<BankTransaction>();
            foreach (var row in rows.Skip(h + 1))
            {
                // Short rows read missing cells as empty instead of throwing.
                string Cell(int index) => index < 0 || index >= row.Count ? "" : row[index].Trim();
                if (!TryParseDate(Cell(dateCol), out var date)) continue; // the footer after the data
                decimal value;
                if (amountCol >= 0)
                {
                    if (!TryParseAmount(Cell(amountCol), out value)) continue;
                    // A positive amount whose sign cell starts with 'S' is negated, e.g. "12,50"
                    // with "S" gives -12.50.
                    if (signCol >= 0 && Cell(signCol).StartsWith('S') && value > 0) value = -value;
                }
                else
                {
                    // An empty side parses as 0; absolute values let both signed and unsigned
                    // exports work, e.g. debit "-12,50" gives -12.50.
                    TryParseAmount(Cell(creditCol), out var credit);
                    TryParseAmount(Cell(debitCol), out var debit);
                    value = Math.Abs(credit) - Math.Abs(debit);
                }
                var purpose = Cell(purposeCol);
                // Falls back when the chosen purpose column is empty in this row.
                if (purpose.Length == 0) purpose = Cell(Find(header, ["buchungstext"]));
                var reference = Cell(referenceCol);
                transactions.Add(new BankTransaction(date, value, Cell(nameCol),
                    (ibanCol >= 0 ? Cell(ibanCol) : "").Length > 0 ? Cell(ibanCol) : null, purpose,
                    reference.Length == 0 || reference.Equals("NOTPROVIDED", StringComparison.OrdinalIgnoreCase) ? null : reference));
            }
            return transactions;
        }
        throw new BankStatementException(ImportTexts.Bank_NoColumns);
    }

    /// <summary>The first line that looks like a data row: quoted headers such as “&quot;Buchungstag&quot;;&quot;Wert&quot;;…” must not
    /// win the delimiter detection over the “;” that actually separates them.</summary>
    private static string FirstDataLikeLine(string text)
        => text.Split('\n').Take(40).OrderByDescending(l => l.Count(c => c is '\t' or ';' or ',')).FirstOrDefault()
           ?? text;

    /// <summary>
    /// Returns the column of the first listed name present, not the leftmost matching column.
    /// </summary>
    private static int Find(List<string> header, string[] names)
    {
        foreach (var name in names)
        {
            var index = header.IndexOf(name);
            if (index >= 0) return index;
        }
        return -1;
    }

    private static string HeaderKey(string cell) => BankMatching.Normalize(cell).ToLowerInvariant();

    private static bool TryParseDate(string text, out DateOnly date)
    {
        // Day-first formats only, apart from ISO; surrounding quotes are removed first.
        string[] formats = ["dd.MM.yyyy", "d.M.yyyy", "dd.MM.yy", "yyyy-MM-dd", "dd/MM/yyyy"];
        return DateOnly.TryParseExact(text.Trim().Trim('"'), formats, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out date);
    }

    /// <summary>“1.234,56” (de), “1,234.56” (en) and plain numbers, with “-” or “+” appended or
    /// prefixed signs.</summary>
    internal static bool TryParseAmount(string text, out decimal amount)
    {
        var cleaned = text.Replace("€", "").Replace("EUR", "", StringComparison.OrdinalIgnoreCase)
            .Replace(" ", "").Replace("\u00A0", "").Trim().Trim('"');
        // A point after the last comma makes the point decimal: "1,234.56" becomes "1234.56".
        // Otherwise "1.234,56" becomes "1234.56".
        if (cleaned.Contains(',') && cleaned.LastIndexOf('.') > cleaned.LastIndexOf(','))
            cleaned = cleaned.Replace(",", ""); // the point is the decimal separator
        else if (cleaned.Contains(','))
            cleaned = cleaned.Replace(".", "").Replace(',', '.'); // the comma is the decimal separator
        // Thousands separators are not allowed here, so any left over make the parse fail;
        // "12.50-" parses as -12.50.
        return decimal.TryParse(cleaned, System.Globalization.NumberStyles.AllowLeadingSign
            | System.Globalization.NumberStyles.AllowTrailingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out amount);
    }

}
