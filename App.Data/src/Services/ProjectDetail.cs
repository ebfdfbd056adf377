/*
 * Groups a project with its customer name, status, figures, documents and expenses into one
 * record.
 */
namespace App.Data.Services;

/// <summary>
/// Record equality compares the two lists by reference, not by their items.
/// </summary>
public sealed record ProjectDetail(
    Core.Domain.Project Project,
    string CustomerName,
    Core.Domain.ProjectStatus Status,
    Core.Projects.ProjectFigures Figures,
    IReadOnlyList<ProjectDocumentRow> Documents,
    IReadOnlyList<ExpenseListItem> Expenses);
