/*
 * Maps the domain types to tables with EF Core and stamps row times on save. Each DbSet property
 * exposes one table through Set<T>(). OnModelCreating adds keys, indexes, owned types stored as
 * columns or JSON, delete rules and seed rows. Both SaveChanges overrides call Stamp before the
 * base save writes anything.
 */
using App.Core.Audit;
using App.Core.Domain;
using App.Data.Settings;
using Microsoft.EntityFrameworkCore;

namespace App.Data;

/// <summary>
/// The app's SQLite database: master data, documents, payments, projects, calendar, expenses,
/// month closings, settings and the audit log.
/// </summary>
public sealed class AppDbContext(DbContextOptions<AppDbContext> options) : DbContext(options)
{
    public DbSet<Appointment> Appointments => Set<Appointment>();
    public DbSet<AuditLogEntry> AuditLog => Set<AuditLogEntry>();
    public DbSet<BankBooking> BankBookings => Set<BankBooking>();
    public DbSet<CatalogItem> CatalogItems => Set<CatalogItem>();
    public DbSet<CompanyProfile> CompanyProfiles => Set<CompanyProfile>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Document> Documents => Set<Document>();
    public DbSet<DocumentDeduction> DocumentDeductions => Set<DocumentDeduction>();
    public DbSet<DocumentLine> DocumentLines => Set<DocumentLine>();
    public DbSet<ExpenseCategory> ExpenseCategories => Set<ExpenseCategory>();
    public DbSet<Expense> Expenses => Set<Expense>();
    public DbSet<MonthClosing> MonthClosings => Set<MonthClosing>();
    public DbSet<NumberRange> NumberRanges => Set<NumberRange>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<Photo> Photos => Set<Photo>();
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<RecurringInvoice> RecurringInvoices => Set<RecurringInvoice>();
    public DbSet<SettingEntry> Settings => Set<SettingEntry>();
    public DbSet<TeamMember> TeamMembers => Set<TeamMember>();
    public DbSet<TextTemplate> TextTemplates => Set<TextTemplate>();
    public DbSet<Unit> Units => Set<Unit>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Stammdaten (first migration)
        modelBuilder.Entity<AuditLogEntry>(b =>
        {
            b.ToTable("AuditLog");
            // The audit log's Sequence is unique, so the database rejects a second entry with the
            // same number.
            b.HasIndex(e => e.Sequence).IsUnique();
        });
        modelBuilder.Entity<CatalogItem>(b =>
        {
            b.HasIndex(i => i.Number);
            // Restrict keeps a unit from being deleted while a catalogue item still points to it.
            b.HasOne(i => i.Unit).WithMany().HasForeignKey(i => i.UnitId).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<CompanyProfile>(b =>
        {
            b.ToTable("CompanyProfile");
            // DefaultBankAccount gets no column of its own; the accounts themselves are saved
            // together as one JSON column.
            b.Ignore(p => p.DefaultBankAccount);
            b.OwnsOne(p => p.Address);
            b.OwnsMany(p => p.BankAccounts, a => a.ToJson());
        });
        modelBuilder.Entity<Customer>(b =>
        {
            b.HasIndex(c => c.Number);
            b.OwnsOne(c => c.BillingAddress);
            // Site addresses are stored in one JSON column of the customer row, each entry with
            // its nested address.
            b.OwnsMany(c => c.SiteAddresses, s =>
            {
                s.ToJson();
                s.OwnsOne(a => a.Address);
            });
        });
        modelBuilder.Entity<NumberRange>(b =>
        {
            b.HasIndex(r => r.Type).IsUnique();
            // Seed rows from HasData must keep the same key and values; otherwise the next
            // generated migration updates them, or deletes and inserts them again.
            b.HasData(SeedData.NumberRanges);
        });
        // Settings are keyed by their Key string, not by a generated id.
        modelBuilder.Entity<SettingEntry>(b => b.HasKey(s => s.Key));
        modelBuilder.Entity<TextTemplate>().HasData(SeedData.TextTemplates);
        modelBuilder.Entity<Unit>().HasData(SeedData.Units);

        // Documents, payments, projects, calendar, expenses, month closing (second migration)
        modelBuilder.Entity<Document>(b =>
        {
            // Deleting a document also deletes its lines and deductions.
            b.HasMany(d => d.Lines).WithOne().HasForeignKey(l => l.DocumentId).OnDelete(DeleteBehavior.Cascade);
            b.HasMany(d => d.Deductions).WithOne().HasForeignKey(l => l.DocumentId).OnDelete(DeleteBehavior.Cascade);
            b.HasIndex(d => d.CustomerId);
            b.HasIndex(d => d.ProjectId);
            b.HasIndex(d => d.Number);
        });
        modelBuilder.Entity<Expense>(b =>
        {
            b.OwnsMany(e => e.Amounts, a => a.ToJson());
            b.HasIndex(e => e.Date);
        });
        modelBuilder.Entity<ExpenseCategory>().HasData(SeedData.ExpenseCategories);
        modelBuilder.Entity<Payment>().HasIndex(p => p.DocumentId);
        modelBuilder.Entity<Appointment>().HasIndex(a => a.Date);
        modelBuilder.Entity<BankBooking>().HasIndex(b => b.Fingerprint);
        modelBuilder.Entity<Photo>().HasIndex(p => new { p.OwnerType, p.OwnerId });
    }

    /// <summary>
    /// The parameterless SaveChanges and SaveChangesAsync also end up in these overloads, so every
    /// save runs Stamp first.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess)
    {
        Stamp();
        return base.SaveChanges(acceptAllChangesOnSuccess);
    }

    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess,
        CancellationToken cancellationToken = default)
    {
        Stamp();
        return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
    }

    /// <summary>Sets CreatedAt on new rows and UpdatedAt on new and changed rows.</summary>
    private void Stamp()
    {
        // One timestamp is used for the whole save, so all rows written together carry the same
        // time.
        var now = DateTime.UtcNow;
        foreach (var entry in ChangeTracker.Entries())
        {
            // Deleted and unchanged rows keep their times.
            if (entry.State is not (EntityState.Added or EntityState.Modified)) continue;
            switch (entry.Entity)
            {
                case Entity entity:
                    // A CreatedAt that was set before the first save is kept; only the default
                    // value is replaced.
                    if (entry.State == EntityState.Added && entity.CreatedAt == default) entity.CreatedAt = now;
                    entity.UpdatedAt = now;
                    break;
                // A SettingEntry is not an Entity and has only UpdatedAt; rows of any other type
                // are left as they are.
                case SettingEntry setting:
                    setting.UpdatedAt = now;
                    break;
            }
        }
    }
}
