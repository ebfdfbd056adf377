/*
 * Turns the audit data into seven in-memory tables and writes them out as files. BuildTables gives
 * each table its column schema, key columns, foreign keys and rows of raw values. Write renders
 * each table through Csv and Value, builds the index from the same table list with IndexXml and
 * WriteColumn, and copies the DTD from an embedded resource. Each row array must match its table's
 * Columns list in length and order, because Csv looks up a cell's type by position and the index
 * declares columns in that order. The culture, encoding, record delimiter and date format below
 * are shared by the values written and the index that describes them.
 */
using System.Globalization;
using System.Text;
using System.Xml;
using App.Core;
using App.Core.Bookkeeping;
using App.Core.Calculation;
using App.Core.Domain;

namespace App.Export.Gdpdu;

/// <summary>
/// Writes the data basis for a tax audit (§ 147 Abs. 6 AO): a semicolon separated table file for
/// every kind of record, the index file describing their columns and primary and foreign keys, and
/// the document type definition the index refers to.
/// </summary>
public static class GdpduExporter
{
    /// <summary>The name of the index file describing the tables.</summary>
    public const string IndexFileName = "index.xml";

    /// <summary>The name of the document type definition file.</summary>
    public const string DtdFileName = "gdpdu-01-08-2002.dtd";

    /// <summary>
    /// German culture gives the comma decimal separator that the index declares as DecimalSymbol;
    /// it is used for every number and date written.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// The false argument leaves out the byte order mark, both in the files and in the string
    /// IndexXml decodes.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false);
    /// <summary>
    /// This is the pattern the index uses to describe dates, not a .NET format string; Value and
    /// IndexXml write dates with "dd.MM.yyyy", so the two must be changed together.
    /// </summary>
    private const string DateFormat = "DD.MM.YYYY";

    /// <summary>
    /// Decides both how Value formats a cell and which type element WriteColumn declares for the
    /// column.
    /// </summary>
    internal enum ColumnType { Text, Amount, Number, Date }

    /// <summary>
    /// IsKey columns are declared as VariablePrimaryKey; Description is written to the index only
    /// when it is not null.
    /// </summary>
    internal sealed record Column(string Name, ColumnType Type, string? Description = null, bool IsKey = false);

    internal sealed record Table(string FileName, string Name, string Description,
        IReadOnlyList<Column> Columns,
        IReadOnlyList<(string Key, string References)> ForeignKeys)
    {
        /// <summary>
        /// Filled by BuildTables; Csv reads Columns[i] for each cell, so a row with more values
        /// than Columns throws and a shorter row leaves fields out.
        /// </summary>
        public List<object?[]> Rows { get; } = [];
    }

    /// <summary>Writes the tables and the index and document type definition next to them into the folder.</summary>
    public static IReadOnlyList<string> Write(AuditExportData data, ChartOfAccounts chart, string folder)
    {
        // Nothing happens if the folder already exists; files with the same names are then
        // overwritten by WriteAllText and File.Create.
        Directory.CreateDirectory(folder);
        // All tables are built in memory before any file is written, so a failure in BuildTables
        // leaves the folder unchanged.
        var tables = BuildTables(data, chart);

        var files = new List<string>();
        foreach (var table in tables)
        {
            var path = Path.Combine(folder, table.FileName);
            File.WriteAllText(path, Csv(table), Utf8);
            files.Add(path);
        }

        var index = Path.Combine(folder, IndexFileName);
        // The index is built from the same list as the CSV files, so each URL names a file written
        // just above.
        File.WriteAllText(index, IndexXml(data, tables), Utf8);
        files.Add(index);

        var dtd = Path.Combine(folder, DtdFileName);
        // The DTD is read from a resource embedded in this assembly, named after the class
        // namespace plus DtdFileName.
        using (var source = typeof(GdpduExporter).Assembly
            .GetManifestResourceStream(typeof(GdpduExporter).Namespace + "." + DtdFileName)!)
        using (var target = File.Create(dtd))
        {
            source.CopyTo(target);
        }
        files.Add(dtd);

        // Paths come back in writing order: the table files in BuildTables order, then the index,
        // then the DTD.
        return files;
    }

