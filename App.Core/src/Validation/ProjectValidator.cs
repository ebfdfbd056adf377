using App.Core.Domain;
using App.Core.Resources;

namespace App.Core.Validation;

/// <summary>
/// Pure validation for Project before it is persisted.
/// Collects every problem rather than throwing on the first.
/// </summary>
public static class ProjectValidator
{
    public static IReadOnlyList<ValidationError> Validate(Project project)
    {
        var errors = new List<ValidationError>();

        if (string.IsNullOrWhiteSpace(project.Name))
            errors.Add(new ValidationError(nameof(Project.Name), Messages.Project_NameRequired));

        // An end equal to the start is allowed here, so a project may end on the day it starts;
        // only a strictly earlier end fails.
        if (project.PlannedEnd.HasValue && project.PlannedEnd.Value < project.StartDate)
            errors.Add(new ValidationError(nameof(Project.PlannedEnd), Messages.Project_EndBeforeStart));

        // Empty list means valid; errors keep check order, name first.
        return errors;
    }
}
