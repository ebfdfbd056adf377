/*
 * Keeps the customer table. It lists and fetches customers without tracking, creates them singly
 * or in bulk with numbers drawn from the customer number range, and updates them while keeping the
 * stored lock state and creation time. It also locks, unlocks and deletes customers, writing a
 * journal entry for each of these. Each public method opens its own short-lived context from the
 * factory, so calls share no state. Creates and updates pass through Normalize and then Validate
 * before the database is touched. Creation, locking and deletion run in a transaction, so a number
 * allocation or journal entry is saved together with its change.
 */
using App.Core.Audit;
using App.Core.Domain;
using App.Core.Resources;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>Row of the customer list and the customer pickers.</summary>
public sealed record CustomerListItem(
    Guid Id, string Number, CustomerType Type, string DisplayName,
    string PostalCode, string City, string? Email, string? Phone, bool IsLocked)
{
    /// <summary>
    /// Returning the display name makes pickers that show an item's text show the customer's name.
    /// </summary>
    public override string ToString() => DisplayName;
}

/// <summary>
/// Customers: list, create with a number from the customer range, edit, duplicate check, lock and
/// delete.
/// </summary>
public sealed class CustomerService(IDbContextFactory<AppDbContext> contextFactory)
{
    /// <summary>Sorted by name; locked customers only when asked for.</summary>
    public async Task<IReadOnlyList<CustomerListItem>> ListAsync(string? search = null,
        CustomerType? type = null, bool includeLocked = false, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var query = db.Customers.AsNoTracking();
        if (type is { } t) query = query.Where(c => c.Type == t);
        if (!includeLocked) query = query.Where(c => !c.IsLocked);
        if (!string.IsNullOrWhiteSpace(search))
        {
            // The trimmed search is wrapped in percent signs so LIKE matches anywhere in the
            // column, e.g. "  Berg " becomes "%Berg%".
            var pattern = $"%{search.Trim()}%";
            query = query.Where(c =>
                EF.Functions.Like(c.Number, pattern) ||
                EF.Functions.Like(c.CompanyName ?? "", pattern) ||
                EF.Functions.Like(c.FirstName ?? "", pattern) ||
                EF.Functions.Like(c.LastName ?? "", pattern) ||
                EF.Functions.Like(c.BillingAddress.City, pattern) ||
                EF.Functions.Like(c.BillingAddress.PostalCode, pattern) ||
                EF.Functions.Like(c.Email ?? "", pattern));
        }

        var customers = await query.ToListAsync(cancellationToken);
        // Sorting runs in memory on the list items, after all matches are loaded, using the
        // current culture and ignoring case.
        return customers.Select(ToItem)
            .OrderBy(i => i.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public async Task<Customer?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Returns null for an unknown id; the entity is untracked, so edits to it only reach the
        // database through UpdateAsync.
        return await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
    }

    /// <summary>Validates, gives a blank number the next customer number and stores the customer.</summary>
    public async Task<Customer> CreateAsync(Customer customer, CancellationToken cancellationToken = default)
    {
        // A null source means no import journal entry; the passed instance receives its number in
        // place and is returned.
        await CreateManyCoreAsync([customer], null, cancellationToken);
        return customer;
    }

    /// <summary>
    /// Stores all customers in one transaction with one journal entry naming the source.
    /// </summary>
    public Task CreateManyAsync(IReadOnlyList<Customer> customers, string sourceDescription,
        CancellationToken cancellationToken = default)
        => CreateManyCoreAsync(customers, sourceDescription, cancellationToken);

    public async Task UpdateAsync(Customer customer, CancellationToken cancellationToken = default)
    {
        Normalize(customer);
        DomainValidationException.ThrowIfAny(Validate(customer));

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // FirstAsync throws when no customer has this id.
        var existing = await db.Customers.FirstAsync(c => c.Id == customer.Id, cancellationToken);
        // A locked customer keeps its number and lock, whatever the caller sends.
        var (number, locked, lockedAt, created) = (existing.Number, existing.IsLocked, existing.LockedAt, existing.CreatedAt);
        // SetValues copies every scalar property from the caller's object, including number, lock
        // fields and creation time, which is why those were captured above and are restored below.
        db.Entry(existing).CurrentValues.SetValues(customer);
        // The addresses are cloned so the caller's objects are not attached to this context.
        existing.BillingAddress = customer.BillingAddress.Clone();
        existing.SiteAddresses = customer.SiteAddresses
            .Select(s => new SiteAddress { Id = s.Id, Label = s.Label, Address = s.Address.Clone() })
            .ToList();
        existing.IsLocked = locked;
        existing.LockedAt = lockedAt;
        existing.CreatedAt = created;
        // Existing.Number now holds the number sent by the caller. The stored number comes back if
        // the customer is locked or the sent number is blank. For example, an unlocked K-100 sent
        // as K-200 becomes K-200, while one sent as "" stays K-100.
        if (locked || existing.Number.Length == 0) existing.Number = number;
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Customers with the same name and postal code, for the question before creating.</summary>
    public async Task<IReadOnlyList<CustomerListItem>> FindPossibleDuplicatesAsync(Customer customer,
        CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var key = customer.DuplicateKey;
        // All other customers are loaded and their DuplicateKey is compared in memory. Excluding
        // the same id keeps an edited customer from matching itself.
        var others = await db.Customers.AsNoTracking().Where(c => c.Id != customer.Id).ToListAsync(cancellationToken);
        return others.Where(c => c.DuplicateKey == key).Select(ToItem).ToList();
    }

    /// <summary>The duplicate keys of all stored customers, for the import preview.</summary>
    public async Task<IReadOnlySet<string>> GetDuplicateKeysAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        var customers = await db.Customers.AsNoTracking().ToListAsync(cancellationToken);
        // Equal keys collapse into one set entry.
        return customers.Select(c => c.DuplicateKey).ToHashSet();
    }

    public Task LockAsync(Guid id, CancellationToken cancellationToken = default)
        => SetLockAsync(id, true, cancellationToken);

    public Task UnlockAsync(Guid id, CancellationToken cancellationToken = default)
        => SetLockAsync(id, false, cancellationToken);

    /// <summary>A customer with documents stays, to keep the records complete.</summary>
    public async Task<bool> CanDeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // True only when no document refers to the customer.
        return !await db.Documents.AnyAsync(d => d.CustomerId == id, cancellationToken);
    }

