/*
 * Creates the tables for appointments, bank bookings, documents with their lines and deductions,
 * expenses and their categories, month closings, payments, photos, projects, recurring invoices
 * and team members, and seeds the expense categories. Up builds Documents before its two child
 * tables because those declare foreign keys to it, then inserts the seed rows and adds the indexes
 * the context configures. Down drops the same tables and nothing else, with Documents last. Ids
 * are Guids kept as TEXT, dates, times and decimals are TEXT too, and flags and int-valued kinds
 * are INTEGER.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace App.Data.Migrations
{
    /// <inheritdoc />
    public partial class Belege : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Appointments refer to customers, projects and invoices only through nullable ids
            // without foreign keys, so the database checks none of those links. AssigneeIds is a
            // single non-null TEXT value, not a join table. Start and End are TimeOnly values kept
            // as TEXT and must be filled even for all-day entries, since both columns are
            // non-null.
            migrationBuilder.CreateTable(
                name: "Appointments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Title = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Start = table.Column<TimeOnly>(type: "TEXT", nullable: false),
                    End = table.Column<TimeOnly>(type: "TEXT", nullable: false),
                    AllDay = table.Column<bool>(type: "INTEGER", nullable: false),
                    CustomerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: true),
                    AssigneeIds = table.Column<string>(type: "TEXT", nullable: false),
                    Location = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Report = table.Column<string>(type: "TEXT", nullable: true),
                    Recurrence = table.Column<int>(type: "INTEGER", nullable: false),
                    InvoiceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    TemplateInvoiceId = table.Column<Guid>(type: "TEXT", nullable: true),
                    NextId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Guid Id, stored as TEXT, is the only key. By EF Core convention its
                    // value is generated on the client, not by the database.
                    table.PrimaryKey("PK_Appointments", x => x.Id);
                });

            // Amount is a decimal stored as TEXT, which keeps the exact value, but SQLite compares
            // TEXT columns as text, so a comparison or sort in SQL does not treat it as a number.
            // Fingerprint is required and indexed but not unique, so the database accepts two
            // bookings with the same fingerprint.
            migrationBuilder.CreateTable(
                name: "BankBookings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    BookingDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Counterparty = table.Column<string>(type: "TEXT", nullable: false),
                    Purpose = table.Column<string>(type: "TEXT", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Fingerprint = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_BankBookings", x => x.Id);
                });

            // One table holds every document type, told apart by the Type and Kind integers.
            // Number and Sequence are nullable, so a row can exist before it gets a number; the
            // snapshot JSON, file names and the three SHA-256 columns are nullable as well.
            // NetTotal, TaxTotal and GrossTotal are stored columns that the database does not
            // compute from the lines. PredecessorId, RevisionOfId, CancelledById and
            // CorrectionOfId point to other documents without a foreign key, so deleting one
            // document leaves those ids unchanged.
            migrationBuilder.CreateTable(
                name: "Documents",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    Status = table.Column<int>(type: "INTEGER", nullable: false),
                    Number = table.Column<string>(type: "TEXT", nullable: true),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ServiceDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ServicePeriodStart = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ServicePeriodEnd = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    CustomerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Subject = table.Column<string>(type: "TEXT", nullable: false),
                    IntroText = table.Column<string>(type: "TEXT", nullable: false),
                    ClosingText = table.Column<string>(type: "TEXT", nullable: false),
                    PaymentTermDays = table.Column<int>(type: "INTEGER", nullable: false),
                    CustomerSnapshotJson = table.Column<string>(type: "TEXT", nullable: true),
                    CompanySnapshotJson = table.Column<string>(type: "TEXT", nullable: true),
                    SiteText = table.Column<string>(type: "TEXT", nullable: true),
                    CashDiscountDays = table.Column<int>(type: "INTEGER", nullable: true),
                    CashDiscountPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    DocumentDiscountPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    PredecessorId = table.Column<Guid>(type: "TEXT", nullable: true),
                    RevisionOfId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Revision = table.Column<int>(type: "INTEGER", nullable: false),
                    TaxCase = table.Column<int>(type: "INTEGER", nullable: false),
                    ShowLaborCosts35a = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShowRetentionNotice = table.Column<bool>(type: "INTEGER", nullable: false),
                    ShowExemptionCertificate = table.Column<bool>(type: "INTEGER", nullable: false),
                    InvoiceFormat = table.Column<int>(type: "INTEGER", nullable: false),
                    ValidUntil = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    NetTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    TaxTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    GrossTotal = table.Column<decimal>(type: "TEXT", nullable: false),
                    LaborCosts35aGross = table.Column<decimal>(type: "TEXT", nullable: true),
                    LayoutKey = table.Column<string>(type: "TEXT", nullable: true),
                    PdfFileName = table.Column<string>(type: "TEXT", nullable: true),
                    XmlFileName = table.Column<string>(type: "TEXT", nullable: true),
                    PdfSha256 = table.Column<string>(type: "TEXT", nullable: true),
                    XmlSha256 = table.Column<string>(type: "TEXT", nullable: true),
                    DataSha256 = table.Column<string>(type: "TEXT", nullable: true),
                    FinalizedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SentAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    SentVia = table.Column<string>(type: "TEXT", nullable: true),
                    CancelledById = table.Column<Guid>(type: "TEXT", nullable: true),
                    CorrectionOfId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Sequence = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Lines and deductions reference this key with cascading deletes, which are
                    // declared in their own tables below.
                    table.PrimaryKey("PK_Documents", x => x.Id);
                });

            // Each category has two optional account-number strings, a default VAT rate stored as
            // a TEXT decimal, an IsActive flag stored as 0 or 1, and an int SortOrder. The rows
            // are seeded further down.
            migrationBuilder.CreateTable(
                name: "ExpenseCategories",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    AccountSkr03 = table.Column<string>(type: "TEXT", nullable: true),
                    AccountSkr04 = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultVatRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExpenseCategories", x => x.Id);
                });

            // CategoryId, ProjectId and MonthClosingId are nullable ids without foreign keys, so
            // an expense can exist without a category, project or closing. Gross is a required
            // amount. Amounts is a nullable TEXT column that holds the JSON the context maps with
            // OwnsMany(...).ToJson(). FileName, OriginalFileName and FileSha256 are all nullable,
            // as are PaidOn and PaymentMethod.
            migrationBuilder.CreateTable(
                name: "Expenses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentNumber = table.Column<string>(type: "TEXT", nullable: true),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    ServiceDate = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    Supplier = table.Column<string>(type: "TEXT", nullable: false),
                    CategoryId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Gross = table.Column<decimal>(type: "TEXT", nullable: false),
                    PaidOn = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    PaymentMethod = table.Column<int>(type: "INTEGER", nullable: true),
                    FileName = table.Column<string>(type: "TEXT", nullable: true),
                    OriginalFileName = table.Column<string>(type: "TEXT", nullable: true),
                    FileSha256 = table.Column<string>(type: "TEXT", nullable: true),
                    FromEInvoice = table.Column<bool>(type: "INTEGER", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    ProjectId = table.Column<Guid>(type: "TEXT", nullable: true),
                    MonthClosingId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Amounts = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Expenses", x => x.Id);
                });

            // Year and Month are separate integers with no unique index, so the database allows
            // two closings for the same month. DocumentIds and ExpenseIds are each a single
            // non-null TEXT value rather than rows that link to the closed documents.
            // TransmittedAt, PackageFileName and PackageSha256 are required, so a row cannot be
            // stored without them.
            migrationBuilder.CreateTable(
                name: "MonthClosings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Year = table.Column<int>(type: "INTEGER", nullable: false),
                    Month = table.Column<int>(type: "INTEGER", nullable: false),
                    Recipient = table.Column<string>(type: "TEXT", nullable: false),
                    TransmittedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PackageFileName = table.Column<string>(type: "TEXT", nullable: false),
                    PackageSha256 = table.Column<string>(type: "TEXT", nullable: false),
                    DocumentIds = table.Column<string>(type: "TEXT", nullable: false),
                    ExpenseIds = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // Only the Id is a key; no constraint links a closing to documents or
                    // expenses.
                    table.PrimaryKey("PK_MonthClosings", x => x.Id);
                });

            // DocumentId is required and indexed but has no foreign key, so unlike the lines,
            // payments are not removed by the database when their document is deleted.
            // CashDiscount and RetainedConstructionTax are non-null TEXT decimals next to Amount.
            // BankBookingId can tie a payment to a bank booking, again without a constraint.
            migrationBuilder.CreateTable(
                name: "Payments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    Amount = table.Column<decimal>(type: "TEXT", nullable: false),
                    Method = table.Column<int>(type: "INTEGER", nullable: false),
                    CashDiscount = table.Column<decimal>(type: "TEXT", nullable: false),
                    RetainedConstructionTax = table.Column<decimal>(type: "TEXT", nullable: false),
                    Note = table.Column<string>(type: "TEXT", nullable: true),
                    BankBookingId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Payments", x => x.Id);
                });

            // OwnerType and OwnerId together name the row a photo belongs to, so one table serves
            // several kinds of owner. No foreign key is declared, since a single foreign key could
            // not cover ids that point into different tables.
            migrationBuilder.CreateTable(
                name: "Photos",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    OwnerType = table.Column<int>(type: "INTEGER", nullable: false),
                    OwnerId = table.Column<Guid>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    OriginalName = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Photos", x => x.Id);
                });

            // Number is a required string with no index or unique constraint here. ManualStatus is
            // a nullable int, so a project can have no status set at all. StartDate is required
            // and PlannedEnd is optional.
            migrationBuilder.CreateTable(
                name: "Projects",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Number = table.Column<string>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    CustomerId = table.Column<Guid>(type: "TEXT", nullable: true),
                    SiteText = table.Column<string>(type: "TEXT", nullable: true),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    StartDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    PlannedEnd = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ManualStatus = table.Column<int>(type: "INTEGER", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Projects", x => x.Id);
                });

            // Each row names a template document through TemplateDocumentId, which is required but
            // has no foreign key. The row also holds an int Interval and a required NextDate
            // stored as TEXT. LastCreatedAt stays null until a timestamp is written into it.
            migrationBuilder.CreateTable(
                name: "RecurringInvoices",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    TemplateDocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Interval = table.Column<int>(type: "INTEGER", nullable: false),
                    NextDate = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastCreatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RecurringInvoices", x => x.Id);
                });

            // ColorIndex is a plain int, and IsActive and SortOrder follow the same pattern as the
            // expense categories. Appointments list team members through the AssigneeIds text, not
            // through a link table.
            migrationBuilder.CreateTable(
                name: "TeamMembers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ColorIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TeamMembers", x => x.Id);
                });

            // Unlike the tables above, deductions have no CreatedAt or UpdatedAt columns.
            // ReferencedDocumentId names another document without a constraint, while DocumentId
            // is the only column with a foreign key.
            migrationBuilder.CreateTable(
                name: "DocumentDeductions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Number = table.Column<string>(type: "TEXT", nullable: false),
                    ReferencedDocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Date = table.Column<DateOnly>(type: "TEXT", nullable: false),
                    VatRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    Net = table.Column<decimal>(type: "TEXT", nullable: false),
                    Tax = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DocumentDeductions", x => x.Id);
                    // With cascade, deleting a document in SQL also deletes its deductions, which
                    // matches the cascade configured in the context.
                    table.ForeignKey(
                        name: "FK_DocumentDeductions_Documents_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "Documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Each line keeps its own copies of the texts, unit name and code, price, discount and
            // VAT rate, so the stored line stays the same when the catalogue item it came from
            // changes. CatalogItemId and SourceLineId are nullable references without constraints.
            // LineNet is a stored value that the database does not compute. Like deductions, lines
            // have no timestamp columns.
            migrationBuilder.CreateTable(
                name: "DocumentLines",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    DocumentId = table.Column<Guid>(type: "TEXT", nullable: false),
                    Position = table.Column<int>(type: "INTEGER", nullable: false),
                    Kind = table.Column<int>(type: "INTEGER", nullable: false),
                    ItemType = table.Column<int>(type: "INTEGER", nullable: false),
                    ShortText = table.Column<string>(type: "TEXT", nullable: false),
                    LongText = table.Column<string>(type: "TEXT", nullable: true),
                    Quantity = table.Column<decimal>(type: "TEXT", nullable: false),
                    UnitName = table.Column<string>(type: "TEXT", nullable: false),
                    UnitCode = table.Column<string>(type: "TEXT", nullable: false),
                    UnitPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    DiscountPercent = table.Column<decimal>(type: "TEXT", nullable: false),
                    VatRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    LaborAmountNet = table.Column<decimal>(type: "TEXT", nullable: true),
                    PurchasePrice = table.Column<decimal>(type: "TEXT", nullable: true),
                    SourceLineId = table.Column<Guid>(type: "TEXT", nullable: true),
                    CatalogItemId = table.Column<Guid>(type: "TEXT", nullable: true),
                    LineNet = table.Column<decimal>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key follows EF's PK_<table> naming, and the foreign key follows
                    // FK_<child>_<parent>_<column>.
                    table.PrimaryKey("PK_DocumentLines", x => x.Id);
                    // This is the same cascade as for deductions: removing a document in the
                    // database removes all its lines.
                    table.ForeignKey(
                        name: "FK_DocumentLines_Documents_DocumentId",
                        column: x => x.DocumentId,
                        principalTable: "Documents",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds fifteen expense categories with fixed Ids and fixed timestamps. These must
            // equal the SeedData rows passed to HasData, or a later migration will update them.
            // Three rows leave both account columns null. Miete, Versicherungen and Gebühren
            // default to 0 % VAT and the rest to 19 %. SortOrder runs from 1 to 15 in insertion
            // order.
            migrationBuilder.InsertData(
                table: "ExpenseCategories",
                columns: new[] { "Id", "AccountSkr03", "AccountSkr04", "CreatedAt", "DefaultVatRate", "IsActive", "Name", "SortOrder", "UpdatedAt" },
                values: new object[,]
                {
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000001"), "3000", "5000", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Material/Wareneinkauf", 1, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000002"), "3100", "5900", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Fremdleistungen", 2, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000003"), "4985", "6845", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Werkzeug/Geräte", 3, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000004"), "4530", "6530", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Fahrzeugkosten", 4, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000005"), null, null, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Kraftstoff", 5, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000006"), "4930", "6815", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Büro", 6, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000007"), "4920", "6805", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Telefon/Internet", 7, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000008"), "4210", "6310", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 0m, true, "Miete", 8, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000009"), "4360", "6400", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 0m, true, "Versicherungen", 9, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000010"), "4600", "6600", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Werbung", 10, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000011"), "4650", "6640", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Bewirtung", 11, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000012"), null, null, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Reisekosten", 12, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000013"), "4945", "6821", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Fortbildung", 13, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000014"), null, null, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 0m, true, "Gebühren", 14, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0004-4000-8000-000000000015"), "4900", "6300", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), 19m, true, "Sonstiges", 15, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) }
                });

            // This is a plain, non-unique index. The DateOnly text sorts in date order, so both
            // exact lookups and date-range queries can use it.
            migrationBuilder.CreateIndex(
                name: "IX_Appointments_Date",
                table: "Appointments",
                column: "Date");

            // Speeds up the search for a booking by fingerprint; because it is not unique, it does
            // not prevent duplicates.
            migrationBuilder.CreateIndex(
                name: "IX_BankBookings_Fingerprint",
                table: "BankBookings",
                column: "Fingerprint");

            // This index and the next cover the foreign-key columns of the two child tables, so
            // loading or cascade-deleting the deductions and lines of one document does not need
            // to scan the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_DocumentDeductions_DocumentId",
                table: "DocumentDeductions",
                column: "DocumentId");

            migrationBuilder.CreateIndex(
                name: "IX_DocumentLines_DocumentId",
                table: "DocumentLines",
                column: "DocumentId");

            // The CustomerId and ProjectId indexes let lookups by customer or by project use an
            // index, although neither column has a foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Documents_CustomerId",
                table: "Documents",
                column: "CustomerId");

            // Number is indexed but not unique, and because it is nullable, many rows can leave it
            // empty.
            migrationBuilder.CreateIndex(
                name: "IX_Documents_Number",
                table: "Documents",
                column: "Number");

            migrationBuilder.CreateIndex(
                name: "IX_Documents_ProjectId",
                table: "Documents",
                column: "ProjectId");

            // A date index like the one on appointments, so expenses can be found by date or by
            // period.
            migrationBuilder.CreateIndex(
                name: "IX_Expenses_Date",
                table: "Expenses",
                column: "Date");

            // Indexes the payments of a document through a column that has no foreign key of its
            // own.
            migrationBuilder.CreateIndex(
                name: "IX_Payments_DocumentId",
                table: "Payments",
                column: "DocumentId");

            // A composite index in the order OwnerType, then OwnerId. It serves lookups by both
            // columns or by OwnerType alone, but not by OwnerId alone.
            migrationBuilder.CreateIndex(
                name: "IX_Photos_OwnerType_OwnerId",
                table: "Photos",
                columns: new[] { "OwnerType", "OwnerId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses Up by dropping each table it created; the seed rows and indexes are removed
            // with their tables. Tables that Up did not create are left as they are.
            migrationBuilder.DropTable(
                name: "Appointments");

            migrationBuilder.DropTable(
                name: "BankBookings");

            migrationBuilder.DropTable(
                name: "DocumentDeductions");

            migrationBuilder.DropTable(
                name: "DocumentLines");

            migrationBuilder.DropTable(
                name: "ExpenseCategories");

            migrationBuilder.DropTable(
                name: "Expenses");

            migrationBuilder.DropTable(
                name: "MonthClosings");

            migrationBuilder.DropTable(
                name: "Payments");

            migrationBuilder.DropTable(
                name: "Photos");

            migrationBuilder.DropTable(
                name: "Projects");

            migrationBuilder.DropTable(
                name: "RecurringInvoices");

            migrationBuilder.DropTable(
                name: "TeamMembers");

            // Documents is dropped last, after DocumentDeductions and DocumentLines, whose foreign
            // keys refer to it.
            migrationBuilder.DropTable(
                name: "Documents");
        }
    }
}
