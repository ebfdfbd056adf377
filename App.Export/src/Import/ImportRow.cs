/*
 * Immutable records hold an imported table: headers, a source name, and numbered rows of cells.
 */
using System.Collections.Generic;

namespace App.Export.Import;
public sealed record ImportRow(
    int RowNumber,
    IReadOnlyList<ImportCell> Cells)
{
    /// <summary>
    /// A negative or too-large column returns ImportCell.Empty instead of throwing.
    /// </summary>
    public ImportCell this[int column] =>
        column < 0 || column >= Cells.Count ? ImportCell.Empty : Cells[column];
}
public sealed record ImportTable(
    IReadOnlyList<string> Headers,
    IReadOnlyList<ImportRow> Rows,
    string SourceName);
