/*
 * Holds a project's number, name, optional customer, dates and notes.
 */
using System;

namespace App.Core.Domain;

public sealed class Project : Entity
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public Guid? CustomerId { get; set; }

    /// <summary>Baustelle, die nicht der Kundenanschrift entspricht.</summary>
    public string? SiteText { get; set; }

    public string? Description { get; set; }
    public DateOnly StartDate { get; set; }
    /// <summary>
    /// PlannedEnd is optional, while StartDate is not nullable.
    /// </summary>
    public DateOnly? PlannedEnd { get; set; }

    /// <summary>
    /// A null ManualStatus means no status was set by hand.
    /// </summary>
    public ProjectStatus? ManualStatus { get; set; }
    public string? Notes { get; set; }
}