    public async Task DeleteAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        // Inside the transaction the document check is repeated, so the delete is refused even if
        // CanDeleteAsync was skipped or went stale.
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        var customer = await db.Customers.FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
        // An unknown id is ignored rather than treated as an error.
        if (customer is null) return;
        if (await db.Documents.AnyAsync(d => d.CustomerId == id, cancellationToken))
        {
            throw new DomainValidationException(nameof(Customer), Messages.Customer_DeleteNotAllowed);
        }

        db.Customers.Remove(customer);
        // The journal entry is added before the save, so the removal and the entry are stored by
        // the same SaveChangesAsync.
        await AuditLog.AppendAsync(db, AuditActions.CustomerDeleted, nameof(Customer), id,
            $"Kunde {customer.Number} {customer.DisplayName} gelöscht", cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    private async Task CreateManyCoreAsync(IReadOnlyList<Customer> customers, string? sourceDescription,
        CancellationToken cancellationToken)
    {
        // Every customer is normalized and validated before the database is opened, so one invalid
        // customer stops the whole batch with nothing stored.
        foreach (var customer in customers)
        {
            Normalize(customer);
            DomainValidationException.ThrowIfAny(Validate(customer));
        }

        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        // FirstAsync throws if no customer number range exists. The range is tracked by this
        // context, so whatever Allocate changes on it is saved together with the new customers.
        var range = await db.NumberRanges.FirstAsync(r => r.Type == NumberRangeType.Customer, cancellationToken);
        var today = DateOnly.FromDateTime(DateTime.Today);
        foreach (var customer in customers)
        {
            // Only blank numbers draw from the range; a number the caller supplied is kept as
            // given.
            if (customer.Number.Length == 0) customer.Number = range.Allocate(today);
            db.Customers.Add(customer);
        }

        // Only batch imports carry a source and get the one journal entry, which has no entity id
        // and counts the whole batch.
        if (sourceDescription is not null)
        {
            await AuditLog.AppendAsync(db, AuditActions.DataImported, nameof(Customer), null,
                $"{customers.Count} Kunden importiert aus {sourceDescription}", cancellationToken);
        }
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    private async Task SetLockAsync(Guid id, bool locked, CancellationToken cancellationToken)
    {
        await using var db = await contextFactory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        var customer = await db.Customers.FirstAsync(c => c.Id == id, cancellationToken);
        // When the customer is already in the requested state, it returns before any journal entry
        // and the transaction is never committed.
        if (customer.IsLocked == locked) return;
        customer.IsLocked = locked;
        // The UTC time is set on locking and cleared on unlocking.
        customer.LockedAt = locked ? DateTime.UtcNow : null;
        await AuditLog.AppendAsync(db, locked ? AuditActions.CustomerLocked : AuditActions.CustomerUnlocked,
            nameof(Customer), id,
            $"Kunde {customer.Number} {customer.DisplayName} {(locked ? "gesperrt" : "entsperrt")}", cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    private static void Normalize(Customer customer)
    {
        customer.Number = customer.Number.Trim();
        customer.CompanyName = Blank(customer.CompanyName);
        customer.FirstName = Blank(customer.FirstName);
        customer.LastName = Blank(customer.LastName);
        customer.Email = Blank(customer.Email);
        // A blank VAT id becomes null; any other value is passed through Identifiers.Compact.
        customer.VatId = string.IsNullOrWhiteSpace(customer.VatId) ? null : Identifiers.Compact(customer.VatId);
        customer.BuyerReference = Blank(customer.BuyerReference);
    }

    /// <summary>
    /// Whitespace-only text becomes null and other text is trimmed, e.g. "  " gives null and " Ab "
    /// gives "Ab".
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static List<ValidationError> Validate(Customer customer)
    {
        var errors = new List<ValidationError>();
        // Any type other than private needs a company name. The name check in the else branch runs
        // only when that rule passes.
        if (customer.Type is not CustomerType.Private && customer.CompanyName is null)
            errors.Add(new(nameof(Customer.CompanyName), Messages.Customer_CompanyNameRequired));
        else if (customer.DisplayName.Length == 0)
            errors.Add(new(nameof(Customer.LastName), Messages.Customer_NameRequired));
        // Public sector customers also need a buyer reference.
        if (customer.Type is CustomerType.PublicSector && customer.BuyerReference is null)
            errors.Add(new(nameof(Customer.BuyerReference), Messages.Customer_BuyerReferenceRequired));
        // Any number of blank site labels yields a single error.
        if (customer.SiteAddresses.Any(s => string.IsNullOrWhiteSpace(s.Label)))
            errors.Add(new(nameof(Customer.SiteAddresses), Messages.Customer_SiteLabelRequired));
        return errors;
    }

    /// <summary>
    /// Flattens the billing address into postal code and city for the list row.
    /// </summary>
    private static CustomerListItem ToItem(Customer c) => new(c.Id, c.Number, c.Type, c.DisplayName,
        c.BillingAddress.PostalCode, c.BillingAddress.City, c.Email, c.Phone, c.IsLocked);
}
