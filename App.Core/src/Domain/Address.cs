namespace App.Core.Domain;

/// <summary>
/// Postal address, shared by the company profile, customers and site addresses.
/// </summary>
public sealed class Address
{
    public string Street { get; set; } = "";
    public string? Addition { get; set; }
    public string PostalCode { get; set; } = "";
    public string City { get; set; } = "";

    /// <summary>ISO 3166-1 alpha-2.</summary>
    public string CountryCode { get; set; } = "DE";

    /// <summary>
    /// Addition and CountryCode are ignored here, so an address holding only those still counts as
    /// empty.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Street) && string.IsNullOrWhiteSpace(PostalCode)
                           && string.IsNullOrWhiteSpace(City);

    /// <summary>
    /// Shallow copy; all members are strings, so a change to the clone leaves the source as it was.
    /// </summary>
    public Address Clone() => (Address)MemberwiseClone();
}