    internal static IReadOnlyList<Table> BuildTables(AuditExportData data, ChartOfAccounts chart)
    {
        // Ordering by date and then ordinally by number fixes both the row order of the invoice
        // tables and which customer snapshot is kept below.
        var invoices = data.Invoices.OrderBy(i => i.Document.Date).ThenBy(i => i.Document.Number,
            StringComparer.Ordinal).ToList();

        var customers = new Table("kunden.csv", "Kunden",
            "Kunden der Rechnungen im Zeitraum, mit den Angaben wie auf der jeweils letzten Rechnung",
            [
                new Column("Kundennummer", ColumnType.Text, IsKey: true),
                new Column("Name", ColumnType.Text),
                new Column("Kundenart", ColumnType.Text, "Privat, Firma oder Öffentlich"),
                new Column("Strasse", ColumnType.Text),
                new Column("PLZ", ColumnType.Text),
                new Column("Ort", ColumnType.Text),
                new Column("Land", ColumnType.Text),
                new Column("USt_IdNr", ColumnType.Text)
            ], []);
        // OfType drops invoices without a customer. Reverse before DistinctBy keeps each number's
        // entry from its latest invoice: a customer billed on two dates keeps the name and address
        // of the later one. The final sort is by customer number.
        foreach (var customer in invoices.Select(i => i.Customer).OfType<Customer>().Reverse()
            .DistinctBy(c => c.Number).OrderBy(c => c.Number, StringComparer.Ordinal))
        {
            var address = customer.BillingAddress;
            customers.Rows.Add([
                customer.Number, customer.DisplayName,
                customer.Type switch { CustomerType.Business => "Firma", CustomerType.PublicSector => "Öffentlich", _ => "Privat" },
                address.Street, address.PostalCode, address.City, address.CountryCode, customer.VatId]);
        }

        var invoicesTable = new Table("rechnungen.csv", "Rechnungen",
            "Festgeschriebene Ausgangsrechnungen und Stornorechnungen mit Rechnungsdatum im Zeitraum",
            [
                new Column("Rechnungsnummer", ColumnType.Text, IsKey: true),
                new Column("Belegart", ColumnType.Text, "Rechnung oder Stornorechnung"),
                new Column("Rechnungsart", ColumnType.Text,
                    "Rechnung, Pauschalrechnung, Teilrechnung, Abschlagsrechnung oder Schlussrechnung"),
                new Column("Rechnungsdatum", ColumnType.Date),
                new Column("Leistungsdatum", ColumnType.Date),
                new Column("Leistungszeitraum_von", ColumnType.Date),
                new Column("Leistungszeitraum_bis", ColumnType.Date),
                new Column("Kundennummer", ColumnType.Text),
                new Column("Kundenname", ColumnType.Text),
                new Column("Steuerfall", ColumnType.Text),
                new Column("Netto", ColumnType.Amount, "Bei Schlussrechnungen nach Abzug der Abschlags- und Teilrechnungen"),
                new Column("Umsatzsteuer", ColumnType.Amount),
                new Column("Brutto", ColumnType.Amount),
                new Column("Bezug_Rechnungsnummer", ColumnType.Text, "Bei Stornorechnungen die stornierte Rechnung"),
                new Column("Storniert_durch", ColumnType.Text),
                new Column("Festgeschrieben_am", ColumnType.Date)
            ], [("Kundennummer", "Kunden")]);

        var items = new Table("rechnungspositionen.csv", "Rechnungspositionen",
            "Positionen der Rechnungen; Netto je Position vor einem Rabatt auf die ganze Rechnung",
            [
                new Column("Rechnungsnummer", ColumnType.Text, IsKey: true),
                new Column("Position", ColumnType.Number, IsKey: true),
                new Column("Zeilenart", ColumnType.Text, "Normal wird berechnet; Optional, Alternative, Text und Titel nicht"),
                new Column("Leistungsart", ColumnType.Text),
                new Column("Bezeichnung", ColumnType.Text),
                new Column("Menge", ColumnType.Amount),
                new Column("Einheit", ColumnType.Text),
                new Column("Einzelpreis_netto", ColumnType.Amount),
                new Column("Rabatt_Prozent", ColumnType.Amount),
                new Column("USt_Satz", ColumnType.Amount),
                new Column("Netto", ColumnType.Amount)
            ], [("Rechnungsnummer", "Rechnungen")]);

        var breakdown = new Table("rechnungen_umsatzsteuer.csv", "Rechnungen_Umsatzsteuer",
            "Netto und Umsatzsteuer je Rechnung und Steuersatz",
            [
                new Column("Rechnungsnummer", ColumnType.Text, IsKey: true),
                new Column("USt_Satz", ColumnType.Amount, IsKey: true),
                new Column("Netto", ColumnType.Amount),
                new Column("Umsatzsteuer", ColumnType.Amount)
            ], [("Rechnungsnummer", "Rechnungen")]);

        foreach (var entry in invoices)
        {
            var document = entry.Document;
            // Net and tax are summed from the per-rate amounts, so the invoice row equals the sum
            // of its breakdown rows. For example, 100.00 net and 19.00 tax give a gross of 119.00.
            var amounts = InvoiceAmounts.PerRate(document);
            var net = amounts.Sum(a => a.Net);
            var tax = amounts.Sum(a => a.Tax);
            // Predecessor and canceller ids are turned into numbers through DocumentNumbers; an id
            // not found there gives null, which is written as an empty quoted text. FinalizedAt is
            // converted to local time before its date is taken, so the day can differ from the UTC
            // day.
            invoicesTable.Rows.Add([
                document.Number,
                document.Type == DocumentType.Cancellation ? "Stornorechnung" : "Rechnung",
                KindName(document.Kind), document.Date, document.ServiceDate,
                document.ServicePeriodStart, document.ServicePeriodEnd,
                entry.Customer?.Number, entry.Customer?.DisplayName,
                TaxCaseName(document.TaxCase), net, tax, net + tax,
                document.PredecessorId is { } p ? data.DocumentNumbers.GetValueOrDefault(p) : null,
                document.CancelledById is { } c ? data.DocumentNumbers.GetValueOrDefault(c) : null,
                document.FinalizedAt is { } f ? DateOnly.FromDateTime(f.ToLocalTime()) : null
            ]);

            // Lines that are not billable are written with a net of 0 rather than their computed
            // value, which the Zeilenart description explains.
            foreach (var line in document.Lines.OrderBy(l => l.Position))
                items.Rows.Add([
                    document.Number, line.Position, LineKindName(line.Kind), ItemTypeName(line.ItemType),
                    line.ShortText, line.Quantity, line.UnitName, line.UnitPrice, line.DiscountPercent,
                    line.VatRate, line.IsBillable ? DocumentCalculator.LineNet(line) : 0m]);

            // One breakdown row per entry that PerRate returns, keyed by invoice number and rate.
            foreach (var amount in amounts)
                breakdown.Rows.Add([document.Number, amount.Rate, amount.Net, amount.Tax]);
        }

        var payments = new Table("zahlungen.csv", "Zahlungseingaenge",
            "Zahlungen auf Ausgangsrechnungen mit Zahlungsdatum im Zeitraum",
            [
                new Column("Zahlung_ID", ColumnType.Text, "Interne, dauerhafte Kennung der Zahlung", true),
                new Column("Rechnungsnummer", ColumnType.Text),
                new Column("Zahlungsdatum", ColumnType.Date),
                new Column("Betrag", ColumnType.Amount),
                new Column("Skonto", ColumnType.Amount),
                new Column("Bauabzugsteuer", ColumnType.Amount, "Vom Kunden einbehaltene Bauabzugsteuer (§ 48 EStG)"),
                new Column("Zahlungsart", ColumnType.Text)
            ], [("Rechnungsnummer", "Rechnungen")]);
        // Payments are ordered by date, then ordinally by invoice number; the id is written in the
        // hyphenated "D" form.
        foreach (var entry in data.Payments.OrderBy(p => p.Payment.Date).ThenBy(p => p.Invoice.Number,
            StringComparer.Ordinal))
            payments.Rows.Add([entry.Payment.Id.ToString("D"), entry.Invoice.Number, entry.Payment.Date,
                entry.Payment.Amount, entry.Payment.CashDiscount, entry.Payment.RetainedConstructionTax,
                PaymentMethodName(entry.Payment.Method)]);

        var expenses = new Table("eingangsbelege.csv", "Eingangsbelege",
            "Eingangsrechnungen und Quittungen mit Belegdatum im Zeitraum",
            [
                new Column("Beleg_ID", ColumnType.Text, "Interne, dauerhafte Kennung des Belegs", true),
                new Column("Belegdatum", ColumnType.Date),
                new Column("Leistungsdatum", ColumnType.Date),
                new Column("Lieferant", ColumnType.Text),
                new Column("Rechnungsnummer_Lieferant", ColumnType.Text),
                new Column("Kategorie", ColumnType.Text),
                new Column("Konto", ColumnType.Text,
                    chart == ChartOfAccounts.Skr04 ? "Sachkonto SKR04" : "Sachkonto SKR03"),
                new Column("Netto", ColumnType.Amount),
                new Column("Vorsteuer", ColumnType.Amount),
                new Column("Brutto", ColumnType.Amount),
                new Column("Bezahlt_am", ColumnType.Date),
                new Column("Zahlungsart", ColumnType.Text),
                new Column("Datei", ColumnType.Text, "Ablage im Archiv des Programms"),
                new Column("Datei_SHA256", ColumnType.Text, "Prüfsumme der unveränderten Belegdatei")
            ], []);
        var expenseAmounts = new Table("eingangsbelege_betraege.csv", "Eingangsbelege_Betraege",
            "Netto und Vorsteuer je Eingangsbeleg und Steuersatz",
            [
                new Column("Beleg_ID", ColumnType.Text, IsKey: true),
                new Column("USt_Satz", ColumnType.Amount, IsKey: true),
                new Column("Netto", ColumnType.Amount),
                new Column("Vorsteuer", ColumnType.Amount)
            ], [("Beleg_ID", "Eingangsbelege")]);
        // Expenses are ordered by date, then ordinally by supplier. A missing category gives null
        // for both category and account, which become empty quoted texts.
        foreach (var entry in data.Expenses.OrderBy(e => e.Expense.Date)
            .ThenBy(e => e.Expense.Supplier, StringComparer.Ordinal))
        {
            var expense = entry.Expense;
            var id = expense.Id.ToString("D");
            expenses.Rows.Add([
                id, expense.Date, expense.ServiceDate, expense.Supplier, expense.DocumentNumber,
                entry.Category?.Name, entry.Category?.AccountFor(chart),
                expense.NetTotal, expense.TaxTotal, expense.Gross, expense.PaidOn,
                expense.PaymentMethod is { } m ? PaymentMethodName(m) : null,
                expense.FileName, expense.FileSha256]);
            // Amounts per expense are listed from the highest VAT rate down.
            foreach (var amount in expense.Amounts.OrderByDescending(a => a.VatRate))
                expenseAmounts.Rows.Add([id, amount.VatRate, amount.Net, amount.Tax]);
        }

        // This order is the order of the files written and of the Table elements in the index.
        return [customers, invoicesTable, items, breakdown, payments, expenses, expenseAmounts];
    }

