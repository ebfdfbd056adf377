/*
 * Immutable result record of the address parse, with two flags derived from its fields.
 */
namespace App.Core.Customers;

/// <summary>Ergebnis der Adresszerlegung; nicht erkannte Felder bleiben null.</summary>
public sealed record ParsedAddress(
    string? CompanyName = null,
    string? Salutation = null,
    string? FirstName = null,
    string? LastName = null,
    string? Street = null,
    string? PostalCode = null,
    string? City = null,
    string? Phone = null,
    string? Email = null)
{
    /// <summary>
    /// A recognized company name alone marks the address as business.
    /// </summary>
    public bool IsBusiness => CompanyName is not null;

    /// <summary>
    /// Salutation and FirstName are not checked, so a result holding only those counts as empty.
    /// </summary>
    public bool FoundAnything =>
        new[] { CompanyName, LastName, Street, PostalCode, City, Phone, Email }.Any(v => v is not null);
}
