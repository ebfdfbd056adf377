using System.Globalization;
using System.Text;
using App.Core.Bookkeeping;
using App.Core.Domain;

namespace App.Export.Datev;

/// <summary>Writes a DATEV booking batch in the EXTF format (version 700, category 21
/// "Buchungsstapel"): the header line, the column names and one line per booking, separated by
/// semicolons, texts in quotes, in Windows-1252 with CR LF.</summary>
public static class DatevWriter
{
    /// <summary>
    /// Amounts use a decimal comma without grouping, e.g. 1234.5 becomes "1234,50".
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo("de-DE");

    private static readonly string[] Columns =
    [
        "Umsatz (ohne Soll/Haben-Kz)", "Soll/Haben-Kennzeichen", "WKZ Umsatz", "Kurs", "Basis-Umsatz",
        "WKZ Basis-Umsatz", "Konto", "Gegenkonto (ohne BU-Schlüssel)", "BU-Schlüssel", "Belegdatum",
        "Belegfeld 1", "Belegfeld 2", "Skonto", "Buchungstext",
    ];

    /// <summary>The first day of the fiscal year the day lies in, for a year that begins in the
    /// given month.</summary>
    public static DateOnly FiscalYearStart(DateOnly day, int startMonth)
        => new(day.Month >= startMonth ? day.Year : day.Year - 1, startMonth, 1);

    public static byte[] Write(DatevHeader header, IEnumerable<Booking> bookings)
    {
        var text = new StringBuilder();
        // Fields are positional, and each empty entry still holds its place, so none may be
        // dropped or reordered.
        string[] head =
        [
            Quote("EXTF"), "700", "21", Quote("Buchungsstapel"), "13",
            header.CreatedAt.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture), "", Quote("RE"), Quote(""), Quote(""),
            Digits(header.AdvisorNumber), Digits(header.ClientNumber), Date(header.FiscalYearStart),
            header.AccountLength.ToString(CultureInfo.InvariantCulture), Date(header.From), Date(header.To),
            Quote(Cut(header.Description, 30)), Quote(""), "1", "0", "0", Quote("EUR"), "", Quote(""), "", "",
            Quote(header.Chart == ChartOfAccounts.Skr04 ? "04" : "03"), "", "", Quote(""), Quote(""),
        ];
        Line(text, head);
        Line(text, Columns);
        foreach (var booking in bookings)
        {
            Line(text,
            [
                booking.Amount.ToString("0.00", Culture), Quote(booking.DebitCredit == 'S' ? "S" : "H"), Quote("EUR"), "", "", "",
                booking.Account, booking.ContraAccount, Quote(booking.TaxKey ?? ""),
                booking.Date.ToString("ddMM", CultureInfo.InvariantCulture),
                Quote(booking.DocumentField1), Quote(""),
                booking.CashDiscount is { } discount and not 0 ? discount.ToString("0.00", Culture) : "",
                Quote(booking.Text),
            ]);
        }
        // On .NET, Windows-1252 is available only once the code-pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Encoding.GetEncoding(1252).GetBytes(text.ToString());
    }

    private static void Line(StringBuilder text, IEnumerable<string> fields) => text.Append(string.Join(';', fields)).Append("\r\n");

    /// <summary>
    /// Quotes inside are doubled, e.g. a "b" becomes "a ""b""".
    /// </summary>
    private static string Quote(string? value) => "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";

    private static string Date(DateOnly date) => date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Keeps only ASCII digits, e.g. "12 345" becomes "12345".
    /// </summary>
    private static string Digits(string value) => new(value.Where(char.IsAsciiDigit).ToArray());

    private static string Cut(string value, int length) => value.Length <= length ? value : value[..length];
}
