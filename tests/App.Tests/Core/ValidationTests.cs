/*
 * Exercises the validators for documents, company profile, identifiers, catalog items,
 * appointments and projects, as well as DomainValidationException, VAT rates by date, the
 * small-business limit monitor, the template renderer, and the completeness of resource texts.
 * Most checks compare the exact messages or field names in order.
 */
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Tax;
using App.Core.Templates;
using App.Core.Validation;
using static App.Tests.Core.Make;

namespace App.Tests.Core;

public class ValidationTests
{
    /// <summary>
    /// The service date is set because an invoice without one is reported.
    /// </summary>
    private static Document ValidInvoice()
    {
        var doc = Doc(DocumentType.Invoice, Line(1, 1, 100m));
        doc.ServiceDate = doc.Date;
        return doc;
    }

    [Fact]
    public void Document_validator_collects_every_missing_detail()
    {
        Assert.Empty(DocumentValidator.Validate(ValidInvoice(), Company(), Customer()));

        var doc = Doc(DocumentType.Invoice, Line(1, 0, 100m, vat: 16), Line(2, -1, 100m), Line(3, 0, 0, kind: LineKind.Title));
        doc.Lines[2].ShortText = "";
        var company = Company();
        company.Name = "";
        company.IsKleinunternehmer = true;

        Assert.Equal(
        [
            Messages.Doc_CompanyNameMissing, Messages.Doc_CustomerMissing, Messages.Doc_ServiceDateMissing, Messages.Doc_TotalNegative,
            string.Format(Messages.Doc_LineQuantityZero, "1"), string.Format(Messages.Doc_LineVatInvalid, "1", 16m),
            string.Format(Messages.Doc_LineEmptyText, "3"), Messages.Doc_StandardButKleinunternehmer,
        ], DocumentValidator.Validate(doc, company, null).Select(e => e.Message));
    }

    [Theory]
    [InlineData(null, "LumpSumLaborMissing")]
    [InlineData(150.0, "LumpSumLaborTooHigh")]
    [InlineData(50.0, null)]
    public void Lump_sums_for_private_customers_need_a_labour_share_within_the_line(double? labor, string? error)
    {
        // A lump-sum line ("LS") that shows labour costs needs a labour share for private
        // customers. 150 exceeds the line's net of 100, while 50 is accepted. Business customers
        // are not checked. Messages are looked up by resource name "Doc_" + suffix with the line
        // position.
        var doc = ValidInvoice();
        (doc.Lines[0].UnitCode, doc.Lines[0].LaborAmountNet, doc.ShowLaborCosts35a) = ("LS", (decimal?)labor, true);

        var errors = DocumentValidator.Validate(doc, Company(), Customer());

        Assert.Equal(error is null ? [] : [string.Format(Messages.ResourceManager.GetString("Doc_" + error)!, "1")],
            errors.Select(e => e.Message));
        Assert.Empty(DocumentValidator.Validate(doc, Company(), Customer(CustomerType.Business)));
    }

    [Theory]
    [InlineData(TaxCase.Kleinunternehmer, false, CustomerType.Private, "Doc_KleinunternehmerNotSet")]
    [InlineData(TaxCase.Kleinunternehmer, true, CustomerType.Private, null)]
    [InlineData(TaxCase.ReverseCharge, false, CustomerType.Private, "Doc_ReverseChargePrivate")]
    [InlineData(TaxCase.ReverseCharge, false, CustomerType.Business, null)]
    public void Tax_case_must_fit_company_and_customer(TaxCase taxCase, bool smallBusiness, CustomerType type, string? error)
    {
        // The Kleinunternehmer tax case needs the company flag, and reverse charge is refused for
        // private customers.
        var doc = ValidInvoice();
        doc.TaxCase = taxCase;
        var company = Company();
        company.IsKleinunternehmer = smallBusiness;

        var messages = DocumentValidator.Validate(doc, company, Customer(type)).Select(e => e.Message);

        Assert.Equal(error is null ? [] : [Messages.ResourceManager.GetString(error)!], messages);
    }

