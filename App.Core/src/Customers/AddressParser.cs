using System.Text.RegularExpressions;

namespace App.Core.Customers;

/// <summary>
/// Heuristische Zerlegung einer Freitext-Adresse in die Stammdaten-Felder.
/// Bewusst konservativ: Was nicht eindeutig erkannt wird, bleibt frei.
/// </summary>
public static partial class AddressParser
{
    // Wörter, die eine Firmenzeile von einer Postzeile unterscheiden.
    private static readonly string[] CompanyMarkers =
        ["gmbh", "mbh", " ug ", " ag ", " kg ", " ohg", " gbr", " e.k.", " e. k.", " e.v.", " ltd", " inc", " & ",
            "+ co", "hausverwaltung", "immobilien", "firma ", "bau ", "bauunternehmen", "verwaltung", "gesellschaft", "werkstatt"];

    // Wörter, die eine Zeile zum Land/Kontakt statt Anschrift machen — nur als ganzes Wort,
    // das Land nur als ganze Zeile.
    [GeneratedRegex(@"^(deutschland|germany)$|\b(fax|www\.|https?|ust-id(nr)?|steuernummer|amtsgericht|hrb|iban|bic)\b", RegexOptions.CultureInvariant)]
    private static partial Regex SkipWords();

    public static ParsedAddress Parse(string? text)
    {
        // Null, empty or blank input gives an address with every field null.
        if (string.IsNullOrWhiteSpace(text)) return new ParsedAddress();

        // CR characters are removed so CRLF and LF input split the same way. Stray commas and
        // semicolons at line ends are trimmed, and empty lines are dropped.
        var lines = text.Replace("\r", "").Split('\n')
            .Select(l => l.Trim().Trim(',', ';')).Where(l => l.Length > 0).ToList();

        // Alles auf EINER Zeile zerfällt an den Kommas: "Firma X, Herrn, Müller, Str., 12345, Ort, Telefon..."
        // Zwei Einzelwörter ohne Zahl am Anfang sind der zerhackte Name.
        if (lines.Count == 1 && lines[0].Contains(','))
        {
            lines = lines[0].Split(',').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // Two leading single words, such as "Max, Müller, Hauptstr. 1", are rejoined as "Max,
            // Müller". SplitName later reads this as last name "Max" and first name "Müller".
            if (lines.Count >= 3 && IsSingleWord(lines[0]) && IsSingleWord(lines[1]))
            {
                var add = new List<string> { $"{lines[0]}, {lines[1]}" };
                add.AddRange(lines.Skip(2));
                lines = add;
            }
        }

        string? email = null, phone = null, postal = null, city = null, street = null;
        var names = new List<string>();
        int lastNameLine = -1;

        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var lower = line.ToLowerInvariant();

            // Only the first email is kept. A sentence-ending dot is trimmed from it.
            if (EmailPattern().Match(line) is { Success: true } em) { email ??= em.Value.TrimEnd('.'); continue; }
            // Fax lines are dropped before the phone check so that a fax number is never taken as
            // the phone.
            if (lower.Contains("fax")) continue;

            if (PhoneLabel().IsMatch(line) || PhoneOnly().IsMatch(line))
            {
                // The label such as "Tel.:" is stripped, and the first phone line wins.
                phone ??= PhoneLabel().Replace(line, "").Trim();
                continue;
            }
            if (PostalCity().Match(line) is { Success: true } pc)
            {
                postal ??= pc.Groups[1].Value;
                city ??= pc.Groups[2].Value.Trim();
                // This records how many name lines came before the postal line, which is the index
                // of the line directly above it.
                lastNameLine = names.Count;
                continue;
            }
            // Country, web and register lines are dropped only after the email, phone and postal
            // checks have had their chance.
            if (SkipWords().IsMatch(lower)) continue;

            names.Add(line);
        }

