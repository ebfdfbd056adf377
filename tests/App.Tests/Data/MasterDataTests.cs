/*
 * Exercises the master-data services on an upgraded DataFolder: customers, the company profile,
 * catalogue items, units, text templates and number ranges. Each test makes its own folder, so
 * values such as the first customer number 10000 and the count of seeded units hold per test.
 * Refusals surface as DomainValidationException, whose Errors name the offending field. Some
 * checks go past the services, straight to the database context or the audit log.
 */
using App.Core.Domain;
using App.Core.Validation;
using App.Data.Services;
using Microsoft.EntityFrameworkCore;

namespace App.Tests.Data;

public class MasterDataTests
{
    [Fact]
    public async Task Customer_create_edit_duplicate_lock_and_delete()
    {
        using var folder = await DataFolder.CreateAsync();
        var customers = folder.Get<CustomerService>();

        var berg = await customers.CreateAsync(new Customer
        {
            Type = CustomerType.Business, CompanyName = " Berg GmbH ",
            BillingAddress = new Address { Street = "Weg 1", PostalCode = "12345", City = "Ort" },
        });
        var second = await customers.CreateAsync(new Customer { FirstName = "Eva", LastName = "Kurz" });
        // Customer numbers are handed out consecutively from the customer number range, starting
        // at 10000 on a fresh database.
        Assert.Equal(["10000", "10001"], new[] { berg.Number, second.Number });

        // The twin differs from the stored company in case and in the surrounding spaces, has no
        // street and shares only the postal code; finding it shows the duplicate check ignores
        // case and padding and does not compare the street.
        var twin = new Customer { Type = CustomerType.Business, CompanyName = "berg gmbh", BillingAddress = { PostalCode = "12345" } };
        Assert.Equal("10000", Assert.Single(await customers.FindPossibleDuplicatesAsync(twin)).Number);
        // DuplicateKey is computed on the unsaved customer, and GetDuplicateKeysAsync yields the
        // keys of stored customers; the importer uses those keys to flag rows.
        Assert.Contains(twin.DuplicateKey, await customers.GetDuplicateKeysAsync());

        berg.Phone = "0123";
        // Site addresses are saved with the customer by UpdateAsync and come back from GetAsync.
        berg.SiteAddresses = [new SiteAddress { Label = "Lager", Address = { City = "Hafen" } }];
        await customers.UpdateAsync(berg);
        var stored = await customers.GetAsync(berg.Id);
        Assert.Equal("0123", stored!.Phone);
        Assert.Equal("Hafen", Assert.Single(stored.SiteAddresses).Address.City);

        await customers.LockAsync(berg.Id);
        // A locked customer drops out of ListAsync, but GetAsync still returns it.
        Assert.DoesNotContain(await customers.ListAsync(), c => c.Id == berg.Id);
        stored.Number = "99";
        await customers.UpdateAsync(stored);
        // Updating the locked customer leaves its number as stored.
        Assert.Equal("10000", (await customers.GetAsync(berg.Id))!.Number);
        await customers.UnlockAsync(berg.Id);
        // After unlocking, the search text "berg" matches the company name despite the different
        // case.
        Assert.Single(await customers.ListAsync("berg"));

        await customers.DeleteAsync(second.Id);
        Assert.Null(await customers.GetAsync(second.Id));
    }

    [Fact]
    public async Task Customer_refusals_name_public_reference_and_delete_with_documents()
    {
        using var folder = await DataFolder.CreateAsync();
        var customers = folder.Get<CustomerService>();

        // The batch is all or nothing: the public-sector customer without BuyerReference fails,
        // and the valid first customer is not stored either.
        var invalid = await Assert.ThrowsAsync<DomainValidationException>(() => customers.CreateManyAsync(
            [new Customer { FirstName = "Ok" }, new Customer { Type = CustomerType.PublicSector, CompanyName = "Amt" }], "x.csv"));
        Assert.Equal(nameof(Customer.BuyerReference), Assert.Single(invalid.Errors).Field);
        Assert.Empty(await customers.ListAsync());
        // A customer with neither a name nor a company is refused.
        await Assert.ThrowsAsync<DomainValidationException>(() => customers.CreateAsync(new Customer()));

        var customer = await customers.CreateAsync(new Customer { LastName = "Kunde" });
        await using (var db = await folder.Db.CreateDbContextAsync())
        {
            // Added straight through the context to give the customer a document without going
            // through DocumentService.
            db.Documents.Add(new Document { CustomerId = customer.Id, Date = new DateOnly(2026, 1, 1) });
            await db.SaveChangesAsync();
        }
        // A customer with documents cannot be deleted: CanDeleteAsync returns false and
        // DeleteAsync throws.
        Assert.False(await customers.CanDeleteAsync(customer.Id));
        await Assert.ThrowsAsync<DomainValidationException>(() => customers.DeleteAsync(customer.Id));
    }