    [Fact]
    public void Company_profile_checks_its_fields_and_what_invoices_need()
    {
        Assert.Empty(CompanyProfileValidator.Validate(Company()));

        // Errors come back in field order. CashDiscountDays is reported next to the 120 %
        // discount, and the IBAN fails its checksum while the 8-character BIC fails its format.
        var bad = new CompanyProfile
        {
            Address = new Address { PostalCode = "1234", City = "Berlin" }, VatId = "DE136695975", TaxNumber = "123",
            Email = "a@b", IsKleinunternehmer = true, DefaultPaymentTermDays = 400, CashDiscountPercent = 120m,
            AccountLength = 3, FiscalYearStartMonth = 13, MonthClosingReminderDay = 29,
            BankAccounts = [new BankAccount { Iban = "DE89370400440532013001", Bic = "COBA1234" }],
        };
        Assert.Equal(
            ["Address", "PostalCode", "VatId", "TaxNumber", "Email", "KleinunternehmerSince", "DefaultPaymentTermDays",
             "CashDiscountPercent", "CashDiscountDays", "AccountLength", "FiscalYearStartMonth", "MonthClosingReminderDay", "Iban", "Bic"],
            CompanyProfileValidator.Validate(bad).Select(e => e.Field));

        Assert.Equal([Messages.Missing_CompanyName, Messages.Missing_CompanyAddress, Messages.Missing_TaxNumberOrVatId],
            CompanyProfileValidator.MissingForInvoices(new CompanyProfile()));
        Assert.Empty(CompanyProfileValidator.MissingForInvoices(Company()));
    }

    [Theory]
    [InlineData("de89 3704 0044 0532 0130 00", null)]
    [InlineData("", "Iban_Empty")]
    [InlineData("DE89370400440532013001", "Iban_Checksum")]
    [InlineData("DE8937040044053201300", "Iban_Length")]
    [InlineData("8937040044053201300DE", "Iban_Format")]
    public void Iban_is_checked_by_format_length_and_mod_97(string iban, string? error)
    {
        // Spaces and lower case are accepted. Checks run empty → format (letters first) → length →
        // mod 97, and Format prints upper case in groups of four.
        Assert.Equal(error is null ? null : Messages.ResourceManager.GetString(error), Iban.Validate(iban));
        if (error is null) Assert.Equal("DE89 3704 0044 0532 0130 00", Iban.Format(iban));
    }

    [Theory]
    [InlineData("DE 136 695 976", null)]
    [InlineData("DE136695975", "VatId_Checksum")]
    [InlineData("DE036695976", "VatId_FormatDe")]
    [InlineData("ATU12345678", null)]
    [InlineData("X1", "VatId_Format")]
    public void Vat_id_follows_the_german_check_digit_or_the_eu_format(string vatId, string? error)
        => Assert.Equal(error is null ? null : Messages.ResourceManager.GetString(error), Identifiers.ValidateVatId(vatId));

    [Fact]
    public void Identifiers_accept_plain_forms_and_name_the_bad_ones()
    {
        // A tax number with slashes passes but one with dots does not. A BIC of 7 characters
        // fails. Four-digit postal codes pass for AT, while the default country needs five digits.
        // An address without a domain dot is refused.
        Assert.Null(Identifiers.ValidateTaxNumber("12/345/67890"));
        Assert.Equal(Messages.TaxNumber_Format, Identifiers.ValidateTaxNumber("12.345.67890"));
        Assert.Null(Identifiers.ValidateBic("COBADEFFXXX"));
        Assert.Equal(Messages.Bic_Format, Identifiers.ValidateBic("COBADEF"));
        Assert.Null(Identifiers.ValidatePostalCode("1010", "AT"));
        Assert.Equal(Messages.PostalCode_FormatDe, Identifiers.ValidatePostalCode("1010", null));
        Assert.Equal(Messages.Email_Format, Identifiers.ValidateEmail("info@firma"));
    }