    /// <summary>
    /// No header row is written; column names appear only in the index. Every record, the last
    /// included, ends with CRLF, and a table without rows gives an empty string.
    /// </summary>
    internal static string Csv(Table table)
    {
        var text = new StringBuilder();
        foreach (var row in table.Rows)
        {
            for (var i = 0; i < row.Length; i++)
            {
                if (i > 0) text.Append(';');
                text.Append(Value(row[i], table.Columns[i].Type));
            }
            text.Append("\r\n");
        }
        return text.ToString();
    }

    /// <summary>
    /// The order of the cases matters. Null gives an empty quoted text in Text columns and an empty
    /// field otherwise. Dates use two-digit day and month. Decimals in Amount columns keep two to
    /// four decimals with no grouping, so 1234.5 becomes 1234,50 and 2.125 stays 2,125. Ints become
    /// plain digits. Anything else is quoted, with CR and LF turned into spaces so a value cannot
    /// split a record, and quotes doubled.
    /// </summary>
    private static string Value(object? value, ColumnType type)
    {
        return value switch
        {
            null => type == ColumnType.Text ? "\"\"" : "",
            DateOnly d => d.ToString("dd.MM.yyyy", Culture),
            decimal n when type == ColumnType.Amount => n.ToString("0.00##", Culture),
            int i => i.ToString(Culture),
            _ => "\"" + Convert.ToString(value, Culture)!.Replace("\r", " ").Replace("\n", " ").Replace("\"", "\"\"") + "\""
        };
    }

