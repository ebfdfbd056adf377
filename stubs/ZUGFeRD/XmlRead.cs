// Stand-in helper for the readers of the s2industries.ZUGFeRD library (not served here): safe parsing
// and lookups by local element name, so CII and UBL are read whatever prefixes a sender uses.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace s2industries.ZUGFeRD;

internal static class XmlRead
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>Parses without DTDs and without resolving anything external.</summary>
    public static XElement Parse(Stream stream)
    {
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using var reader = XmlReader.Create(stream, settings);
        return XDocument.Load(reader).Root ?? throw new FormatException("The document has no root element.");
    }

    public static XElement? El(this XElement? e, params string[] names) =>
        e?.Elements().FirstOrDefault(x => names.Contains(x.Name.LocalName));

    public static IEnumerable<XElement> Els(this XElement? e, params string[] names) =>
        e?.Elements().Where(x => names.Contains(x.Name.LocalName)) ?? [];

    /// <summary>The trimmed text of the first matching child; null when missing or empty.</summary>
    public static string? Text(this XElement? e, params string[] names) => Value(e.El(names));

    public static string? Value(XElement? e) => e?.Value.Trim() is { Length: > 0 } v ? v : null;

    public static decimal? Dec(this XElement? e, params string[] names) => Dec(e.El(names));

    public static decimal? Dec(XElement? e) =>
        Value(e) is { } v ? decimal.Parse(v, NumberStyles.Float, Inv) : null;

    /// <summary>A CII date (udt/qdt DateTimeString with format 102 or 610) or a UBL date (yyyy-MM-dd).</summary>
    public static DateTime? Date(XElement? e)
    {
        if (e is null)
            return null;
        var inner = e.El("DateTimeString");
        var text = Value(inner ?? e);
        if (text is null)
            return null;
        return inner?.Attribute("format")?.Value switch
        {
            "102" => DateTime.ParseExact(text, "yyyyMMdd", Inv),
            "610" => DateTime.ParseExact(text, "yyyyMM", Inv),
            _ => DateTime.Parse(text, Inv, DateTimeStyles.None),
        };
    }

    /// <summary>A code list value by its name; null for a code the list does not hold.</summary>
    public static T? Code<T>(string? code) where T : struct, Enum =>
        code is not null && !int.TryParse(code, out _) && Enum.TryParse(code.Replace('-', '_'), true, out T value) && Enum.IsDefined(value)
            ? value
            : null;

    public static CurrencyCodes Currency(string? code) =>
        code is null ? CurrencyCodes.EUR : Code<CurrencyCodes>(code) ?? throw new FormatException($"Unknown currency '{code}'.");

    public static ElectronicAddress? Address(XElement? e) => Value(e) is { } address
        ? new ElectronicAddress
        {
            Address = address,
            ElectronicAddressSchemeID = e!.Attribute("schemeID")?.Value == "0204"
                ? ElectronicAddressSchemeIdentifiers.PublicAuthorityID
                : Code<ElectronicAddressSchemeIdentifiers>(e.Attribute("schemeID")?.Value),
        }
        : null;

    /// <summary>The profile a guideline (CII) or customization (UBL) id names.</summary>
    public static Profile ProfileOf(string? id)
    {
        bool Has(string part) => id!.Contains(part, StringComparison.OrdinalIgnoreCase);
        if (id is null)
            return Profile.Unknown;
        if (Has("xrechnung"))
            return Has("xrechnung_1") ? Profile.XRechnung1 : Profile.XRechnung;
        if (Has("extended"))
            return Profile.Extended;
        if (Has("basicwl"))
            return Profile.BasicWL;
        if (Has("basic"))
            return Profile.Basic;
        if (Has("minimum"))
            return Profile.Minimum;
        return Has("en16931") || Has("comfort") ? Profile.EN16931 : Profile.Unknown;
    }

    public static InvoiceType Type(string? code, InvoiceType fallback) =>
        code is null ? fallback : (InvoiceType)int.Parse(code, Inv);
}
