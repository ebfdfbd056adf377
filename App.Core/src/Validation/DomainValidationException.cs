/*
 * Exception carrying field-keyed validation errors; the single-field constructor wraps one error,
 * and ThrowIfAny throws only when the list is non-empty.
 */
namespace App.Core.Validation;

/// Fachliche Eingabe unzulässig (BusinessException).
public sealed partial class DomainValidationException : Exception
{
    public IReadOnlyList<ValidationError> Errors { get; }

    public DomainValidationException(string field, string message)
        : this([new ValidationError(field, message)])
    {
    }

    public static void ThrowIfAny(IReadOnlyList<ValidationError> errors)
    {
        if (errors.Count > 0) throw new DomainValidationException(errors);
    }
}
