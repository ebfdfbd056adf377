/*
 * Exercises the project, appointment and analytics services through the Books fixture. Projects
 * collect assigned invoices and expenses into figures and a status. Appointments are checked for
 * overlaps per team member. The year report sums revenue, expenses and open items. Project and
 * expense services come from the fixture, while the appointment and analytics services are built
 * directly on the folder's database.
 */
using App.Core.Domain;
using App.Core.Reports;
using App.Core.Resources;
using App.Core.Validation;
using App.Data.Services;

namespace App.Tests.DataDocuments;

public class ProjectCalendarTests
{
    [Fact]
    public async Task Project_with_assigned_document_and_expense_shows_its_figures()
    {
        using var books = await Books.CreateAsync();
        // The name is saved trimmed, and the first project of the year gets the four-digit number
        // 0001.
        var project = await books.Projects.SaveAsync(new Project { Name = " Dach ", CustomerId = books.Customer.Id, StartDate = Books.Today });
        Assert.Equal($"PR-{Books.Today.Year}-0001", project.Number);

        var invoice = await books.InvoiceAsync(1000m);
        // The expense splits into 400 € net and 76 € VAT; only the net part counts as project
        // cost.
        var expense = await books.Expenses.SaveAsync(new Expense
        {
            Supplier = "Holzhandel", DocumentNumber = "H-1", Date = Books.Today,
            Amounts = [new ExpenseAmount { VatRate = 19m, Net = 400m, Tax = 76m }],
        }, null);
        await books.Projects.AssignDocumentAsync(invoice.Id, project.Id);
        await books.Projects.AssignExpenseAsync(expense.Id, project.Id);

        var detail = (await books.Projects.GetDetailAsync(project.Id))!;
        Assert.Equal("Dach", detail.Project.Name);
        Assert.Equal("Berg GmbH", detail.CustomerName);
        Assert.Equal(invoice.Number, Assert.Single(detail.Documents).Number);
        Assert.Single(detail.Expenses);
        // Revenue is 1,000 € net and cost 400 € net; the invoice is unpaid, so its full 1,190 €
        // gross is open and the status is Invoiced.
        Assert.Equal(1000m, detail.Figures.RevenueNet);
        Assert.Equal(400m, detail.Figures.CostNet);
        Assert.Equal(1190m, detail.Figures.OpenGross);
        Assert.Equal(ProjectStatus.Invoiced, detail.Status);
        // The list search matches the saved name regardless of case, and the margin is 1,000 € −
        // 400 € = 600 €.
        Assert.Equal(600m, Assert.Single(await books.Projects.ListAsync("dach")).Figures.MarginNet);

        // With a document and an expense assigned, deleting the project is refused.
        var refused = await Assert.ThrowsAsync<DomainValidationException>(() => books.Projects.DeleteAsync(project.Id));
        Assert.Equal(Messages.Project_DeleteNotAllowed, Books.Message(refused));
    }

    [Fact]
    public async Task Open_project_list_keeps_a_paid_project_and_leaves_out_a_cancelled_one()
    {
        using var books = await Books.CreateAsync();
        var paid = await books.Projects.SaveAsync(new Project { Name = "Dach", CustomerId = books.Customer.Id, StartDate = Books.Today });
        // The second project has no customer and is closed by its manual status alone.
        await books.Projects.SaveAsync(new Project { Name = "Carport", StartDate = Books.Today, ManualStatus = ProjectStatus.Cancelled });
        var invoice = await books.InvoiceAsync(1000m);
        // The payment of 1,190 € equals the invoice's gross, so the project it is assigned to
        // counts as paid.
        await books.Payments.AddAsync(new Payment { DocumentId = invoice.Id, Date = Books.Today, Amount = 1190m });
        await books.Projects.AssignDocumentAsync(invoice.Id, paid.Id);

        // With includeClosed false, the paid project stays in the list and the cancelled one is
        // left out.
        var open = Assert.Single(await books.Projects.ListAsync(includeClosed: false));
        Assert.Equal((paid.Id, ProjectStatus.Paid), (open.Id, open.Status));
    }

