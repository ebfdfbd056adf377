using System.Text.RegularExpressions;

namespace App.Core.Templates;

/// <summary>Fills the {Placeholder} fields of a text template.</summary>
public static partial class TextTemplateRenderer
{
    /// <summary>The placeholders the program fills (DocumentPlaceholders).</summary>
    public static readonly IReadOnlyList<string> KnownPlaceholders =
    [
        "Kunde.Name", "Kunde.Anrede", "Kunde.Nummer", "Dokument.Nummer", "Dokument.Datum",
        "Betrag", "Fälligkeit", "Firma.Name", "Firma.Inhaber", "Monat",
    ];

    [GeneratedRegex(@"\{([^{}\r\n]+)\}")]
    private static partial Regex Placeholder();

    /// <summary>Replaces each known value; a placeholder without a value stays as written.</summary>
    public static string Render(string template, IReadOnlyDictionary<string, string> values)
        => Placeholder().Replace(template, m => values.TryGetValue(m.Groups[1].Value.Trim(), out var value) ? value : m.Value);

    /// <summary>The placeholders in the text that the program does not know, each once.</summary>
    public static IReadOnlyList<string> FindUnknownPlaceholders(string? text)
        => Placeholder().Matches(text ?? "")
            .Select(m => m.Groups[1].Value.Trim())
            .Where(name => !KnownPlaceholders.Contains(name))
            .Distinct()
            .ToList();
}
