/*
 * Tests the bookkeeping export and the month report. MonthBookings.Build and BookingBuilder turn
 * finalized invoices, expenses and payments into debit/credit bookings with accounts and tax keys,
 * and they record a Problem for each value they cannot map. BookingBuilder.Normalize and DatevText
 * clean account and text fields. MonthSummary.Create totals a month by tax case and rate, and
 * ExpenseRules normalizes, validates and derives expenses. Invoice finalizes a document and runs
 * DocumentCalculator.Apply so its stored totals are filled, and Expense builds an expense from
 * rate, net and tax triples.
 */
using App.Core.Bookkeeping;
using App.Core.Calculation;
using App.Core.Domain;
using App.Core.EInvoicing;
using App.Core.Payments;
using App.Core.Resources;
using static App.Tests.Core.Make;

namespace App.Tests.Core;

public class BookkeepingTests
{
    private static readonly DateOnly Day = new(2026, 3, 10);

    private static Document Invoice(string number, TaxCase taxCase, params DocumentLine[] lines)
    {
        var doc = Finalized(Doc(DocumentType.Invoice, lines));
        (doc.Number, doc.TaxCase, doc.Date) = (number, taxCase, Day);
        DocumentCalculator.Apply(doc);
        return doc;
    }

    private static Expense Expense(string supplier, params (decimal Rate, decimal Net, decimal Tax)[] amounts) => new()
    {
        Supplier = supplier, DocumentNumber = "R-17", Date = Day,
        Amounts = [.. amounts.Select(a => new ExpenseAmount { VatRate = a.Rate, Net = a.Net, Tax = a.Tax })],
    };

    [Fact]
    public void Month_bookings_post_invoices_expenses_and_payments_to_their_accounts()
    {
        var customer = Customer();
        var invoice = Invoice("RE-1", TaxCase.Standard, Line(1, 1, 100m), Line(2, 1, 100m, vat: 7));
        var cancellation = Invoice("RE-2", TaxCase.Standard, Line(1, -1, 100m));
        cancellation.Type = DocumentType.Cancellation;
        var smallBusiness = Invoice("RE-3", TaxCase.Kleinunternehmer, Line(1, 1, 50m));
        var material = new ExpenseCategory { Name = "Material", AccountSkr03 = "3400" };
        // The month holds a standard invoice, a cancellation with a negative quantity, a
        // small-business invoice, two expenses (the second with no category) and three payments,
        // the last of them zero.
        var data = new MonthData(2026, 3, Company(),
            [new(invoice, customer, false), new(cancellation, customer, false), new(smallBusiness, customer, false)],
            [new(Expense("Lieferant", (19, 100m, 19m), (7, 10m, 0.70m), (16, 10m, 1.60m)), material, false),
             new(Expense("Ohne", (19, 1m, 0.19m)), null!, false)],
            [new(new Payment { Amount = 119m, Date = Day }, invoice, customer),
             new(new Payment { Amount = 50m, CashDiscount = 2m, Method = PaymentMethod.Cash, Date = Day }, invoice, customer),
             new(new Payment { Amount = 0m }, invoice, customer)],
            []);

        var result = MonthBookings.Build(data, new DatevSettings());

        // The invoice gives one debit per rate: 100 net at 19 % is booked as 119 and 100 net at 7
        // % as 107. The cancellation is booked on the credit side for 119, and the small-business
        // invoice gives no booking. The first expense gives 119 at 19 % and 10.70 at 7 %, while
        // its 16 % amount gives none, and the uncategorised expense gives none. Both non-zero
        // payments are booked, and the zero payment gives nothing.
        Assert.Equal(
        [
            (119m, 'S', "10023", "8400", null, BookingSource.Invoice),
            (107m, 'S', "10023", "8300", null, BookingSource.Invoice),
            (119m, 'H', "10023", "8400", null, BookingSource.Invoice),
            (119m, 'S', "3400", "70000", "9", BookingSource.Expense),
            (10.70m, 'S', "3400", "70000", "8", BookingSource.Expense),
            (119m, 'S', "1200", "10023", null, BookingSource.Payment),
            (50m, 'S', "1000", "10023", null, BookingSource.Payment),
        ], result.Bookings.Select(b => (b.Amount, b.DebitCredit, b.Account, b.ContraAccount, (string?)b.TaxKey, b.Source)));
        // Booking 7 is the cash payment of 50, so its CashDiscount of 2 comes from that payment.
        // DocumentField1 carries the invoice number.
        Assert.Equal(("RE-1", "Eva Meier", 2m), (result.Bookings[0].DocumentField1, result.Bookings[0].Text, result.Bookings[6].CashDiscount));
        // Kleinunternehmer has no SKR03 default, 16 % no tax key, the second expense no category.
        Assert.Equal([CheckAction.DatevSettings, CheckAction.DatevSettings, CheckAction.ShowExpenses],
            result.Problems.Select(p => p.Action));
    }