    [Fact]
    public async Task Company_profile_with_bank_accounts_and_logo()
    {
        using var folder = await DataFolder.CreateAsync();
        var service = folder.Get<CompanyProfileService>();
        var profile = await service.GetAsync();
        profile.Name = "Muster Bau";
        profile.OwnerName = "Max Muster";
        profile.TaxNumber = "12/345/67890";
        profile.Address = new Address { Street = "Hauptstr. 1", PostalCode = "10115", City = "Berlin" };
        // The IBAN is entered in lower case and with spaces.
        profile.BankAccounts = [new BankAccount { BankName = "Bank", Iban = "de89 3704 0044 0532 0130 00" }];

        await service.SaveAsync(profile);
        profile.TaxNumber = "12/345/67891";
        await service.SaveAsync(profile);

        var stored = await service.GetAsync();
        Assert.Equal("Berlin", stored.Address.City);
        // The stored IBAN is upper-cased with the spaces removed, and the only account becomes the
        // default.
        Assert.Equal("DE89370400440532013000", stored.DefaultBankAccount!.Iban);
        Assert.True(stored.BankAccounts[0].IsDefault);
        await using var db = await folder.Db.CreateDbContextAsync();
        // Both saves changed the tax number.
        Assert.Equal(2, await db.AuditLog.CountAsync(e => e.Action == "CompanyTaxSettingsChanged"));

        var logo = Path.Combine(folder.Paths.Root, "bild.PNG");
        File.WriteAllText(logo, "png");
        // The copy gets a fixed name with the extension lower-cased, so bild.PNG becomes logo.png;
        // a file that contains only the text png is accepted.
        Assert.Equal("logo.png", service.ImportLogo(logo));
        // The .gif path, which was never written, is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => service.ImportLogo(Path.ChangeExtension(logo, ".gif")));
    }

    [Fact]
    public async Task Catalogue_item_save_suggest_number_and_delete()
    {
        using var folder = await DataFolder.CreateAsync();
        var catalog = folder.Get<CatalogService>();
        // HUR is the code looked up among the seeded units; its display name is Std, as the later
        // assertion shows.
        var hour = (await folder.Get<UnitService>().ListAsync()).First(u => u.Code == "HUR");

        // An empty catalogue suggests 1; after item 7 the suggestion is 8, one past the highest
        // number rather than the lowest free one.
        Assert.Equal("1", await catalog.SuggestNumberAsync());
        var item = new CatalogItem { Number = "7", ShortText = "Arbeitsstunde", SalesPrice = 60m, Unit = hour };
        await catalog.SaveAsync(item);
        Assert.Equal("8", await catalog.SuggestNumberAsync());
        Assert.Equal("Std", (await catalog.GetAsync(item.Id))!.Unit!.Name);
        Assert.Single(await catalog.ListAsync("arbeit"));

        var taken = await Assert.ThrowsAsync<DomainValidationException>(
            () => catalog.SaveAsync(new CatalogItem { Number = "7", ShortText = "Doppelt" }));
        // Only Number is reported, even though this item has no unit, so a unit is not required.
        Assert.Equal("Number", Assert.Single(taken.Errors).Field);

        await catalog.DeleteAsync(item.Id);
        Assert.Empty(await catalog.ListAsync());
    }

    [Fact]
    public void Catalogue_numbers_sort_by_their_digit_runs()
        => Assert.Equal(["1.9", "1.10", "9", "10", "10A", "A2"],
            new[] { "10A", "A2", "10", "1.10", "9", "1.9" }.Order(NaturalStringComparer.Instance));

    [Fact]
    public async Task Units_add_and_delete_with_refusals()
    {
        using var folder = await DataFolder.CreateAsync();
        var units = folder.Get<UnitService>();

        // An empty code falls back to C62, and the sort order 14 is one past the 13 seeded units.
        var sack = await units.AddAsync(" Sack ", "");
        Assert.Equal(("C62", 14), (sack.Code, sack.SortOrder));
        // The same name again is refused even with a different code, so names are unique.
        await Assert.ThrowsAsync<DomainValidationException>(() => units.AddAsync("Sack", "BG"));
        var system = (await units.ListAsync())[0];
        // The first listed unit is one seeded by the upgrade, and deleting it is refused.
        await Assert.ThrowsAsync<DomainValidationException>(() => units.DeleteAsync(system.Id));
        await folder.Get<CatalogService>().SaveAsync(new CatalogItem { ShortText = "Zement", UnitId = sack.Id });
        // A unit that a catalogue item uses cannot be deleted either.
        await Assert.ThrowsAsync<DomainValidationException>(() => units.DeleteAsync(sack.Id));
    }

    [Fact]
    public async Task Text_template_default_moves_within_its_area()
    {
        using var folder = await DataFolder.CreateAsync();
        var templates = folder.Get<TextTemplateService>();

        // Saving a new default in the Introduction area takes the flag away from the area's
        // previous default, so exactly one template stays marked.
        await templates.SaveAsync(new TextTemplate { Name = "Neu", Area = TextTemplateArea.Introduction, Text = "Hallo", IsDefault = true });

        var intro = await templates.ListAsync(TextTemplateArea.Introduction);
        Assert.Equal("Neu", intro[0].Name);
        Assert.Single(intro, t => t.IsDefault);
        await templates.DeleteAsync(intro[0].Id);
        // One template remains after the delete, so the area already held one seeded template.
        Assert.Single(await templates.ListAsync(TextTemplateArea.Introduction));
    }

    [Fact]
    public async Task Number_range_change_is_checked_and_numbers_continue_from_it()
    {
        using var folder = await DataFolder.CreateAsync();
        var ranges = folder.Get<NumberRangeService>();

        await ranges.UpdateAsync(NumberRangeType.Customer, "K-{#####}", 20000, false);
        // Setting the next value back to 5, below the 20000 set just before, is refused.
        await Assert.ThrowsAsync<DomainValidationException>(() => ranges.UpdateAsync(NumberRangeType.Customer, "K-{#####}", 5, false));

        var customers = folder.Get<CustomerService>();
        var first = await customers.CreateAsync(new Customer { LastName = "A" });
        var second = await customers.CreateAsync(new Customer { LastName = "B" });
        Assert.Equal(("K-20000", "K-20001"), (first.Number, second.Number));
        // NextValue is the value the next customer would get, two past the start after two
        // customers.
        Assert.Equal(20002, (await ranges.GetAsync(NumberRangeType.Customer)).NextValue);
    }
}
