/*
 * Writes bank statements as camt.053 XML, as a zip of camt files and as German CSV into files in a
 * temporary folder, then reads them with BankStatementReader.Read. The tests check which entries
 * become transactions and which inputs raise BankStatementException. Each test instance gets its
 * own folder, which Dispose deletes with its contents.
 */
using System.IO.Compression;
using System.Text;
using App.Export.Bank;

namespace App.Tests.Export;

public class BankStatementReaderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("export-bank").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Two entries: a booked credit of 119.00 with full details, and a pending debit that the
    /// reader leaves out.
    /// </summary>
    private const string Camt = """
        <?xml version="1.0" encoding="UTF-8"?>
        <Document xmlns="urn:iso:std:iso:20022:tech:xsd:camt.053.001.02"><BkToCstmrStmt><Stmt>
          <Ntry><Amt Ccy="EUR">119.00</Amt><CdtDbtInd>CRDT</CdtDbtInd><Sts>BOOK</Sts>
            <BookgDt><Dt>2024-03-20</Dt></BookgDt><AcctSvcrRef>B1</AcctSvcrRef>
            <NtryDtls><TxDtls><Refs><EndToEndId>E2E-1</EndToEndId></Refs>
              <RltdPties><Dbtr><Nm>Kunde AG</Nm></Dbtr><DbtrAcct><Id><IBAN>DE02120300000000202051</IBAN></Id></DbtrAcct></RltdPties>
              <RmtInf><Ustrd>RE-2024-001</Ustrd></RmtInf></TxDtls></NtryDtls></Ntry>
          <Ntry><Amt Ccy="EUR">5.00</Amt><CdtDbtInd>DBIT</CdtDbtInd><Sts>PDNG</Sts><BookgDt><Dt>2024-03-21</Dt></BookgDt></Ntry>
        </Stmt></BkToCstmrStmt></Document>
        """;

    [Fact]
    public void Read_Camt_GivesBookedTransactions()
    {
        var file = Path.Combine(_folder, "auszug.xml");
        File.WriteAllText(file, Camt);

        var statement = BankStatementReader.Read(file);

        // Only the BOOK entry is kept, giving one transaction. Its bank reference is the
        // EndToEndId E2E-1, not the AcctSvcrRef B1.
        var transaction = Assert.Single(statement.Transactions);
        Assert.Equal("CAMT.053", statement.Format);
        Assert.Equal((new DateOnly(2024, 3, 20), 119m, "Kunde AG", "DE02120300000000202051", "RE-2024-001", "E2E-1"),
            (transaction.BookingDate, transaction.Amount, transaction.Counterparty, transaction.CounterpartyIban, transaction.Purpose, transaction.BankReference));
    }

    [Fact]
    public void Read_ZipOfCamt_ReadsEveryXmlEntry_AndZipWithoutXmlFails()
    {
        var file = Path.Combine(_folder, "auszug.zip");
        using (var zip = ZipFile.Open(file, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "a.xml", "b.xml" })
                using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(Camt);
        }
        // Both archive entries hold the same statement with one booked transaction each, and the
        // two identical transactions are not merged.
        Assert.Equal(2, BankStatementReader.Read(file).Transactions.Count);

        var empty = Path.Combine(_folder, "leer.zip");
        // An archive whose only entry is not XML is rejected rather than read as an empty
        // statement.
        using (var zip = ZipFile.Open(empty, ZipArchiveMode.Create)) zip.CreateEntry("info.txt");
        Assert.Throws<BankStatementException>(() => BankStatementReader.Read(empty));
    }

    [Fact]
    public void Read_Csv_FindsHeaderAfterPreambleAndReadsGermanAmounts()
    {
        var file = Path.Combine(_folder, "umsatz.csv");
        // Code page 1252 is only available through GetEncoding once this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // A preamble of an account line and a blank line comes before the header. Amounts use a
        // dot for thousands and a comma for decimals, and the last row is a balance line with no
        // date.
        File.WriteAllBytes(file, Encoding.GetEncoding(1252).GetBytes(
            "\"Konto\";\"DE02120300000000202051\"\r\n\r\n" +
            "\"Buchungstag\";\"Wertstellung\";\"Begünstigter/Zahlungspflichtiger\";\"Verwendungszweck\";\"IBAN\";\"Betrag (€)\"\r\n" +
            "\"20.03.2024\";\"20.03.2024\";\"Kunde AG\";\"RE-2024-001\";\"DE02120300000000202051\";\"1.119,00\"\r\n" +
            "\"21.03.2024\";\"21.03.2024\";\"Baustoff KG\";\"L-77\";\"\";\"-59,50\"\r\n" +
            "\"Kontostand\";;;;;\"5.000,00\"\r\n"));

        var statement = BankStatementReader.Read(file);

        Assert.Equal("CSV", statement.Format);
        // 1.119,00 is read as 1119 and -59,50 as -59.5. The balance row does not become a
        // transaction.
        Assert.Equal([1119m, -59.5m], statement.Transactions.Select(t => t.Amount));
        Assert.Equal(("Kunde AG", "RE-2024-001"), (statement.Transactions[0].Counterparty, statement.Transactions[0].Purpose));
        // An empty IBAN cell becomes null, not an empty string.
        Assert.Null(statement.Transactions[1].CounterpartyIban);
    }

    [Fact]
    public void Read_CsvWithoutDateAndAmount_Fails()
    {
        var file = Path.Combine(_folder, "x.csv");
        File.WriteAllText(file, "Name;Text\r\nA;B\r\n");
        // A file without recognisable date and amount columns is rejected.
        Assert.Throws<BankStatementException>(() => BankStatementReader.Read(file));
    }
}
