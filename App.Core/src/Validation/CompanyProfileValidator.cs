/*
 * Checks master data before it is written. Validate runs every company-profile check and collects
 * all failures as ValidationError entries, so one pass reports every bad field at once.
 * MissingForInvoices separately lists, as plain messages, the details an invoice needs that are
 * still blank. CatalogItemValidator yields its errors lazily, and NumberRangeValidator compares a
 * proposed change against the range as it is stored now.
 */
using App.Core.Domain;
using App.Core.Resources;

namespace App.Core.Validation;

/// <summary>Checks the company profile before it is saved, and what invoices still lack.</summary>
public static class CompanyProfileValidator
{
    public static IReadOnlyList<ValidationError> Validate(CompanyProfile profile)
    {
        var errors = new List<ValidationError>();
        // An address with nothing filled in passes; once any part is filled, both street and city
        // must be present.
        if (!profile.Address.IsEmpty && (string.IsNullOrWhiteSpace(profile.Address.Street) || string.IsNullOrWhiteSpace(profile.Address.City)))
            errors.Add(new(nameof(profile.Address), Messages.Address_Incomplete));
        // Optional fields are checked only when filled. Each Identifiers call returns a message or
        // null, and the pattern binds only a non-null message.
        if (!string.IsNullOrWhiteSpace(profile.Address.PostalCode) && Identifiers.ValidatePostalCode(profile.Address.PostalCode, profile.Address.CountryCode) is { } postalCode)
            errors.Add(new("PostalCode", postalCode));
        if (!string.IsNullOrWhiteSpace(profile.VatId) && Identifiers.ValidateVatId(profile.VatId) is { } vatId)
            errors.Add(new(nameof(profile.VatId), vatId));
        if (!string.IsNullOrWhiteSpace(profile.TaxNumber) && Identifiers.ValidateTaxNumber(profile.TaxNumber) is { } taxNumber)
            errors.Add(new(nameof(profile.TaxNumber), taxNumber));
        if (!string.IsNullOrWhiteSpace(profile.Email) && Identifiers.ValidateEmail(profile.Email) is { } email)
            errors.Add(new(nameof(profile.Email), email));
        if (profile.IsKleinunternehmer && profile.KleinunternehmerSince is null)
            errors.Add(new(nameof(profile.KleinunternehmerSince), Messages.Company_KleinunternehmerSinceRequired));
        if (profile.DefaultPaymentTermDays is < 0 or > 365)
            errors.Add(new(nameof(profile.DefaultPaymentTermDays), Messages.Company_PaymentTermRange));
        // A null percent matches neither bound and passes; 99.9 passes and 100 fails.
        if (profile.CashDiscountPercent is < 0m or > 99.9m)
            errors.Add(new(nameof(profile.CashDiscountPercent), Messages.Company_CashDiscountRange));
        // Percent and days must come as a pair: a percent of 2 with no days fails here, and the
        // error is reported under the days field.
        if (profile.CashDiscountPercent.HasValue != profile.CashDiscountDays.HasValue)
            errors.Add(new(nameof(profile.CashDiscountDays), Messages.Company_CashDiscountIncomplete));
        if (profile.AccountLength is < 4 or > 9)
            errors.Add(new(nameof(profile.AccountLength), Messages.Company_AccountLengthRange));
        if (profile.FiscalYearStartMonth is < 1 or > 12)
            errors.Add(new(nameof(profile.FiscalYearStartMonth), Messages.Company_FiscalYearStartRange));
        // 28 is the highest day that every month has, February included.
        if (profile.MonthClosingReminderDay is < 1 or > 28)
            errors.Add(new(nameof(profile.MonthClosingReminderDay), Messages.Company_ReminderDayRange));
        // Each account is checked. An empty IBAN fails with its own message, while the BIC is
        // checked only when given. Several bad accounts add several entries with the same field
        // name.
        foreach (var account in profile.BankAccounts)
        {
            if (Iban.Validate(account.Iban) is { } iban) errors.Add(new("Iban", iban));
            if (!string.IsNullOrWhiteSpace(account.Bic) && Identifiers.ValidateBic(account.Bic) is { } bic) errors.Add(new("Bic", bic));
        }
        return errors;
    }

    /// <summary>The details an invoice must carry (§ 14 Abs. 4 UStG) that the profile still lacks.</summary>
    public static IReadOnlyList<string> MissingForInvoices(CompanyProfile profile)
    {
        var missing = new List<string>();
        if (string.IsNullOrWhiteSpace(profile.Name)) missing.Add(Messages.Missing_CompanyName);
        // Unlike Validate, an address that is entirely empty counts as missing here.
        if (string.IsNullOrWhiteSpace(profile.Address.Street) || string.IsNullOrWhiteSpace(profile.Address.City))
            missing.Add(Messages.Missing_CompanyAddress);
        // Either a tax number or a VAT id is enough.
        if (string.IsNullOrWhiteSpace(profile.TaxNumber) && string.IsNullOrWhiteSpace(profile.VatId))
            missing.Add(Messages.Missing_TaxNumberOrVatId);
        return missing;
    }
}

/// <summary>Checks a catalogue item's own fields; the unique number is checked by the callers.</summary>
public static class CatalogItemValidator
{
    /// <summary>
    /// An iterator, so nothing runs until the caller enumerates, and each failed check yields one
    /// error. A negative purchase price is also reported under SalesPrice. Only 19, 7 and 0 pass,
    /// and no date is involved.
    /// </summary>
    public static IEnumerable<ValidationError> Validate(CatalogItem item)
    {
        if (string.IsNullOrWhiteSpace(item.ShortText))
            yield return new(nameof(item.ShortText), Messages.Catalog_ShortTextRequired);
        if (item.SalesPrice < 0m || item.PurchasePrice < 0m)
            yield return new(nameof(item.SalesPrice), Messages.Catalog_PriceNegative);
        if (item.VatRate is not (19m or 7m or 0m))
            yield return new(nameof(item.VatRate), Messages.Catalog_VatRateInvalid);
    }
}

/// <summary>Checks a change of a number range before it is stored.</summary>
public static class NumberRangeValidator
{
    public static IReadOnlyList<ValidationError> ValidateChange(NumberRange range, string format, long nextValue)
    {
        var errors = new List<ValidationError>();
        if (Numbering.NumberFormat.Validate(format) is { } message)
            errors.Add(new(nameof(NumberRange.Format), message));
        // Example: with a stored NextValue of 42, a new value of 40 fails with a message naming
        // 41, the last number given out. A value of 42 or higher passes, and anything below 1 is
        // rejected before that comparison is made.
        if (nextValue < 1)
            errors.Add(new(nameof(NumberRange.NextValue), Messages.NumberRange_StartPositive));
        // Numbers below the next one are already given out; going back would issue them twice.
        else if (nextValue < range.NextValue)
            errors.Add(new(nameof(NumberRange.NextValue), string.Format(Messages.NumberRange_NotLower, range.NextValue - 1)));
        return errors;
    }
}
