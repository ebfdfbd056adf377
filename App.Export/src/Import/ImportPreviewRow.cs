namespace App.Export.Import;

/// <summary>A row of the import preview: the item built from the file row, what is wrong with it and
/// what is only worth a look. A row with errors starts unticked.</summary>
public sealed record ImportPreviewRow<T>(int RowNumber, T Item, IReadOnlyList<string> Errors,
    IReadOnlyList<string> Warnings, bool Include)
{
    /// <summary>Whether the row is imported; the user may change it in the preview, a row with errors stays out.</summary>
    public bool Include { get; set => field = value && Errors.Count == 0; } = Include && Errors.Count == 0;
}
