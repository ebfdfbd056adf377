/*
 * Guesses which import field each column of a header row holds, for customer and catalog tables.
 * Both public detectors pass their own synonym table to the shared Detect. Detect normalises every
 * header and walks the table in enumeration order, so a field goes to the first column whose
 * header matches it. The catalog importer also uses Normalize for unit and type texts.
 */
using System.Text;

namespace App.Export.Import;

/// <summary>Recognises which column is what: the header is normalised (umlauts unfolded, lower case,
/// only letters and digits) and compared to synonym lists - the first matching column decides, every
/// column once. Unknown names stay unassigned; the user can always change the mapping by hand.</summary>
public static class ColumnDetector
{
    public static CustomerImportField[] DetectCustomerColumns(IReadOnlyList<string> headers)
        => Detect(headers, CustomerSynonyms);

    public static CatalogImportField[] DetectCatalogColumns(IReadOnlyList<string> headers)
        => Detect(headers, CatalogSynonyms);

    /// <summary>
    /// The text is lower-cased first, so capital umlauts are unfolded too. Every character other
    /// than an ASCII letter or digit is dropped, including spaces, punctuation and letters such as
    /// é. Example: "Straße + Hausnummer" becomes "strassehausnummer".
    /// </summary>
    public static string Normalize(string header)
    {
        var sb = new StringBuilder(header.Length);
        foreach (var c in header.ToLowerInvariant())
        {
            switch (c)
            {
                case 'ä': sb.Append("ae"); break;
                case 'ö': sb.Append("oe"); break;
                case 'ü': sb.Append("ue"); break;
                case 'ß': sb.Append("ss"); break;
                default:
                    if (char.IsAsciiLetterOrDigit(c)) sb.Append(c);
                    break;
            }
        }
        return sb.ToString();
    }

    private static TField[] Detect<TField>(IReadOnlyList<string> headers, Dictionary<TField, string[]> synonyms)
        where TField : struct, Enum
    {
        // Columns that match nothing keep the default (zero) value of the field enum.
        var result = new TField[headers.Count];
        var assigned = new HashSet<TField>();
        for (var i = 0; i < headers.Count; i++)
        {
            // A header must equal a synonym exactly after normalising. "Preis (netto)" gives
            // "preisnetto" and is found, while "Preis netto EUR" gives "preisnettoeur" and is not.
            var key = Normalize(headers[i]);
            foreach (var (field, words) in synonyms)
            {
                // Once a field is taken, a later column with a matching header is skipped and
                // stays unassigned, e.g. a second "Name" column.
                if (assigned.Contains(field) || !words.Contains(key)) continue;
                result[i] = field;
                assigned.Add(field);
                break;
            }
        }
        return result;
    }

    /// <summary>
    /// Every synonym is already in normalised form, because headers are compared only after
    /// Normalize.
    /// </summary>
    private static readonly Dictionary<CustomerImportField, string[]> CustomerSynonyms = new()
    {
        [CustomerImportField.OldNumber] = ["kundennummer", "kundennr", "kdnr", "nummer", "kundenid", "id"],
        [CustomerImportField.Type] = ["typ", "kundentyp", "kundenart", "art"],
        [CustomerImportField.CompanyName] = ["firma", "firmenname", "unternehmen", "company"],
        [CustomerImportField.Salutation] = ["anrede"],
        [CustomerImportField.FirstName] = ["vorname"],
        [CustomerImportField.LastName] = ["nachname", "familienname", "zuname"],
        [CustomerImportField.FullName] = ["name", "kunde", "kundenname"],
        [CustomerImportField.Street] = ["strasse", "str", "strassehausnummer", "strasseundhausnummer", "strassenr", "adresse", "anschrift"],
        [CustomerImportField.HouseNumber] = ["hausnummer", "hausnr", "hnr"],
        [CustomerImportField.AddressAddition] = ["adresszusatz", "zusatz"],
        [CustomerImportField.PostalCode] = ["plz", "postleitzahl"],
        [CustomerImportField.City] = ["ort", "stadt", "wohnort"],
        [CustomerImportField.PostalCodeAndCity] = ["plzort", "plzundort"],
        [CustomerImportField.Country] = ["land", "country"],
        [CustomerImportField.Email] = ["email", "mail", "emailadresse"],
        [CustomerImportField.Phone] = ["telefon", "tel", "telefonnummer", "handy", "mobil", "mobilnummer", "telnr"],
        [CustomerImportField.VatId] = ["ustidnr", "ustid", "umsatzsteuerid", "ustidnummer"],
        [CustomerImportField.BuyerReference] = ["leitwegid", "leitweg", "kaeuferreferenz"],
        [CustomerImportField.Notes] = ["notiz", "notizen", "bemerkung", "bemerkungen", "info", "hinweis"],
    };

    /// <summary>
    /// Here "typ" and "art" mean the line type, while in the customer table they mean the customer
    /// type.
    /// </summary>
    private static readonly Dictionary<CatalogImportField, string[]> CatalogSynonyms = new()
    {
        [CatalogImportField.Number] = ["nr", "nummer", "artikelnummer", "artnr", "artikelnr", "leistungsnummer", "leistungsnr", "pos"],
        [CatalogImportField.ShortText] = ["bezeichnung", "kurztext", "leistung", "artikel", "name", "text"],
        [CatalogImportField.LongText] = ["langtext", "beschreibung", "details"],
        [CatalogImportField.Unit] = ["einheit", "me", "mengeneinheit"],
        [CatalogImportField.SalesPrice] = ["preis", "preisnetto", "nettopreis", "vkpreis", "verkaufspreis", "einzelpreis", "epnetto", "vk"],
        [CatalogImportField.PurchasePrice] = ["ekpreis", "einkaufspreis", "ek"],
        [CatalogImportField.VatRate] = ["mwst", "ust", "steuersatz", "mwstsatz", "ustsatz", "mwstprozent"],
        [CatalogImportField.ItemType] = ["typ", "art", "positionstyp", "leistungsart"],
        [CatalogImportField.Category] = ["kategorie", "gruppe", "warengruppe", "bereich"],
    };
}
