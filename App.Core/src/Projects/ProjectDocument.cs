using App.Core.Domain;

namespace App.Core.Projects;

/// <summary>
/// Fassung eines Dokuments für die Ergebnisrechnung eines Projekts.
/// </summary>
public sealed record ProjectDocument(
    Guid Id,
    DocumentType Type,
    DocumentStatus Status,
    bool IsFinalized,
    decimal NetTotal,
    decimal Open,
    bool IsOverdue,
    bool HasReminder,
    Guid RevisionGroup,
    int Revision,
    decimal CostNet);
