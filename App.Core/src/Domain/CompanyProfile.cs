namespace App.Core.Domain;

/// <summary>
/// The sender on all documents: company data, tax numbers and bank accounts.
/// </summary>
public sealed class CompanyProfile : Entity
{
    public string Name { get; set; } = "";
    public string? LegalForm { get; set; }
    public string? OwnerName { get; set; }
    public Address Address { get; set; } = new();
    public string? Phone { get; set; }
    public string? Email { get; set; }
    public string? Website { get; set; }
    public string? LogoFileName { get; set; }

    /// <summary>Tax and registration numbers.</summary>
    public string? TaxNumber { get; set; }
    public string? VatId { get; set; }
    public string? TaxOffice { get; set; }
    public string? ChamberRegistration { get; set; }
    public string? CommercialRegister { get; set; }

    /// <summary>Small-business regulation (§ 19 UStG): flag and start date.</summary>
    public bool IsKleinunternehmer { get; set; }
    public DateOnly? KleinunternehmerSince { get; set; }

    /// <summary>Cash or accrual accounting (Soll- or Ist-Besteuerung).</summary>
    public TaxationMethod TaxationMethod { get; set; }

    /// <summary>
    /// Certificate data for the notice a document prints when ShowExemptionCertificate is set.
    /// </summary>
    public string? ExemptionCertificateNumber { get; set; }
    public DateOnly? ExemptionCertificateValidUntil { get; set; }
    public string? ExemptionCertificateFileName { get; set; }

    /// <summary>Standard payment term in days, used when a new document is created.</summary>
    public int DefaultPaymentTermDays { get; set; } = 14;

    /// <summary>Default skonto settings, used when a new document is created.</summary>
    public int? CashDiscountDays { get; set; }
    public decimal? CashDiscountPercent { get; set; }

    /// <summary>DATEV chart of accounts.</summary>
    public ChartOfAccounts ChartOfAccounts { get; set; }

    /// <summary>DATEV advisor and client numbers, and the tax advisor's contact.</summary>
    public string? DatevAdvisorNumber { get; set; }
    public string? DatevClientNumber { get; set; }
    public string? TaxAdvisorName { get; set; }
    public string? TaxAdvisorEmail { get; set; }

    /// <summary>Account number length; defaults to 4.</summary>
    public int AccountLength { get; set; } = 4;

    /// <summary>
    /// The account flagged as default wins; without a flag the first in the list is used, and null
    /// only when the list is empty.
    /// </summary>
    public BankAccount? DefaultBankAccount => BankAccounts.FirstOrDefault(b => b.IsDefault) ?? BankAccounts.FirstOrDefault();

    public List<BankAccount> BankAccounts { get; set; } = [];

    /// <summary>Month in which the fiscal year begins (1..12).</summary>
    public int FiscalYearStartMonth { get; set; } = 1;

    /// <summary>Day of the month for the month-closing reminder.</summary>
    public int MonthClosingReminderDay { get; set; } = 5;
}

/// <summary>
/// An IBAN bank account of the company. Several may be marked IsDefault; DefaultBankAccount then
/// takes the first.
/// </summary>
public sealed class BankAccount
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string? BankName { get; set; }
    public string Iban { get; set; } = "";
    public string? Bic { get; set; }
    public bool IsDefault { get; set; }
}
