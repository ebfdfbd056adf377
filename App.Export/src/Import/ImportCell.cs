namespace App.Export.Import;

/// <summary>One cell of an imported sheet: the text as the file holds it, and the number where a
/// workbook stored one (a CSV file only has text).</summary>
public sealed record ImportCell(string Text, decimal? Number = null)
{
    public static ImportCell Empty { get; } = new("");

    public bool IsEmpty => Number is null && string.IsNullOrWhiteSpace(Text);
}
