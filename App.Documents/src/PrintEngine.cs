using App.Core.Domain;

namespace App.Documents;

/// <summary>Layout state carried across pages.</summary>
internal readonly record struct TableState(int NextRow, decimal Carried, int StartPage);

/// <summary>One renderable row for the dynamic table.</summary>
internal sealed record TableRow(RowKind Kind, DocumentLine? Line, string? Text, decimal Amount, decimal Contribution);
