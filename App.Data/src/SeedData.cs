/*
 * Holds the fixed rows the database starts with: units, text templates, expense categories and
 * number ranges. Each row is built by a small factory method that stamps the same creation
 * timestamp into both CreatedAt and UpdatedAt. IDs are literal GUID strings, except for the
 * expense categories, whose IDs are composed from their sort number. The arrays are static
 * readonly, so every read returns the same entity instances.
 */
using App.Core.Domain;

namespace App.Data;

/// <summary>
/// Startdaten. IDs sind fest, damit Tests und Verweise stabil bleiben.
/// </summary>
internal static class SeedData
{
    /// <summary>
    /// One constant timestamp for every seeded row, so building the arrays twice yields identical
    /// values, unlike a call to the current time.
    /// </summary>
    private static readonly DateTime Created = new(2026, 10, 24, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Units in display order 1 to 13, all flagged IsSystem. Code is not unique here: "pauschal"
    /// and "psch" both carry LS. The last GUID segment counts in hex, so the tenth unit ends in
    /// 00a.
    /// </summary>
    public static readonly Unit[] Units =
    [
        U("0b3f4a6e-0001-4000-8000-000000000001", "Std", "HUR", 1),
        U("0b3f4a6e-0001-4000-8000-000000000002", "Min", "MIN", 2),
        U("0b3f4a6e-0001-4000-8000-000000000003", "Stk", "H87", 3),
        U("0b3f4a6e-0001-4000-8000-000000000004", "m", "MTR", 4),
        U("0b3f4a6e-0001-4000-8000-000000000005", "m²", "MTK", 5),
        U("0b3f4a6e-0001-4000-8000-000000000006", "m³", "MTQ", 6),
        U("0b3f4a6e-0001-4000-8000-000000000007", "kg", "KGM", 7),
        U("0b3f4a6e-0001-4000-8000-000000000008", "t", "TNE", 8),
        U("0b3f4a6e-0001-4000-8000-000000000009", "l", "LTR", 9),
        U("0b3f4a6e-0001-4000-8000-00000000000a", "km", "KMT", 10),
        U("0b3f4a6e-0001-4000-8000-00000000000b", "pauschal", "LS", 11),
        U("0b3f4a6e-0001-4000-8000-00000000000c", "psch", "LS", 12),
        U("0b3f4a6e-0001-4000-8000-00000000000d", "Tag", "DAY", 13),
    ];

    /// <summary>
    /// Placeholders in braces stay literal text in the stored template. The Reminder area has three
    /// entries, and only the first is IsDefault. Array order differs from ID order: IDs 8 and 9
    /// come before 7.
    /// </summary>
    public static readonly TextTemplate[] TextTemplates =
    [
        T("0b3f4a6e-0002-4000-8000-000000000001", "Standard-Einleitung", TextTemplateArea.Introduction,
            "{Kunde.Anrede},\nvielen Dank für Ihren Auftrag. Für unsere Leistungen erlauben wir uns, Ihnen Folgendes in Rechnung zu stellen:", true),
        T("0b3f4a6e-0002-4000-8000-000000000002", "Einleitung Angebot", TextTemplateArea.OfferIntroduction,
            "{Kunde.Anrede},\nvielen Dank für Ihre Anfrage. Gerne bieten wir Ihnen folgende Leistungen an:", true),
        T("0b3f4a6e-0002-4000-8000-000000000003", "Standard-Schluss", TextTemplateArea.Closing,
            "Bitte überweisen Sie den Rechnungsbetrag bis zum {Fälligkeit}.\nVielen Dank für Ihr Vertrauen.\n\nMit freundlichen Grüßen\n{Firma.Inhaber}", true),
        T("0b3f4a6e-0002-4000-8000-000000000004", "Schluss Angebot", TextTemplateArea.OfferClosing,
            "Wir würden uns freuen, den Auftrag für Sie ausführen zu dürfen.\n\nMit freundlichen Grüßen\n{Firma.Inhaber}", true),
        T("0b3f4a6e-0002-4000-8000-000000000005", "Zahlungserinnerung", TextTemplateArea.Reminder,
            "{Kunde.Anrede},\nsicher ist es Ihrer Aufmerksamkeit entgangen: Unsere Rechnung {Dokument.Nummer} vom {Dokument.Datum} über {Betrag} ist noch offen. Bitte überweisen Sie den Betrag bis zum {Fälligkeit}.", true),
        T("0b3f4a6e-0002-4000-8000-000000000006", "E-Mail Rechnung", TextTemplateArea.Email,
            "{Kunde.Anrede},\nanbei erhalten Sie unsere Rechnung {Dokument.Nummer} über {Betrag}.\n\nMit freundlichen Grüßen\n{Firma.Inhaber}\n{Firma.Name}", true),
        T("0b3f4a6e-0002-4000-8000-000000000008", "1. Mahnung", TextTemplateArea.Reminder,
            "{Kunde.Anrede},\nleider konnten wir zu unserer Rechnung {Dokument.Nummer} vom {Dokument.Datum} trotz Zahlungserinnerung noch keinen Zahlungseingang feststellen. Offen sind {Betrag}. Bitte überweisen Sie den unten genannten Betrag bis zum {Fälligkeit}.", false),
        T("0b3f4a6e-0002-4000-8000-000000000009", "2. Mahnung", TextTemplateArea.Reminder,
            "{Kunde.Anrede},\nunsere Rechnung {Dokument.Nummer} vom {Dokument.Datum} ist trotz Mahnung weiterhin nicht bezahlt. Offen sind {Betrag}. Bitte überweisen Sie den unten genannten Betrag bis spätestens {Fälligkeit}. Andernfalls müssen wir weitere Schritte einleiten.", false),
        T("0b3f4a6e-0002-4000-8000-000000000007", "E-Mail Angebot", TextTemplateArea.OfferEmail,
            "{Kunde.Anrede},\nanbei erhalten Sie unser Angebot {Dokument.Nummer}. Bei Fragen sind wir gerne für Sie da.\n\nMit freundlichen Grüßen\n{Firma.Inhaber}\n{Firma.Name}", true),
        T("0b3f4a6e-0002-4000-8000-00000000000a", "E-Mail Monatsabschluss", TextTemplateArea.MonthClosingEmail,
            "Guten Tag,\nanbei erhalten Sie die Buchhaltungsunterlagen für {Monat}: Ausgangsrechnungen, Eingangsbelege, die Buchungsdaten im DATEV-Format und die Monatsübersicht.\n\nMit freundlichen Grüßen\n{Firma.Inhaber}\n{Firma.Name}", true),
    ];

    /// <summary>
    /// Each category passes its sort number, which C also turns into the ID. Numbers 5, 12 and 14
    /// have no account pair at all. The default VAT rate is 19, except 0 for numbers 8, 9 and 14.
    /// </summary>
    public static readonly ExpenseCategory[] ExpenseCategories =
    [
        C(1,  "Material/Wareneinkauf", "3000", "5000", 19m),
        C(2,  "Fremdleistungen",       "3100", "5900", 19m),
        C(3,  "Werkzeug/Geräte",       "4985", "6845", 19m),
        C(4,  "Fahrzeugkosten",        "4530", "6530", 19m),
        C(5,  "Kraftstoff",            null,   null,   19m),
        C(6,  "Büro",                  "4930", "6815", 19m),
        C(7,  "Telefon/Internet",      "4920", "6805", 19m),
        C(8,  "Miete",                 "4210", "6310",  0m),
        C(9,  "Versicherungen",        "4360", "6400",  0m),
        C(10, "Werbung",               "4600", "6600", 19m),
        C(11, "Bewirtung",             "4650", "6640", 19m),
        C(12, "Reisekosten",           null,   null,   19m),
        C(13, "Fortbildung",           "4945", "6821", 19m),
        C(14, "Gebühren",              null,   null,    0m),
        C(15, "Sonstiges",             "4900", "6300", 19m),
    ];

    /// <summary>
    /// Customer numbers use the plain format and start at 10000, so the first customer is 10000 and
    /// the five digits are already filled. Project numbers use four digits, all other ranges five.
    /// No range is set to reset each year.
    /// </summary>
    public static readonly NumberRange[] NumberRanges =
    [
        N("0b3f4a6e-0003-4000-8000-000000000001", NumberRangeType.Customer,   "{#####}",      10000),
        N("0b3f4a6e-0003-4000-8000-000000000002", NumberRangeType.Offer,      "AN-{YYYY}-{#####}", 1),
        N("0b3f4a6e-0003-4000-8000-000000000003", NumberRangeType.OrderConfirmation, "AB-{YYYY}-{#####}", 1),
        N("0b3f4a6e-0003-4000-8000-000000000004", NumberRangeType.Invoice,    "RE-{YYYY}-{#####}", 1),
        N("0b3f4a6e-0003-4000-8000-000000000005", NumberRangeType.Reminder,   "MA-{YYYY}-{#####}", 1),
        N("0b3f4a6e-0003-4000-8000-000000000006", NumberRangeType.Project,    "PR-{YYYY}-{####}",  1),
    ];

    /// <summary>
    /// The GUID text must parse, or Guid.Parse throws during static initialization and every member
    /// of SeedData becomes unusable.
    /// </summary>
    private static Unit U(string id, string name, string code, int order) => new()
    {
        Id = Guid.Parse(id), Name = name, Code = code, IsSystem = true,
        SortOrder = order, CreatedAt = Created, UpdatedAt = Created,
    };

    /// <summary>
    /// Copies the template text verbatim, including its \n line breaks, together with the caller's
    /// IsDefault flag.
    /// </summary>
    private static TextTemplate T(string id, string name, TextTemplateArea area, string text, bool isDefault) => new()
    {
        Id = Guid.Parse(id), Name = name, Area = area, Text = text,
        IsDefault = isDefault, CreatedAt = Created, UpdatedAt = Created,
    };

    /// <summary>
    /// Builds the ID by zero-padding no to twelve decimal digits in the last GUID segment: no = 15
    /// gives ...8000-000000000015, and no = 3 gives ...000000000003. Because these digits are read
    /// as hex, the pattern differs from the hex-counted units and templates: 10 gives 000000000010,
    /// not 00000000000a. A negative number, or one with more than twelve digits, breaks the format,
    /// and Guid.Parse throws.
    /// </summary>
    private static ExpenseCategory C(int no, string name, string? skr03, string? skr04, decimal vat) => new()
    {
        Id = Guid.Parse($"0b3f4a6e-0004-4000-8000-{no:000000000000}"),
        Name = name, AccountSkr03 = skr03, AccountSkr04 = skr04,
        DefaultVatRate = vat, SortOrder = no, CreatedAt = Created, UpdatedAt = Created,
    };

    /// <summary>
    /// Every range gets ResetYearly false. The next value is stored as NextValue: 10000 for
    /// customers and 1 for all other ranges.
    /// </summary>
    private static NumberRange N(string id, NumberRangeType type, string format, long next) => new()
    {
        Id = Guid.Parse(id), Type = type, Format = format, NextValue = next,
        ResetYearly = false, CreatedAt = Created, UpdatedAt = Created,
    };
}
