using System;

namespace App.Core.Domain;

/// <summary>
/// Eine Gutschrift oder Rechnungskorrektur.
/// </summary>
public sealed class DocumentDeduction
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid DocumentId { get; set; }

    /// <summary>Zählnummer der Gutschrift, z. B. RG-0000151.</summary>
    public string Number { get; set; } = "";
    /// <summary>
    /// The document being credited or corrected, as distinct from DocumentId.
    /// </summary>
    public Guid ReferencedDocumentId { get; set; }
    public DateOnly Date { get; set; }
    public decimal VatRate { get; set; }
    public decimal Net { get; set; }
    public decimal Tax { get; set; }
    /// <summary>
    /// Net and tax are stored as given per line; gross is always their sum and is never stored.
    /// </summary>
    public decimal Gross => Net + Tax;
}