    /// <summary>
    /// Writes to a memory stream so the XML declaration names UTF-8, then decodes the bytes into
    /// the string that Write encodes again with the same encoding.
    /// </summary>
    internal static string IndexXml(AuditExportData data, IReadOnlyList<Table> tables)
    {
        // The same From and To range is declared as the validity of every table.
        var from = data.From.ToString("dd.MM.yyyy", Culture);
        var to = data.To.ToString("dd.MM.yyyy", Culture);
        var address = data.Company.Address;

        var settings = new XmlWriterSettings
        {
            Indent = true, Encoding = Utf8, NewLineChars = "\r\n"
        };
        using var stream = new MemoryStream();
        using (var xml = XmlWriter.Create(stream, settings))
        {
            xml.WriteStartDocument();
            // The DOCTYPE names the DTD by its bare file name, so it resolves only when the DTD
            // lies next to the index, as Write places it.
            xml.WriteDocType("DataSet", null, DtdFileName, null);
            xml.WriteStartElement("DataSet");
            xml.WriteElementString("Version", "1.0");
            xml.WriteStartElement("DataSupplier");
            xml.WriteElementString("Name", data.Company.Name);
            xml.WriteElementString("Location", string.Join(", ", new[]
                {
                    address.Street, (address.PostalCode + " " + address.City).Trim()
                }.Where(s => !string.IsNullOrWhiteSpace(s))));
            // Because the comment carries the current local time, two exports of the same data
            // give different index files.
            xml.WriteElementString("Comment", $"Erstellt mit {AppInfo.ProductName} {AppInfo.Version} am " +
                DateTime.Now.ToString("dd.MM.yyyy HH:mm", Culture));
            xml.WriteEndElement();
            xml.WriteStartElement("Media");
            xml.WriteElementString("Name", "Datenexport " + from + " bis " + to);
            foreach (var table in tables)
            {
                xml.WriteStartElement("Table");
                xml.WriteElementString("URL", table.FileName);
                xml.WriteElementString("Name", table.Name);
                xml.WriteElementString("Description", table.Description);
                xml.WriteStartElement("Validity");
                xml.WriteStartElement("Range");
                xml.WriteElementString("From", from);
                xml.WriteElementString("To", to);
                xml.WriteEndElement();
                xml.WriteElementString("Format", DateFormat);
                xml.WriteEndElement();
                // The empty UTF8 element declares the character encoding of the table files.
                xml.WriteStartElement("UTF8");
                xml.WriteEndElement();
                xml.WriteElementString("DecimalSymbol", ",");
                xml.WriteElementString("DigitGroupingSymbol", ".");
                xml.WriteStartElement("VariableLength");
                xml.WriteElementString("ColumnDelimiter", ";");
                xml.WriteStartElement("RecordDelimiter");
                // Character references keep CR and LF in the declared delimiter, since an XML
                // parser turns a literal CRLF in text into a single LF.
                xml.WriteCharEntity('\r');
                xml.WriteCharEntity('\n');
                xml.WriteEndElement();
                xml.WriteElementString("TextEncapsulator", "\"");
                // Columns are declared in row order, which is how the fields of each record are
                // matched to names; primary key columns stay in place among them.
                foreach (var column in table.Columns) WriteColumn(xml, column);
                foreach (var key in table.ForeignKeys)
                {
                    xml.WriteStartElement("ForeignKey");
                    xml.WriteElementString("Name", key.Key);
                    xml.WriteElementString("References", key.References);
                    xml.WriteEndElement();
                }
                // Closes VariableLength and then Table.
                xml.WriteEndElement();
                xml.WriteEndElement();
            }
            // Closes Media and DataSet; leaving the using block flushes the writer, which must
            // happen before the stream is read.
            xml.WriteEndElement();
            xml.WriteEndElement();
        }
        return Utf8.GetString(stream.ToArray());
    }

