using App.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace App.Data.Migrations {
    /// <inheritdoc />
    public partial class Stammdaten : Migration {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Column types follow SQLite storage: Guid, DateTime, DateOnly and decimal values are
            // stored as TEXT, and bool and enum values as INTEGER. The database compares and sorts
            // TEXT as strings, not numbers, so numeric ordering or arithmetic on decimal columns
            // belongs after loading.
            migrationBuilder.CreateTable(
                name: "AuditLog",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Sequence = table.Column<long>(type: "INTEGER", nullable: false),
                    Timestamp = table.Column<DateTime>(type: "TEXT", nullable: false),
                    Action = table.Column<string>(type: "TEXT", nullable: false),
                    EntityType = table.Column<string>(type: "TEXT", nullable: false),
                    EntityId = table.Column<Guid>(type: "TEXT", nullable: true),
                    Summary = table.Column<string>(type: "TEXT", nullable: false),
                    PreviousHash = table.Column<string>(type: "TEXT", nullable: false),
                    Hash = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AuditLog", x => x.Id);
                });

            // A single row holds the company data. The Address_* columns are the profile's address
            // flattened into this row, and BankAccounts keeps the whole list in one TEXT column,
            // so SQL cannot join or filter on single bank accounts.
            migrationBuilder.CreateTable(
                name: "CompanyProfile",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    LegalForm = table.Column<string>(type: "TEXT", nullable: true),
                    OwnerName = table.Column<string>(type: "TEXT", nullable: true),
                    Address_Street = table.Column<string>(type: "TEXT", nullable: false),
                    Address_Addition = table.Column<string>(type: "TEXT", nullable: true),
                    Address_PostalCode = table.Column<string>(type: "TEXT", nullable: false),
                    Address_City = table.Column<string>(type: "TEXT", nullable: false),
                    Address_CountryCode = table.Column<string>(type: "TEXT", nullable: false),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Website = table.Column<string>(type: "TEXT", nullable: true),
                    LogoFileName = table.Column<string>(type: "TEXT", nullable: true),
                    TaxNumber = table.Column<string>(type: "TEXT", nullable: true),
                    VatId = table.Column<string>(type: "TEXT", nullable: true),
                    TaxOffice = table.Column<string>(type: "TEXT", nullable: true),
                    ChamberRegistration = table.Column<string>(type: "TEXT", nullable: true),
                    CommercialRegister = table.Column<string>(type: "TEXT", nullable: true),
                    IsKleinunternehmer = table.Column<bool>(type: "INTEGER", nullable: false),
                    KleinunternehmerSince = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    TaxationMethod = table.Column<int>(type: "INTEGER", nullable: false),
                    ExemptionCertificateNumber = table.Column<string>(type: "TEXT", nullable: true),
                    ExemptionCertificateValidUntil = table.Column<DateOnly>(type: "TEXT", nullable: true),
                    ExemptionCertificateFileName = table.Column<string>(type: "TEXT", nullable: true),
                    DefaultPaymentTermDays = table.Column<int>(type: "INTEGER", nullable: false),
                    CashDiscountDays = table.Column<int>(type: "INTEGER", nullable: true),
                    CashDiscountPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    ChartOfAccounts = table.Column<int>(type: "INTEGER", nullable: false),
                    DatevAdvisorNumber = table.Column<string>(type: "TEXT", nullable: true),
                    DatevClientNumber = table.Column<string>(type: "TEXT", nullable: true),
                    TaxAdvisorName = table.Column<string>(type: "TEXT", nullable: true),
                    TaxAdvisorEmail = table.Column<string>(type: "TEXT", nullable: true),
                    AccountLength = table.Column<int>(type: "INTEGER", nullable: false),
                    FiscalYearStartMonth = table.Column<int>(type: "INTEGER", nullable: false),
                    MonthClosingReminderDay = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    BankAccounts = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CompanyProfile", x => x.Id);
                });

            // BillingAddress_* columns flatten the billing address into the customer row.
            // SiteAddresses keeps the whole site list in one TEXT column, so no table or key
            // exists for a single site.
            migrationBuilder.CreateTable(
                name: "Customers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Number = table.Column<string>(type: "TEXT", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    CompanyName = table.Column<string>(type: "TEXT", nullable: true),
                    Salutation = table.Column<string>(type: "TEXT", nullable: true),
                    FirstName = table.Column<string>(type: "TEXT", nullable: true),
                    LastName = table.Column<string>(type: "TEXT", nullable: true),
                    Email = table.Column<string>(type: "TEXT", nullable: true),
                    Phone = table.Column<string>(type: "TEXT", nullable: true),
                    VatId = table.Column<string>(type: "TEXT", nullable: true),
                    BuyerReference = table.Column<string>(type: "TEXT", nullable: true),
                    PreferredInvoiceFormat = table.Column<int>(type: "INTEGER", nullable: false),
                    BillingAddress_Street = table.Column<string>(type: "TEXT", nullable: false),
                    BillingAddress_Addition = table.Column<string>(type: "TEXT", nullable: true),
                    BillingAddress_PostalCode = table.Column<string>(type: "TEXT", nullable: false),
                    BillingAddress_City = table.Column<string>(type: "TEXT", nullable: false),
                    BillingAddress_CountryCode = table.Column<string>(type: "TEXT", nullable: false),
                    PaymentTermDays = table.Column<int>(type: "INTEGER", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    IsConstructionContractor = table.Column<bool>(type: "INTEGER", nullable: false),
                    IsLocked = table.Column<bool>(type: "INTEGER", nullable: false),
                    LockedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SiteAddresses = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Customers", x => x.Id);
                });

            // One row per Type, enforced by IX_NumberRanges_Type. NextValue is a long, so the
            // counter cannot overflow in practice. LastAllocationYear stays nullable because
            // seeded ranges start without a value.
            migrationBuilder.CreateTable(
                name: "NumberRanges",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Type = table.Column<int>(type: "INTEGER", nullable: false),
                    Format = table.Column<string>(type: "TEXT", nullable: false),
                    NextValue = table.Column<long>(type: "INTEGER", nullable: false),
                    ResetYearly = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastAllocationYear = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_NumberRanges", x => x.Id);
                });

            // Keyed by the Key string instead of a Guid. A second insert with an existing key
            // breaks PK_Settings, so writers have to update the row that is already there.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Key = table.Column<string>(type: "TEXT", nullable: false),
                    ValueJson = table.Column<string>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Key);
                });

            // Area is an integer enum. Several templates may share one Area, and IsDefault marks
            // the one preselected.
            migrationBuilder.CreateTable(
                name: "TextTemplates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Area = table.Column<int>(type: "INTEGER", nullable: false),
                    Text = table.Column<string>(type: "TEXT", nullable: false),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_TextTemplates", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "Units",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Code = table.Column<string>(type: "TEXT", nullable: false),
                    IsSystem = table.Column<bool>(type: "INTEGER", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Units", x => x.Id);
                });

            // Prices and VatRate are decimals stored as TEXT, with the comparison rules noted
            // above. UnitId is nullable, so an item may have no unit.
            migrationBuilder.CreateTable(
                name: "CatalogItems",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "TEXT", nullable: false),
                    Number = table.Column<string>(type: "TEXT", nullable: false),
                    ShortText = table.Column<string>(type: "TEXT", nullable: false),
                    LongText = table.Column<string>(type: "TEXT", nullable: true),
                    UnitId = table.Column<Guid>(type: "TEXT", nullable: true),
                    PurchasePrice = table.Column<decimal>(type: "TEXT", nullable: true),
                    SalesPrice = table.Column<decimal>(type: "TEXT", nullable: false),
                    MarkupPercent = table.Column<decimal>(type: "TEXT", nullable: true),
                    VatRate = table.Column<decimal>(type: "TEXT", nullable: false),
                    ItemType = table.Column<int>(type: "INTEGER", nullable: false),
                    Category = table.Column<string>(type: "TEXT", nullable: true),
                    IsActive = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CatalogItems", x => x.Id);
                    // Restrict makes deleting a unit fail while any catalog item still points to
                    // it. Those items must be cleared or moved to another unit first.
                    table.ForeignKey(
                        name: "FK_CatalogItems_Units_UnitId",
                        column: x => x.UnitId,
                        principalTable: "Units",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Seed rows use fixed Ids so that later migrations can update or remove them by key.
            // Changing values here affects only databases that have not yet applied this
            // migration.
            migrationBuilder.InsertData(
                table: "NumberRanges",
                columns: new[] { "Id", "CreatedAt", "Format", "LastAllocationYear", "NextValue", "ResetYearly", "Type", "UpdatedAt" },
                values: new object[,]
                {
                    { new Guid("0b3f4a6e-0003-4000-8000-000000000001"), new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), "{#####}", null, 10000L, false, 0, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0003-4000-8000-000000000002"), new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), "AN-{YYYY}-{#####}", null, 1L, false, 1, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0003-4000-8000-000000000003"), new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), "AB-{YYYY}-{#####}", null, 1L, false, 2, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0003-4000-8000-000000000004"), new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), "RE-{YYYY}-{#####}", null, 1L, false, 3, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0003-4000-8000-000000000005"), new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), "MA-{YYYY}-{#####}", null, 1L, false, 4, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0003-4000-8000-000000000006"), new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), "PR-{YYYY}-{####}", null, 1L, false, 5, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) }
                });

            // Areas 0 to 7 each have exactly one default template. Area 2 has three rows, and only
            // the first is marked default.
            migrationBuilder.InsertData(
                table: "TextTemplates",
                columns: new[] { "Id", "Area", "CreatedAt", "IsDefault", "Name", "Text", "UpdatedAt" },
                values: new object[,]
                {
                    { new Guid("0b3f4a6e-0002-4000-8000-000000000001"), 0, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "Standard-Einleitung", "{Kunde.Anrede},\nvielen Dank für Ihren Auftrag. Für unsere Leistungen erlauben wir uns, Ihnen Folgendes in Rechnung zu stellen:", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0002-4000-8000-000000000002"), 4, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "Einleitung Angebot", "{Kunde.Anrede},\nvielen Dank für Ihre Anfrage. Gerne bieten wir Ihnen folgende Leistungen an:", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0002-4000-8000-000000000003"), 1, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "Standard-Schluss", "Bitte überweisen Sie den Rechnungsbetrag bis zum {Fälligkeit}.\nVielen Dank für Ihr Vertrauen.\n\nMit freundlichen Grüßen\n{Firma.Inhaber}", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0002-4000-8000-000000000004"), 5, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "Schluss Angebot", "Wir würden uns freuen, den Auftrag für Sie ausführen zu dürfen.\n\nMit freundlichen Grüßen\n{Firma.Inhaber}", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0002-4000-8000-000000000005"), 2, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "Zahlungserinnerung", "{Kunde.Anrede},\nsicher ist es Ihrer Aufmerksamkeit entgangen: Unsere Rechnung {Dokument.Nummer} vom {Dokument.Datum} über {Betrag} ist noch offen. Bitte überweisen Sie den Betrag bis zum {Fälligkeit}.", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0002-4000-8000-000000000006"), 3, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "E-Mail Rechnung", "{Kunde.Anrede},\nanbei erhalten Sie unsere Rechnung {Dokument.Nummer} über {Betrag}.\n\nMit freundlichen Grüßen\n{Firma.Inhaber}\n{Firma.Name}", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0002-4000-8000-000000000007"), 6, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "E-Mail Angebot", "{Kunde.Anrede},\nanbei erhalten Sie unser Angebot {Dokument.Nummer}. Bei Fragen sind wir gerne für Sie da.\n\nMit freundlichen Grüßen\n{Firma.Inhaber}\n{Firma.Name}", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0002-4000-8000-000000000008"), 2, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), false, "1. Mahnung", "{Kunde.Anrede},\nleider konnten wir zu unserer Rechnung {Dokument.Nummer} vom {Dokument.Datum} trotz Zahlungserinnerung noch keinen Zahlungseingang feststellen. Offen sind {Betrag}. Bitte überweisen Sie den unten genannten Betrag bis zum {Fälligkeit}.", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0002-4000-8000-000000000009"), 2, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), false, "2. Mahnung", "{Kunde.Anrede},\nunsere Rechnung {Dokument.Nummer} vom {Dokument.Datum} ist trotz Mahnung weiterhin nicht bezahlt. Offen sind {Betrag}. Bitte überweisen Sie den unten genannten Betrag bis spätestens {Fälligkeit}. Andernfalls müssen wir weitere Schritte einleiten.", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0002-4000-8000-00000000000a"), 7, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "E-Mail Monatsabschluss", "Guten Tag,\nanbei erhalten Sie die Buchhaltungsunterlagen für {Monat}: Ausgangsrechnungen, Eingangsbelege, die Buchungsdaten im DATEV-Format und die Monatsübersicht.\n\nMit freundlichen Grüßen\n{Firma.Inhaber}\n{Firma.Name}", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) }
                });

            // SortOrder 1 to 13 gives the list order, and every seeded unit is marked IsSystem.
            // Code is not unique: "pauschal" and "psch" share the code "LS", so looking up a unit
            // from its code can find two rows.
            migrationBuilder.InsertData(
                table: "Units",
                columns: new[] { "Id", "Code", "CreatedAt", "IsSystem", "Name", "SortOrder", "UpdatedAt" },
                values: new object[,]
                {
                    { new Guid("0b3f4a6e-0001-4000-8000-000000000001"), "HUR", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "Std", 1, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-000000000002"), "MIN", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "Min", 2, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-000000000003"), "H87", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "Stk", 3, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-000000000004"), "MTR", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "m", 4, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-000000000005"), "MTK", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "m²", 5, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-000000000006"), "MTQ", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "m³", 6, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-000000000007"), "KGM", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "kg", 7, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-000000000008"), "TNE", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "t", 8, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-000000000009"), "LTR", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "l", 9, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-00000000000a"), "KMT", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "km", 10, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-00000000000b"), "LS", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "pauschal", 11, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-00000000000c"), "LS", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "psch", 12, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) },
                    { new Guid("0b3f4a6e-0001-4000-8000-00000000000d"), "DAY", new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc), true, "Tag", 13, new DateTime(2026, 10, 24, 0, 0, 0, 0, DateTimeKind.Utc) }
                });

            // Unique, so two entries with the same Sequence cannot both be stored. A second writer
            // using a number already taken fails instead of storing a parallel entry.
            migrationBuilder.CreateIndex(
                name: "IX_AuditLog_Sequence",
                table: "AuditLog",
                column: "Sequence",
                unique: true);

            // Not unique: the database accepts two catalog items with the same number, and this
            // index only speeds up lookups.
            migrationBuilder.CreateIndex(
                name: "IX_CatalogItems_Number",
                table: "CatalogItems",
                column: "Number");

            // SQLite does not index a foreign key column by itself. Both the Restrict check on
            // unit delete and item lookups by unit use this index.
            migrationBuilder.CreateIndex(
                name: "IX_CatalogItems_UnitId",
                table: "CatalogItems",
                column: "UnitId");

            // Not unique: the database accepts duplicate customer numbers, and this index only
            // speeds up search.
            migrationBuilder.CreateIndex(
                name: "IX_Customers_Number",
                table: "Customers",
                column: "Number");

            // Guarantees that CustomerService finds exactly one range per type when it looks one
            // up by Type.
            migrationBuilder.CreateIndex(
                name: "IX_NumberRanges_Type",
                table: "NumberRanges",
                column: "Type",
                unique: true);

            // The audit log is append-only: the database itself refuses to change or remove an entry.
            migrationBuilder.Sql("CREATE TRIGGER AuditLog_NoUpdate BEFORE UPDATE ON AuditLog "
                                 + "BEGIN SELECT RAISE(ABORT, 'AuditLog is append-only'); END;");
            // RAISE(ABORT) fails the statement and undoes its changes, so a SaveChanges that
            // modifies or removes an existing entry throws. Triggers belong to their table, so a
            // later rebuild of AuditLog through drop, copy and rename loses both and they must be
            // created again.
            migrationBuilder.Sql("CREATE TRIGGER AuditLog_NoDelete BEFORE DELETE ON AuditLog "
                                 + "BEGIN SELECT RAISE(ABORT, 'AuditLog is append-only'); END;");
        }
    }
}
