/*
 * Writes a GDPdU audit export of the shared March fixture into a temporary folder. It checks that
 * the index validates against the DTD written with it and that each CSV table has one line per
 * record. The folder is not created here, and Dispose removes it with everything in it.
 */
using System.Xml;
using App.Core.Bookkeeping;
using App.Core.Domain;
using App.Export.Gdpdu;

namespace App.Tests.Export;

public class GdpduExporterTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "gdpdu-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void Write_GivesIndexValidAgainstTheDtdAndTheTables()
    {
        var month = ExportData.Month();
        // The export covers all of 2024 and receives the month's invoices, expenses and payments;
        // the dictionary is empty.
        var data = new AuditExportData(new DateOnly(2024, 1, 1), new DateOnly(2024, 12, 31), month.Company,
            month.Invoices, month.Expenses, month.Payments, new Dictionary<Guid, string>());

        var files = GdpduExporter.Write(data, ChartOfAccounts.Skr03, _folder);

        Assert.Contains(Path.Combine(_folder, GdpduExporter.DtdFileName), files);
        // DTD parsing and a URL resolver let the reader load the DTD the index refers to. With a
        // handler attached, validation errors are collected instead of thrown.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Parse, ValidationType = ValidationType.DTD, XmlResolver = new XmlUrlResolver() };
        var errors = new List<string>();
        settings.ValidationEventHandler += (_, e) => errors.Add(e.Message);
        using (var reader = XmlReader.Create(Path.Combine(_folder, GdpduExporter.IndexFileName), settings))
            while (reader.Read()) { }
        Assert.Empty(errors);

        var invoices = File.ReadAllLines(Path.Combine(_folder, "rechnungen.csv"));
        // The tables have no header line. The single line starts with the number, two type fields
        // and the German-format date.
        Assert.StartsWith("\"RE-2024-001\";\"Rechnung\";\"Rechnung\";05.03.2024;", Assert.Single(invoices));
        // Amounts use comma decimals without quotes: 100 net, 19 tax, 119 gross.
        Assert.Contains(";100,00;19,00;119,00;", invoices[0]);
        Assert.Single(File.ReadAllLines(Path.Combine(_folder, "kunden.csv")));
        Assert.Single(File.ReadAllLines(Path.Combine(_folder, "zahlungen.csv")));
        Assert.Single(File.ReadAllLines(Path.Combine(_folder, "eingangsbelege_betraege.csv")));
    }

    [Fact]
    public void Write_NamesAPublicSectorCustomer()
    {
        var month = ExportData.Month();
        // Only the invoice's customer is changed; the payment holds its own customer object.
        month.Invoices[0].Customer.Type = CustomerType.PublicSector;
        var data = new AuditExportData(new DateOnly(2024, 1, 1), new DateOnly(2024, 12, 31), month.Company,
            month.Invoices, month.Expenses, month.Payments, new Dictionary<Guid, string>());

        GdpduExporter.Write(data, ChartOfAccounts.Skr03, _folder);

        // The public-sector customer type is written as Öffentlich.
        Assert.Contains(";\"Öffentlich\";", File.ReadAllText(Path.Combine(_folder, "kunden.csv")));
    }
}
