using App.Core.Calculation;
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Tax;

namespace App.Core.Validation;

/// Pflichtdaten-Prüfung inkl. § 14 UStG. Basis-Eingaben: Exception;
/// Pflichtdaten: Validierungsergebnis, keine Exception (Abschnitt 11.8).
public static class DocumentValidator
{
    /// <summary>
    /// Text and section-head lines need only some text. Billable lines also need quantity, unit,
    /// discount range and, for the standard tax case, a valid VAT rate.
    /// </summary>
    private static void ValidateLine(List<ValidationError> errors, Document document, Customer customer, DocumentLine line)
    {
        // The invariant culture keeps the position number in the message free of culture-specific
        // formatting.
        var n = line.Position.ToString(global::System.Globalization.CultureInfo.InvariantCulture);
        if (line.Kind is LineKind.TextLine or LineKind.SectionHead)
        {
            if (string.IsNullOrWhiteSpace(line.ShortText) && string.IsNullOrWhiteSpace(line.LongText))
                errors.Add(new("Lines", string.Format(Messages.Doc_LineEmptyText, n)));
            // Returning early keeps the quantity, unit and VAT checks off lines that carry no
            // amount.
            return;
        }
        if (string.IsNullOrWhiteSpace(line.ShortText)) errors.Add(new("Lines", string.Format(Messages.Doc_LineTextMissing, n)));
        // Only exactly zero is rejected, so negative quantities still pass.
        if (line.Quantity == 0m) errors.Add(new("Lines", string.Format(Messages.Doc_LineQuantityZero, n)));
        if (string.IsNullOrWhiteSpace(line.UnitName)) errors.Add(new("Lines", string.Format(Messages.Doc_LineUnitMissing, n)));
        // A null discount matches neither bound and passes.
        if (line.DiscountPercent is < 0m or > 100m) errors.Add(new("Lines", string.Format(Messages.Doc_LineDiscountRange, n)));
        // Positionssätze gibt es nur bei Standardsteuerfall (§ 14 IV Nr. 8 UStG).
        if (document.TaxCase == TaxCase.Standard && !TaxRules.IsValidVatRate(line.VatRate, document.Date))
            errors.Add(new("Lines", string.Format(Messages.Doc_LineVatInvalid, n)));
        // The § 35a labor share is checked only for private customers. A null customer skips this
        // check entirely.
        if (line.IsBillable && line.IsLumpSum && document.ShowLaborCosts35a
            && customer is not null && customer.Type == CustomerType.Private)
        {
            if (line.LaborAmountNet is null)
                errors.Add(new("LaborAmountNet", string.Format(Messages.Doc_LumpSumLaborMissing, n)));
            else if (line.LaborAmountNet < 0m || line.LaborAmountNet > Math.Abs(DocumentCalculator.LineNet(line)))
                errors.Add(new("LaborAmountNet", string.Format(Messages.Doc_LumpSumLaborTooHigh, n)));
        }
    }

    // ---------- steuerliche Pflichtangaben (§ 14 UStG) ----------

    private static void ValidateTaxCase(List<ValidationError> errors, Document document, CompanyProfile company, Customer? customer)
    {
        // Any combination not listed here adds no error. Reverse charge with a null customer
        // passes.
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
