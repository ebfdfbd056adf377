/*
 * Checks the DATEV booking-batch export: the EXTF header fields, the column header line and one
 * booking line, decoded from Windows-1252 and split on CRLF. It also checks how FiscalYearStart
 * finds the start of a fiscal year.
 */
using System.Text;
using App.Core.Bookkeeping;
using App.Core.Domain;
using App.Export.Datev;

namespace App.Tests.Export;

public class DatevWriterTests
{
    [Fact]
    public void Write_GivesExtfHeaderAndBookingLine()
    {
        var header = new DatevHeader("1234567", "12345", new DateOnly(2024, 1, 1), 4, new DateOnly(2024, 3, 1),
            new DateOnly(2024, 3, 31), "Ausgangsrechnungen 2024-03", ChartOfAccounts.Skr03, new DateTime(2024, 4, 2, 9, 30, 0));
        var booking = new Booking(119m, 'S', "10001", "8400", "", new DateOnly(2024, 3, 5), "RE-2024-001",
            "Kunde AG", null, BookingSource.Invoice, Guid.NewGuid());

        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var lines = Encoding.GetEncoding(1252).GetString(DatevWriter.Write(header, [booking])).Split("\r\n");

        var head = lines[0].Split(';');
        Assert.Equal(["\"EXTF\"", "700", "21", "\"Buchungsstapel\""], head[..4]);
        // Advisor number, client number, fiscal year start, account length 4 and the booking
        // period, with dates as yyyyMMdd.
        Assert.Equal(["1234567", "12345", "20240101", "4", "20240301", "20240331"], head[10..16]);
        // Field 27 carries the chart of accounts, "03" for SKR03.
        Assert.Equal("\"03\"", head[26]);
        Assert.StartsWith("Umsatz (ohne Soll/Haben-Kz);Soll/Haben-Kennzeichen;", lines[1]);
        // The amount has comma decimals and no sign, the debit flag is S, and the date has day and
        // month only (5 March becomes 0503).
        Assert.Equal("119,00;\"S\";\"EUR\";;;;10001;8400;\"\";0503;\"RE-2024-001\";\"\";;\"Kunde AG\"", lines[2]);
    }

    /// <summary>
    /// For 15 March with a July start month, the year began in July 2023. For 15 July with the same
    /// start month, it began in July 2024.
    /// </summary>
    [Theory]
    [InlineData(2024, 3, 1, 2024)]
    [InlineData(2024, 3, 7, 2023)]
    [InlineData(2024, 7, 7, 2024)]
    public void FiscalYearStart_IsTheStartMonthOnOrBeforeTheDay(int year, int month, int startMonth, int startYear)
        => Assert.Equal(new DateOnly(startYear, startMonth, 1), DatevWriter.FiscalYearStart(new DateOnly(year, month, 15), startMonth));
}
