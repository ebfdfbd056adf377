/*
 * Builders with fixed defaults used by the Core tests: lines at 19 % VAT with unit "Stk"/"H87",
 * documents dated 1 March 2026, and a company and customer complete enough to pass validation.
 * Other tests rely on these defaults, for example the due dates that follow from the document
 * date.
 */
using App.Core.Domain;

namespace App.Tests.Core;

/// <summary>Small builders shared by the Core tests.</summary>
internal static class Make
{
    public static DocumentLine Line(int pos, decimal qty, decimal price, decimal vat = 19m,
        LineItemType type = LineItemType.Material, LineKind kind = LineKind.Normal, decimal discount = 0m) =>
        new()
        {
            Position = pos, Quantity = qty, UnitPrice = price, VatRate = vat, ItemType = type, Kind = kind,
            DiscountPercent = discount, ShortText = $"Position {pos}", UnitName = "Stk", UnitCode = "H87",
        };

    public static Document Doc(DocumentType type, params DocumentLine[] lines) =>
        new() { Type = type, Date = new DateOnly(2026, 3, 1), Lines = [.. lines] };

    public static Document Finalized(Document document)
    {
        document.Status = DocumentStatus.Finalized;
        // ??= keeps a number that is already set. The same instance is returned, so calls can be
        // nested inside Finalized(...).
        document.Number ??= "RE-0001";
        return document;
    }

    public static CompanyProfile Company() => new()
    {
        Name = "Berg Haustechnik",
        Address = new Address { Street = "Hauptstraße 1", PostalCode = "12345", City = "Berlin" },
        TaxNumber = "12/345/67890",
    };

    /// <summary>
    /// Both person and company names are filled, so one builder serves private and business
    /// customers alike.
    /// </summary>
    public static Customer Customer(CustomerType type = CustomerType.Private) => new()
    {
        Number = "10023", Type = type, FirstName = "Eva", LastName = "Meier", CompanyName = "Meier Bau GmbH",
        BillingAddress = new Address { Street = "Ringweg 2", PostalCode = "54321", City = "Köln" },
    };
}
