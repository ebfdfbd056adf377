using App.Core.Licensing;
using App.Core.Domain;
using App.Core.Settings;
using App.Core.Validation;
using App.Data.Services;
using App.Documents;
using App.EInvoice;
using App.Licensing;
using App.Tests.Data;
using App.Tests.Licensing;

namespace App.Tests.DataDocuments;

/// <summary>
/// A temporary data folder with a company and a business customer, and the documents,
/// payments, projects, calendar, expense and closing services joined as the desktop joins them.
/// </summary>
public sealed class Books : IDisposable
{
    public DataFolder Folder { get; }
    public Customer Customer { get; private set; } = null!;
    public DocumentService Documents { get; }
    public PaymentService Payments { get; }
    public ExpenseService Expenses { get; }
    public ProjectService Projects { get; }
    public static DateOnly Today => DateOnly.FromDateTime(DateTime.Today);

    private Books(DataFolder folder, ILicenseGate gate)
    {
        Folder = folder;
        var eInvoices = new ZugferdEInvoiceService();
        Documents = new DocumentService(folder.Db, new QuestPdfDocumentRenderer(), folder.Get<ISettingsStore>(), folder.Paths, gate, eInvoices);
        Payments = new PaymentService(folder.Db);
        Expenses = new ExpenseService(folder.Db, folder.Paths, eInvoices);
        Projects = new ProjectService(folder.Db, null, folder.Paths);
    }

    public static async Task<Books> CreateAsync(ILicenseGate? gate = null)
    {
        var folder = await DataFolder.CreateAsync();
        var books = new Books(folder, gate ?? LicenceGate.Trial());
        var companies = folder.Get<CompanyProfileService>();
        var company = await companies.GetAsync();
        company.Name = "Holzbau Nord";
        company.Address = new Address { Street = "Markt 1", PostalCode = "20095", City = "Hamburg" };
        company.TaxNumber = "12/345/67890";
        company.BankAccounts = [new BankAccount { BankName = "Bank", Iban = "DE89370400440532013000" }];
        await companies.SaveAsync(company);
        books.Customer = await folder.Get<CustomerService>().CreateAsync(new Customer
        {
            Type = CustomerType.Business, CompanyName = "Berg GmbH",
            BillingAddress = new Address { Street = "Weg 1", PostalCode = "12345", City = "Ort" },
        });
        return books;
    }

    /// <summary>A saved draft for the customer, lines at 19 %, dated <paramref name="date"/> (today by default).</summary>
    public async Task<Document> DraftAsync(DocumentType type, DateOnly? date = null,
        params (string Text, decimal Quantity, decimal Price, LineKind Kind)[] lines)
    {
        var draft = await Documents.CreateDraftAsync(type, Customer.Id);
        draft.InvoiceFormat = InvoiceFormat.Pdf;
        draft.Date = date ?? Today;
        if (type == DocumentType.Invoice) draft.ServiceDate = draft.Date;
        draft.Lines = lines.Select((l, i) => new DocumentLine
        {
            Position = i + 1, Kind = l.Kind, ShortText = l.Text, Quantity = l.Quantity,
            UnitName = "Stk", UnitCode = "C62", UnitPrice = l.Price, VatRate = 19m,
        }).ToList();
        return await Documents.SaveDraftAsync(draft);
    }

    /// <summary>A finalized invoice with one line of the given net price.</summary>
    public async Task<Document> InvoiceAsync(decimal net, DateOnly? date = null) =>
        await Documents.FinalizeAsync((await DraftAsync(DocumentType.Invoice, date, ("Arbeit", 1, net, LineKind.Normal))).Id);

    public static string Message(DomainValidationException ex) => Assert.Single(ex.Errors).Message;

    public void Dispose() => Folder.Dispose();

    /// <summary>The desktop's licence gate (DesktopLicenseGate): finalizing follows the licence status.</summary>
    public sealed class LicenceGate(LicenseManager licenses) : ILicenseGate
    {
        public string? FinalizeBlockedReason()
        {
            var status = licenses.GetStatus();
            return status.CanFinalize ? null : status.Message;
        }

        /// <summary>A gate over a first run's trial, or over a trial that began <paramref name="daysAgo"/> days ago.</summary>
        public static LicenceGate Trial(int daysAgo = 0) => new(new LicenseManager(
            new MemoryStore { State = new LicenseState { TrialStart = daysAgo == 0 ? null : Today.AddDays(-daysAgo) } },
            null, new Device("test-device"), LicenseDefaults.Create("1.0.0")));
    }
}