    [Theory]
    [InlineData("10023", "", "10023")]
    [InlineData("70023", "10000", "10000")]   // leading digit 7 is no debtor account
    [InlineData("1002", "10000", "10000")]    // needs account length + 1 digits
    [InlineData("70023", "", null)]
    public void Debtor_is_the_customer_number_or_the_collective_account(string number, string collective, string? expected)
    {
        var builder = new BookingBuilder(new DatevSettings { CollectiveDebtorAccount = collective }, ChartOfAccounts.Skr04, 4);
        var customer = Customer();
        customer.Number = number;

        builder.AddInvoice(Invoice("RE-1", TaxCase.Standard, Line(1, 1, 100m)), customer);

        // When neither the customer number nor the collective account can serve as debtor, no
        // booking is made and exactly one problem is recorded instead. Otherwise the single
        // booking goes against 4400.
        Assert.Equal(expected, builder.Result.Bookings.SingleOrDefault()?.Account);
        Assert.Equal(expected is null ? 1 : 0, builder.Result.Problems.Count);
        if (expected is not null) Assert.Equal("4400", builder.Result.Bookings[0].ContraAccount);
    }

    [Fact]
    public void Each_missing_account_is_its_own_problem()
    {
        // Blanking Standard7 leaves the 7 % line with no account. Together with the 0 % line and
        // the two categories that have only a name, this gives four problems, listed in the order
        // the items were added.
        var settings = new DatevSettings { Skr03 = RevenueAccounts.DefaultSkr03 with { Standard7 = "" } };
        var builder = new BookingBuilder(settings, ChartOfAccounts.Skr03, 4);

        builder.AddInvoice(Invoice("RE-1", TaxCase.Standard, Line(1, 1, 100m, vat: 7), Line(2, 1, 100m, vat: 0)), Customer());
        builder.AddExpense(Expense("A", (19, 1m, 0.19m)), new ExpenseCategory { Name = "Werkzeug" });
        builder.AddExpense(Expense("B", (19, 1m, 0.19m)), new ExpenseCategory { Name = "Fahrzeug" });

        Assert.Equal(4, builder.Result.Problems.Count);
        Assert.Contains("SKR03", builder.Result.Problems[0].Message);
        Assert.Contains("Werkzeug", builder.Result.Problems[2].Message);
    }

    [Fact]
    public void Datev_fields_are_cleaned_and_cut()
    {
        // Normalize trims the value and returns null for 0000, for a ten-digit value and for
        // non-digits. DocumentField turns ü into ue and a space into a hyphen, drops other
        // characters and cuts to 36. BookingText collapses whitespace runs and cuts to 60.
        Assert.Equal("8400", BookingBuilder.Normalize(" 8400 "));
        Assert.Null(BookingBuilder.Normalize("0000"));
        Assert.Null(BookingBuilder.Normalize("1234567890"));
        Assert.Null(BookingBuilder.Normalize("84a0"));
        Assert.Equal("Pruefung-1", DatevText.DocumentField("Prüfung 1!"));
        Assert.Equal(36, DatevText.DocumentField(new string('A', 40)).Length);
        Assert.Equal("A B", DatevText.BookingText("A\n\n B"));
        Assert.Equal(60, DatevText.BookingText(new string('x', 70)).Length);
    }