    [Fact]
    public void Catalog_appointment_and_project_validators_name_their_fields()
    {
        // Fields are reported in order: missing short text, negative price, 16 % VAT. A timed
        // appointment ending at 8:00 is refused but an all-day one is not. A planned end before
        // the start is refused.
        Assert.Equal(["ShortText", "SalesPrice", "VatRate"],
            CatalogItemValidator.Validate(new CatalogItem { SalesPrice = -1m, VatRate = 16m }).Select(e => e.Field));
        Assert.Empty(CatalogItemValidator.Validate(new CatalogItem { ShortText = "Rohr", VatRate = 7m }));
        Assert.Equal(["Title", "End"], AppointmentValidator.Validate(new Appointment { End = new TimeOnly(8, 0) }).Select(e => e.Field));
        Assert.Empty(AppointmentValidator.Validate(new Appointment { Title = "X", AllDay = true, End = new TimeOnly(8, 0) }));
        var project = new Project { Name = "", StartDate = new DateOnly(2026, 3, 2), PlannedEnd = new DateOnly(2026, 3, 1) };
        Assert.Equal(["Name", "PlannedEnd"], ProjectValidator.Validate(project).Select(e => e.Field));
    }

    [Fact]
    public void Validation_exception_carries_all_errors_and_only_when_there_are_some()
    {
        // An empty list does not throw. The message joins all errors with Environment.NewLine.
        DomainValidationException.ThrowIfAny([]);
        var ex = Assert.Throws<DomainValidationException>(() =>
            DomainValidationException.ThrowIfAny([new("A", "eins"), new("B", "zwei")]));
        Assert.Equal(2, ex.Errors.Count);
        Assert.Equal($"eins{Environment.NewLine}zwei", ex.Message);
    }

    /// <summary>
    /// 16 % is valid in the second half of 2020 but not in 2021, 0 % only from 2023, and 10 %
    /// never.
    /// </summary>
    [Theory]
    [InlineData(19, "2026-01-01", true)]
    [InlineData(16, "2020-08-01", true)]
    [InlineData(16, "2021-01-01", false)]
    [InlineData(0, "2022-12-31", false)]
    [InlineData(0, "2023-01-01", true)]
    [InlineData(10, "2026-01-01", false)]
    public void Vat_rates_are_valid_by_date(decimal rate, string date, bool valid)
        => Assert.Equal(valid, TaxRules.IsValidVatRate(rate, DateOnly.Parse(date)));

    [Theory]
    [InlineData(79_999, KleinunternehmerLevel.Ok)]
    [InlineData(80_000, KleinunternehmerLevel.Warning80)]
    [InlineData(95_000, KleinunternehmerLevel.Warning95)]
    [InlineData(100_000, KleinunternehmerLevel.Warning95)]
    [InlineData(100_001, KleinunternehmerLevel.Exceeded)]
    public void Small_business_limit_warns_at_80_and_95_percent(decimal yearNet, KleinunternehmerLevel level)
    {
        // The thresholds apply to the second argument: from 80,000 Warning80, from 95,000 up to
        // and including 100,000 Warning95, and above that Exceeded. A first argument over 25,000
        // sets PreviousYearExceeded.
        Assert.Equal(level, KleinunternehmerMonitor.Evaluate(0, yearNet).Level);
        Assert.True(KleinunternehmerMonitor.Evaluate(25_001, 0).PreviousYearExceeded);
    }

    [Fact]
    public void Templates_fill_known_placeholders_and_report_unknown_ones()
    {
        // Known keys are replaced even with spaces inside the braces, and unknown ones are left
        // untouched. Each unknown name is reported once, even if it appears twice.
        var text = "Hallo {Kunde.Name}, Rechnung { Dokument.Nummer } über {Betrag}. {Gruß}";
        Assert.Equal("Hallo Frau Berg, Rechnung RE-1 über {Betrag}. {Gruß}",
            TextTemplateRenderer.Render(text, new Dictionary<string, string> { ["Kunde.Name"] = "Frau Berg", ["Dokument.Nummer"] = "RE-1" }));
        Assert.Equal(["Gruß"], TextTemplateRenderer.FindUnknownPlaceholders(text + " {Gruß}"));
    }

    [Fact]
    public void Resources_are_embedded_and_every_text_is_filled()
    {
        foreach (var type in new[] { typeof(Messages), typeof(DocumentTexts) })
            foreach (var property in type.GetProperties().Where(p => p.PropertyType == typeof(string)))
            {
                var value = (string?)property.GetValue(null);
                Assert.False(string.IsNullOrWhiteSpace(value), $"{type.Name}.{property.Name} is empty");
                Assert.DoesNotContain("TODO", value);
            }
    }
}
