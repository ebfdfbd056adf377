using App.Core.Payments;

namespace App.Desktop.ViewModels;

/// <summary>Eine Rechnung zur Auswahl — "Rest" oder ein bestimmter Vorschlag.</summary>
public sealed record InvoiceChoice(string Label, IReadOnlyList<MatchPart> Parts, bool Ignore = false)
{
    /// <summary>
    /// Returning the label lets list controls show it without a template.
    /// </summary>
    public override string ToString() => Label;
}
