namespace App.Core.Domain;

/// <summary>
/// A customer. A customer is either a company with a company name, or a private
/// individual with a first and last name.
/// </summary>
public sealed class Customer : Entity
{
    /// <summary>Customer number.</summary>
    public string Number { get; set; } = "";

    public CustomerType Type { get; set; }
    public string? CompanyName { get; set; }
    public string? Salutation { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }

    public string? Email { get; set; }
    public string? Phone { get; set; }

    public string? VatId { get; set; }

    /// <summary>Leitweg-ID for public-sector recipients (used when sending as XRechnung).</summary>
    public string? BuyerReference { get; set; }
    public InvoiceFormat PreferredInvoiceFormat { get; set; }

    public Address BillingAddress { get; set; } = new();
    public List<SiteAddress> SiteAddresses { get; set; } = [];

    /// <summary>
    /// Overrides the company's default term when set; null means no override.
    /// </summary>
    public int? PaymentTermDays { get; set; }
    public string? Notes { get; set; }

    /// <summary>VAT-registered contractor under the construction industry reverse charge (§13b UStG).</summary>
    public bool IsConstructionContractor { get; set; }

    /// <summary>The customer number can no longer be changed.</summary>
    public bool IsLocked { get; set; }

    /// <summary>
    /// Set together with IsLocked when the number is frozen.
    /// </summary>
    public DateTime? LockedAt { get; set; }

    /// <summary>Name used by lists and proposed in documents for the billing party.</summary>
    public string DisplayName
    {
        get
        {
            // Missing or blank name parts are dropped so no stray spaces appear.
            var person = string.Join(" ", new[] { FirstName, LastName }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            // A company name beats a person's name for every type except Private.
            if (Type is not CustomerType.Private && !string.IsNullOrWhiteSpace(CompanyName))
            {
                return CompanyName.Trim();
            }
            // A private customer without any name parts falls back to the company name, or an
            // empty string.
            return person.Length > 0 ? person : (CompanyName ?? "").Trim();
        }
    }

    /// <summary>
    /// Identifies a customer when no customer number is given: display name and postal code.
    /// </summary>
    public string DuplicateKey => DuplicateKeyOf(DisplayName, BillingAddress.PostalCode);

    /// <summary>
    /// Case-insensitive on the name, but the postal code keeps its case; both are trimmed. Example:
    /// " Berg GmbH " and "12345" give "berg gmbh|12345".
    /// </summary>
    public static string DuplicateKeyOf(string? displayName, string? postalCode)
        => $"{(displayName ?? "").Trim().ToLowerInvariant()}|{(postalCode ?? "").Trim()}";

    /// <summary>
    /// The format a new document presets for a customer of that type: ZUGFeRD for
    /// companies, XRechnung for the public sector, a plain PDF otherwise.
    /// </summary>
    public static InvoiceFormat DefaultFormatFor(CustomerType type) => type switch
    {
        CustomerType.Business => InvoiceFormat.Zugferd,
        CustomerType.PublicSector => InvoiceFormat.XRechnung,
        _ => InvoiceFormat.Pdf,
    };
}

/// <summary>
/// A further delivery or work address of a customer, told apart by its label.
/// </summary>
public sealed class SiteAddress
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Label { get; set; } = "";
    public Address Address { get; set; } = new();
}