    [Fact]
    public void Month_summary_sums_revenue_by_case_and_rate_and_lists_late_items_last()
    {
        var customer = Customer(CustomerType.Business);
        var standard = Invoice("RE-2", TaxCase.Standard, Line(1, 1, 100m), Line(2, 2, 100m, vat: 7));
        var reverse = Invoice("RE-1", TaxCase.ReverseCharge, Line(1, 1, 500m));
        var late = Invoice("RE-0", TaxCase.Standard, Line(1, 1, 1000m));
        var open = new OpenItemReportRow("RE-2", "Meier", Day, Day, 333m, 0, 333m, 0, "");
        var data = new MonthData(2026, 3, Company(),
            [new(late, customer, true), new(standard, customer, false), new(reverse, customer, false)],
            [new(Expense("B", (7, 10m, 0.70m)), null!, false),
             new(Expense("A", (19, 100m, 19m)), new ExpenseCategory { Name = "Material", AccountSkr03 = "3400" }, false)],
            [], [open]);

        // The late invoice (true in its row) is listed after the others, which come in number
        // order. Its 1000 is left out of RevenueNet, so 100 + 200 + 500 = 800. OpenTotal comes
        // only from the open item row.
        var summary = MonthSummary.Create(data, ChartOfAccounts.Skr03);

        Assert.Equal([(100m, 19m), (200m, 14m), (500m, 0m)], summary.Revenue.Select(r => (r.Net, r.Tax)));
        Assert.Equal(DocumentTexts.Month_Revenue_ReverseCharge, summary.Revenue[2].Label);
        Assert.Equal((800m, 33m, 500m), (summary.RevenueNet, summary.RevenueTax, summary.ReverseChargeNet));
        Assert.Equal(["RE-1", "RE-2", "RE-0"], summary.InvoiceRows.Select(r => r.Number));
        var row = summary.InvoiceRows[1];
        Assert.Equal((100m, 19m, 200m, 14m, 0m, 333m), (row.Net19, row.Tax19, row.Net7, row.Tax7, row.NetWithoutTax, row.Gross));
        Assert.Equal((500m, 500m), (summary.InvoiceRows[0].NetWithoutTax, summary.InvoiceRows[0].Gross));
        Assert.Equal(["Material", DocumentTexts.Month_NoCategory], summary.Expenses.Select(e => e.Category));
        Assert.Equal((110m, 19.70m, 333m), (summary.ExpenseNet, summary.InputTax, summary.OpenTotal));
        Assert.Equal("3400", summary.ExpenseRows.Single(r => r.Supplier == "A").Account);
    }

    [Fact]
    public void Expense_amounts_are_merged_per_rate_and_checked()
    {
        // NetFromGross divides the rate back out and rounds to cents: 10 / 1.07 = 9.3458 → 9.35.
        Assert.Equal((19m, 100m, 9.35m), (ExpenseRules.TaxFor(100m, 19), ExpenseRules.NetFromGross(119m, 19), ExpenseRules.NetFromGross(10m, 7)));

        var expense = Expense(" Baumarkt ", (19, 50m, 9.50m), (7, 10m, 0.70m), (19, 50m, 9.50m), (0, 0m, 0m));
        expense.DocumentNumber = " ";
        // Normalize trims the supplier, turns a blank document number into null, merges amounts of
        // equal rate (the two 19 % rows become 100/19) and drops the zero row. Gross then sums to
        // 100 + 19 + 10 + 0.70 = 129.70.
        ExpenseRules.Normalize(expense);
        Assert.Equal(("Baumarkt", (string?)null, 129.70m), (expense.Supplier, expense.DocumentNumber, expense.Gross));
        Assert.Equal([(19m, 100m, 19m), (7m, 10m, 0.70m)], expense.Amounts.Select(a => (a.VatRate, a.Net, a.Tax)));
        Assert.Empty(ExpenseRules.Validate(expense, Day));

        var bad = Expense("", (120, 10m, 0m), (0, 0m, 1m));
        bad.Date = Day.AddDays(1);
        bad.PaidOn = Day.AddDays(1);
        // The bad expense gives errors in this order: empty supplier, a date after the given day,
        // two Amounts errors for its rows, and a paid-on date after the given day. An expense with
        // only a supplier reports Date and Amounts.
        Assert.Equal(["Supplier", "Date", "Amounts", "Amounts", "PaidOn"], ExpenseRules.Validate(bad, Day).Select(e => e.Field));
        Assert.Equal(["Date", "Amounts"], ExpenseRules.Validate(new Expense { Supplier = "X" }, Day).Select(e => e.Field));
    }

    [Fact]
    public void Received_e_invoice_becomes_an_expense_per_tax_rate()
    {
        var party = new ReceivedParty("Großhandel Nord", null, null, null, "DE", null, null, null, null, null);
        var invoice = new ReceivedInvoice
        {
            FormatName = "XRechnung", Xml = [], Number = "4711", TypeName = "380", Seller = party, Buyer = party, PeriodEnd = Day,
            Taxes = [new("S", 19m, 100m, 19m, null), new("S", 7m, 20m, 1.40m, null)], NetTotal = 120m,
        };

        // One amount is made per tax entry, so the gross is 100 + 19 + 20 + 1.40 = 140.40. With no
        // tax entries there is a single 0 % amount that holds NetTotal.
        var expense = ExpenseRules.FromEInvoice(invoice, Day);

        Assert.Equal(("Großhandel Nord", "4711", Day, Day, true), (expense.Supplier, expense.DocumentNumber, expense.Date, expense.ServiceDate, expense.FromEInvoice));
        Assert.Equal((140.40m, 2), (expense.Gross, expense.Amounts.Count));
        var untaxed = ExpenseRules.FromEInvoice(invoice with { Taxes = [] }, Day);
        Assert.Equal((0m, 120m), (untaxed.Amounts.Single().VatRate, untaxed.Amounts.Single().Net));
    }
}