    /// <summary>
    /// The element name follows IsKey, and the inner element follows the type: Text becomes
    /// AlphaNumeric, Date carries the date pattern, and the default branch serves both Amount and
    /// Number.
    /// </summary>
    private static void WriteColumn(XmlWriter xml, Column column)
    {
        xml.WriteStartElement(column.IsKey ? "VariablePrimaryKey" : "VariableColumn");
        xml.WriteElementString("Name", column.Name);
        if (column.Description != null) xml.WriteElementString("Description", column.Description);
        switch (column.Type)
        {
            case ColumnType.Text:
                xml.WriteStartElement("AlphaNumeric");
                xml.WriteEndElement();
                break;
            case ColumnType.Date:
                xml.WriteStartElement("Date");
                xml.WriteElementString("Format", DateFormat);
                xml.WriteEndElement();
                break;
            default:
                xml.WriteStartElement("Numeric");
                // Number columns are declared with no decimals and amounts with four, the most
                // that amounts can be written with.
                xml.WriteElementString("Accuracy", column.Type == ColumnType.Amount ? "4" : "0");
                xml.WriteEndElement();
                break;
        }
        xml.WriteEndElement();
    }

    /// <summary>
    /// Kinds not listed are written as a plain Rechnung.
    /// </summary>
    private static string KindName(InvoiceKind kind) => kind switch
    {
        InvoiceKind.Flat => "Pauschalrechnung",
        InvoiceKind.Partial => "Teilrechnung",
        InvoiceKind.Progress => "Abschlagsrechnung",
        InvoiceKind.Final => "Schlussrechnung",
        _ => "Rechnung"
    };

