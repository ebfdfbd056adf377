using App.Core.Domain;

namespace App.Core.Tax;

/// <summary>German VAT rates and the dates of the e-invoice duty.</summary>
public static class TaxRules
{
    /// <summary>Issuing e-invoices is mandatory from this date for businesses above 800,000 € prior-year revenue.</summary>
    public static readonly DateOnly EInvoiceIssueMandatoryLargeFrom = new(2027, 1, 1);

    /// <summary>Issuing e-invoices is mandatory for all businesses from this date.</summary>
    public static readonly DateOnly EInvoiceIssueMandatoryAllFrom = new(2028, 1, 1);

    /// <summary>19 % and 7 %; 16 % and 5 % in the second half of 2020; 0 % (§ 12 Abs. 3 UStG) from 2023.</summary>
    public static bool IsValidVatRate(decimal rate, DateOnly date) => rate switch
    {
        19m or 7m => true,
        16m or 5m => date >= new DateOnly(2020, 7, 1) && date <= new DateOnly(2020, 12, 31),
        0m => date >= new DateOnly(2023, 1, 1),
        _ => false,
    };
}

/// <summary>The tax case a new document gets for a customer.</summary>
public static class TaxCaseAdvisor
{
    public static TaxCase Suggest(CompanyProfile company, Customer? customer)
    {
        if (company.IsKleinunternehmer) return TaxCase.Kleinunternehmer;
        // A business customer abroad with a VAT id, or a construction contractor (§ 13b UStG), owes
        // the tax itself (reverse charge).
        return customer is { Type: not CustomerType.Private }
               && (customer.IsConstructionContractor || !string.IsNullOrWhiteSpace(customer.VatId)
               && !string.Equals(customer.BillingAddress.CountryCode, "DE", StringComparison.OrdinalIgnoreCase))
            ? TaxCase.ReverseCharge
            : TaxCase.Standard;
    }
}

/// <summary>How close the revenue is to the limits of § 19 UStG.</summary>
public sealed record KleinunternehmerStatus(decimal Share, KleinunternehmerLevel Level, bool PreviousYearExceeded);

/// <summary>Watches the revenue limits of the small-business rule (since 2025: 25,000 € net in the
/// previous year, 100,000 € in the current year); the share is the current year's.</summary>
public static class KleinunternehmerMonitor
{
    public const decimal PreviousYearLimit = 25_000m;
    public const decimal CurrentYearLimit = 100_000m;

    public static KleinunternehmerStatus Evaluate(decimal previousYearNet, decimal yearNet)
    {
        var share = yearNet / CurrentYearLimit;
        var level = share switch
        {
            > 1m => KleinunternehmerLevel.Exceeded,
            >= 0.95m => KleinunternehmerLevel.Warning95,
            >= 0.8m => KleinunternehmerLevel.Warning80,
            _ => KleinunternehmerLevel.Ok,
        };
        return new KleinunternehmerStatus(share, level, previousYearNet > PreviousYearLimit);
    }
}