    [Fact]
    public async Task Appointment_conflict_for_the_same_member_and_move()
    {
        using var books = await Books.CreateAsync();
        // The service is constructed directly, with null for its second parameter.
        var calendar = new AppointmentService(books.Folder.Db, null, books.Folder.Paths);
        await calendar.SaveMembersAsync([new TeamMember { Name = " Ole " }]);
        var ole = Assert.Single(await calendar.ListMembersAsync()).Id;

        var day = Books.Today.AddDays(1);
        var first = await calendar.SaveAsync(new Appointment
        {
            Title = "Aufmaß", Date = day, Start = new(8, 0), End = new(10, 0), AssigneeIds = [ole], CustomerId = books.Customer.Id,
        });
        var second = new Appointment { Title = "Montage", Date = day, Start = new(9, 0), End = new(11, 0), AssigneeIds = [ole] };
        // 8:00–10:00 and 9:00–11:00 overlap for the same member; the unsaved appointment can
        // already be checked against saved ones.
        var conflict = Assert.Single(await calendar.ConflictsAsync(second));
        Assert.Equal((ole, first.Id), (conflict.MemberId, conflict.Other.Id));

        second = await calendar.SaveAsync(second);
        // Moving keeps the two-hour length: a 10:00 start gives 10:00–12:00, which only touches
        // the first appointment's end and so conflicts with nothing.
        await calendar.MoveAsync(second.Id, day, new TimeOnly(10, 0));
        var moved = (await calendar.GetAsync(second.Id))!;
        Assert.Equal((new TimeOnly(10, 0), new TimeOnly(12, 0)), (moved.Start, moved.End));
        Assert.Empty(await calendar.ConflictsAsync(moved));
        var items = await calendar.ListAsync(day, day, ole);
        // The member's day list comes in start order, and a customer name is filled in for the
        // appointment that has a customer.
        Assert.Equal(["Aufmaß", "Montage"], items.Select(i => i.Appointment.Title));
        Assert.Equal("Berg GmbH", items[0].CustomerName);

        // A title of only whitespace counts as missing.
        var invalid = await Assert.ThrowsAsync<DomainValidationException>(() => calendar.SaveAsync(new Appointment { Title = " ", Date = day }));
        Assert.Contains(invalid.Errors, e => e.Message == Messages.Appointment_TitleRequired);
    }

    [Fact]
    public async Task Analytics_report_for_the_year()
    {
        using var books = await Books.CreateAsync();
        await books.InvoiceAsync(1000m);
        // The second invoice is dated 30 days back, so early in January it falls in the previous
        // year; the expected revenue allows for that.
        var unpaid = await books.InvoiceAsync(500m, Books.Today.AddDays(-30));
        await books.Expenses.SaveAsync(new Expense
        {
            Supplier = "Holzhandel", DocumentNumber = "H-1", Date = Books.Today,
            Amounts = [new ExpenseAmount { VatRate = 19m, Net = 300m, Tax = 57m }],
        }, null);

        var report = await new AnalyticsService(books.Folder.Db).ReportAsync(ReportPeriod.ThisYear, Books.Today);
        var expectedRevenue = 1000m + (unpaid.Date.Year == Books.Today.Year ? 500m : 0m);
        Assert.Equal(12, report.Months.Count);
        Assert.Equal(expectedRevenue, report.Revenue);
        Assert.Equal(300m, report.Expenses);
        Assert.Equal(expectedRevenue - 300m, report.Result);
        // Open items split by due date: today's 1,000 € invoice is 1,190 € gross and not yet due,
        // while the 30-day-old 500 € one is 595 € gross and overdue.
        Assert.Equal((1190m, 595m), (report.OpenItems.NotDue, report.OpenItems.Overdue));
    }
}
