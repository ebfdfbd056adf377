/*
 * Checks a document against the company profile and an optional customer before it is finalised,
 * collecting every problem as a field key plus a localised message rather than stopping at the
 * first. Validate runs the document-level checks, computes the gross total with
 * DocumentCalculator, calls ValidateLine for each line and finally ValidateTaxCase unless the
 * document is a reminder or cancellation. Errors are returned rather than thrown, so an empty list
 * means the document passed; the list can be handed to DomainValidationException.ThrowIfAny.
 */
using App.Core.Calculation;
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Tax;

namespace App.Core.Validation;

/// Pflichtdaten-Prüfung inkl. § 14 UStG. Basis-Eingaben: Exception;
/// Pflichtdaten: Validierungsergebnis, keine Exception.
public static class DocumentValidator
{
    /// <summary>
    /// Everything a document must hold before it is finalised: the issuer's and the
    /// recipient's details, lines, dates, totals and the tax case.
    /// </summary>
    public static IReadOnlyList<ValidationError> Validate(Document document, CompanyProfile company, Customer? customer)
    {
        var errors = new List<ValidationError>();
        if (string.IsNullOrWhiteSpace(company.Name)) errors.Add(new("Company", Messages.Doc_CompanyNameMissing));
        if (string.IsNullOrWhiteSpace(company.Address.Street) || string.IsNullOrWhiteSpace(company.Address.City))
            errors.Add(new("Company", Messages.Doc_CompanyAddressMissing));
        if (string.IsNullOrWhiteSpace(company.TaxNumber) && string.IsNullOrWhiteSpace(company.VatId))
            errors.Add(new("Company", Messages.Doc_TaxNumberMissing));
        // A missing customer yields a single error and skips the name and billing-address checks.
        if (customer is null) errors.Add(new("Customer", Messages.Doc_CustomerMissing));
        else
        {
            if (string.IsNullOrWhiteSpace(customer.DisplayName)) errors.Add(new("Customer", Messages.Doc_CustomerNameMissing));
            if (string.IsNullOrWhiteSpace(customer.BillingAddress.Street) || string.IsNullOrWhiteSpace(customer.BillingAddress.City))
                errors.Add(new("Customer", Messages.Doc_CustomerAddressMissing));
        }
        if (document.Lines.Count == 0) errors.Add(new("Lines", Messages.Doc_NoLines));
        // Only invoice-like documents need a date here, and either a single service date or the
        // start of a service period satisfies it.
        if (document.IsInvoiceLike && document.ServiceDate is null && document.ServicePeriodStart is null)
            errors.Add(new(nameof(Document.ServiceDate), Messages.Doc_ServiceDateMissing));
        // With nullable dates the comparison is false when start or end is null, so an open-ended
        // period raises no order error.
        if (document.ServicePeriodStart > document.ServicePeriodEnd)
            errors.Add(new(nameof(Document.ServicePeriodStart), Messages.Doc_ServicePeriodOrder));
        if (document.DocumentDiscountPercent is < 0m or > 100m)
            errors.Add(new(nameof(Document.DocumentDiscountPercent), Messages.Doc_DiscountRange));
        if (document.Type == DocumentType.Offer && document.ValidUntil < document.Date)
            errors.Add(new(nameof(Document.ValidUntil), Messages.Doc_ValidUntilBeforeDate));
        // The sign of the gross total separates invoices from cancellations: an invoice may not go
        // below zero and a cancellation may not go above it, while a total of exactly zero passes
        // both.
        var gross = DocumentCalculator.Calculate(document).Gross;
        if (document.Type == DocumentType.Invoice && gross < 0m) errors.Add(new("Total", Messages.Doc_TotalNegative));
        if (document.Type == DocumentType.Cancellation && gross > 0m) errors.Add(new("Total", Messages.Doc_CancellationPositive));
        // The null-forgiving operator only silences the compiler; ValidateLine checks the customer
        // for null before reading its type.
        foreach (var line in document.Lines) ValidateLine(errors, document, customer!, line);
        // A reminder bills no tax, and a cancellation keeps the tax case of the invoice it cancels.
        if (document.Type is not (DocumentType.Reminder or DocumentType.Cancellation))
            ValidateTaxCase(errors, document, company, customer);
        return errors;
    }

    private static void ValidateLine(List<ValidationError> errors, Document document, Customer customer, DocumentLine line)
    {
        var n = line.Position.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        // Text and title lines only need some text, short or long; returning here skips the
        // quantity, unit, discount, VAT and labour checks.
        if (line.Kind is LineKind.Text or LineKind.Title)
        {
            if (string.IsNullOrWhiteSpace(line.ShortText) && string.IsNullOrWhiteSpace(line.LongText))
                errors.Add(new("Lines", string.Format(Messages.Doc_LineEmptyText, n)));
            return;
        }
        if (string.IsNullOrWhiteSpace(line.ShortText)) errors.Add(new("Lines", string.Format(Messages.Doc_LineTextMissing, n)));
        // Only exactly zero is rejected; negative quantities pass.
        if (line.Quantity == 0m) errors.Add(new("Lines", string.Format(Messages.Doc_LineQuantityZero, n)));
        if (string.IsNullOrWhiteSpace(line.UnitName)) errors.Add(new("Lines", string.Format(Messages.Doc_LineUnitMissing, n)));
        if (line.DiscountPercent is < 0m or > 100m) errors.Add(new("Lines", string.Format(Messages.Doc_LineDiscountRange, n)));
        // Positionssätze gibt es nur bei Standardsteuerfall (§ 14 IV Nr. 8 UStG).
        if (document.TaxCase == TaxCase.Standard && !TaxRules.IsValidVatRate(line.VatRate, document.Date))
            errors.Add(new("Lines", string.Format(Messages.Doc_LineVatInvalid, n, line.VatRate)));
        // The § 35a labour share is checked only for billable lump-sum lines on documents that
        // show labour costs to a private customer.
        if (line.IsBillable && line.IsLumpSum && document.ShowLaborCosts35a
            && customer is not null && customer.Type == CustomerType.Private)
        {
            // A given amount must lie between 0 and the absolute line net: for a line net of -200,
            // 150 passes and 250 fails.
            if (line.LaborAmountNet is null)
                errors.Add(new("LaborAmountNet", string.Format(Messages.Doc_LumpSumLaborMissing, n)));
            else if (line.LaborAmountNet < 0m || line.LaborAmountNet > Math.Abs(DocumentCalculator.LineNet(line)))
                errors.Add(new("LaborAmountNet", string.Format(Messages.Doc_LumpSumLaborTooHigh, n)));
        }
    }

    // ---------- steuerliche Pflichtangaben (§ 14 UStG) ----------

    private static void ValidateTaxCase(List<ValidationError> errors, Document document, CompanyProfile company, Customer? customer)
    {
        // Only the three guarded combinations raise an error; any other case passes, for example
        // reverse charge with no customer selected.
        switch (document.TaxCase)
        {
            case TaxCase.Kleinunternehmer when !company.IsKleinunternehmer:
                errors.Add(new("TaxCase", Messages.Doc_KleinunternehmerNotSet));
                break;
            case TaxCase.Standard when company.IsKleinunternehmer:
                errors.Add(new("TaxCase", Messages.Doc_StandardButKleinunternehmer));
                break;
            case TaxCase.ReverseCharge when customer is not null && customer.Type == CustomerType.Private:
                errors.Add(new("TaxCase", Messages.Doc_ReverseChargePrivate));
                break;
        }
    }
}