        // Straße: eine nummerierte Zeile; bevorzugt jene DIREKT vor der PLZ-Zeile.
        var streetIdx = lastNameLine > 0 && LooksLikeStreet(names[lastNameLine - 1]) ? lastNameLine - 1
            : names.FindIndex(LooksLikeStreet);
        // The street is removed from the names list so it cannot be read as a company or person.
        if (streetIdx >= 0) { street = names[streetIdx]; names.RemoveAt(streetIdx); }

        string? company = null, salutation = null, first = null, last = null;
        // Firma und Name stehen oben — nur die ersten drei Zeilen.
        foreach (var line in names.Take(3))
        {
            // The padding spaces let markers with a leading space, such as " ag ", match at the
            // start of a line. They also let " ag " and "bau " match at the end of a line.
            var low = " " + line.ToLowerInvariant() + " ";
            if (company is null && CompanyMarkers.Any(low.Contains)) { company = line; continue; }
            // Only the first non-company line among the top three lines sets the name. Later lines
            // are ignored.
            if (last is null)
            {
                (salutation, first, last) = SplitName(line);
            }
        }

        return new ParsedAddress(company, salutation, first, last, street, postal, city, phone, email);
    }

    private static bool LooksLikeStreet(string line) =>
        StreetPattern().IsMatch(line) && !line.Contains('@');

    private static (string? Salutation, string? First, string? Last) SplitName(string line)
    {
        var rest = line;
        string? salutation = null;
        if (SalutationPattern().Match(rest) is { Success: true } s)
        {
            // "Herrn" is normalised to "Herr", and every other match becomes "Frau".
            salutation = s.Groups[1].Value.StartsWith("Herr", StringComparison.OrdinalIgnoreCase) ? "Herr" : "Frau";
            rest = rest[s.Length..].Trim();
        }
        rest = TitlePattern().Replace(rest, "").Trim();

        if (rest.Contains(','))
        {
            var p = rest.Split(',', 2);
            // A comma means the "Last, First" order. An empty side becomes null.
            return (salutation, NullIfEmpty(p[1].Trim()), NullIfEmpty(p[0].Trim()));
        }
        var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length switch
        {
            0 => (salutation, null, null),
            1 => (salutation, null, parts[0]),
            _ => (salutation, string.Join(' ', parts[..^1]), parts[^1]),
        };
    }

    /// <summary>
    /// A digit or an "@" rules a part out as a name fragment.
    /// </summary>
    private static bool IsSingleWord(string value) =>
        !value.Contains(' ') && !value.Any(char.IsDigit) && !value.Contains('@');

    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;

    [GeneratedRegex(@"[\w.+\-]+@[\w\-]+(\.[\w\-]+)+", RegexOptions.CultureInvariant)] private static partial Regex EmailPattern();
    [GeneratedRegex(@"^\s*(tel(efon)?|fon|mobil|handy|phone|mobile)(?!\p{L})\.?\s*[:.]?\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PhoneLabel();
    /// <summary>
    /// This requires at least 7 characters of digits and separators, with an optional leading "+".
    /// </summary>
    [GeneratedRegex(@"^\+?[\d][\d\s/()\-]{6,}$", RegexOptions.CultureInvariant)] private static partial Regex PhoneOnly();
    [GeneratedRegex(@"^(?:D\s*-\s*)?(\d{5})\s+(\p{L}[\p{L}\s.\-/()]*)$", RegexOptions.CultureInvariant)] private static partial Regex PostalCity();
    [GeneratedRegex(@"(\p{L}.*\s\d+\s?[a-zA-Z]?(\s?[-/]\s?\d+\s?[a-zA-Z]?)?$)|(str\.|straße|strasse|weg|allee|platz|gasse|ring)\s*\d", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StreetPattern();
    [GeneratedRegex(@"^(Herrn?|Frau)\s+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex SalutationPattern();
    [GeneratedRegex(@"\b(Dr|Prof|Dipl\.-Ing|Ing)\.\s*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)] private static partial Regex TitlePattern();
}
