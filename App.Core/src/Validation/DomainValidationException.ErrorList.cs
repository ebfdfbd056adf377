/*
 * Builds the exception from the errors, with a message that joins every error text one per line.
 */
namespace App.Core.Validation;

public sealed partial class DomainValidationException
{
    public DomainValidationException(IReadOnlyList<ValidationError> errors)
        : base(string.Join(Environment.NewLine, errors.Select(e => e.Message)))
    {
        Errors = errors;
    }
}
