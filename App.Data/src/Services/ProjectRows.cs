/*
 * Two immutable read models: one line of the project list with derived status and figures, and one
 * document line of a project sheet with its open amount and overdue flag.
 */
using App.Core.Domain;
using App.Core.Projects;

namespace App.Data.Services;

public sealed record ProjectListItem(
    System.Guid Id,
    string Number,
    string Name,
    System.Guid? CustomerId,
    string CustomerName,
    string SiteText,
    System.DateOnly StartDate,
    System.DateOnly? PlannedEnd,
    ProjectStatus Status,
    ProjectFigures Figures,
    System.DateTime UpdatedAt
)
{
    /// <summary>
    /// Number and name are joined by " · ", so number "P-7" and name "Roof" give "P-7 · Roof".
    /// </summary>
    public override string ToString() => Number + " · " + Name;
}

public sealed record ProjectDocumentRow(
    System.Guid Id,
    DocumentType Type,
    InvoiceKind Kind,
    DocumentStatus Status,
    string Number,
    System.DateOnly Date,
    string Subject,
    decimal NetTotal,
    decimal GrossTotal,
    decimal Open,
    bool IsOverdue
);