    /// <summary>
    /// Tax cases not listed are written as Regelbesteuerung.
    /// </summary>
    private static string TaxCaseName(TaxCase taxCase) => taxCase switch
    {
        TaxCase.Kleinunternehmer => "Kleinunternehmer (§ 19 UStG)",
        TaxCase.ReverseCharge => "Steuerschuldnerschaft des Leistungsempfängers (§ 13b UStG)",
        TaxCase.TaxFree => "steuerfrei",
        _ => "Regelbesteuerung"
    };

    /// <summary>
    /// Kinds not listed are written as Normal, the only kind the Zeilenart description marks as
    /// billed.
    /// </summary>
    private static string LineKindName(LineKind kind) => kind switch
    {
        LineKind.Optional => "Optional",
        LineKind.Alternative => "Alternative",
        LineKind.Text => "Text",
        LineKind.Title => "Titel",
        _ => "Normal"
    };

    /// <summary>
    /// Item types not listed are written as Arbeitsleistung.
    /// </summary>
    private static string ItemTypeName(LineItemType type) => type switch
    {
        LineItemType.Material => "Material",
        LineItemType.Equipment => "Maschinen/Geräte",
        LineItemType.Travel => "Fahrtkosten",
        LineItemType.Subcontract => "Fremdleistung",
        LineItemType.Other => "Sonstiges",
        _ => "Arbeitsleistung"
    };

    /// <summary>
    /// Methods not listed are written as Überweisung; both the payments and the expenses tables use
    /// this mapping.
    /// </summary>
    private static string PaymentMethodName(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "Bar",
        PaymentMethod.Card => "Karte",
        PaymentMethod.PayPal => "PayPal",
        PaymentMethod.Other => "Sonstiges",
        _ => "Überweisung"
    };
}
