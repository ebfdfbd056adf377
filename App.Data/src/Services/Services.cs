/*
 * Provides a digit-aware ordering for document numbers and a service that loads, saves and stores
 * files for the company profile. GetAsync inserts a default profile the first time it finds none.
 * SaveAsync normalises bank and VAT identifiers, validates, and then either inserts the profile or
 * copies it onto the stored row in one transaction, adding an audit entry when tax fields differ.
 * ImportLogo returns only a file name, and GetLogoPath resolves a profile's LogoFileName against
 * the same company folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using App.Core.Audit;
using App.Core.Domain;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>Orders a document number numerically rather than as text, so "10" does not sort before "9".</summary>
public sealed class NaturalStringComparer : IComparer<string>
{
    public static readonly NaturalStringComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        // The numbers are split into runs of digits and runs of other text. Digit runs are
        // compared by value and sort before text, text runs case-insensitively, so "9" sorts
        // before "10A" and "1.9" before "1.10".
        if (x is null || y is null)
        {
            // A null on either side is handed to the culture comparer, which sorts null before any
            // string.
            return StringComparer.CurrentCultureIgnoreCase.Compare(x, y);
        }

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            var a = NextRun(x, ref i);
            var b = NextRun(y, ref j);
            // Indexing a[0] is safe because the loop runs only while both strings have characters
            // left, and NextRun consumes at least one character.
            var aIsNumber = char.IsAsciiDigit(a[0]);
            var bIsNumber = char.IsAsciiDigit(b[0]);
            var result = aIsNumber && bIsNumber ? CompareDigits(a, b)
                : aIsNumber || bIsNumber ? (aIsNumber ? -1 : 1)
                : StringComparer.CurrentCultureIgnoreCase.Compare(a, b);
            if (result != 0)
            {
                return result;
            }
        }
        // If one string runs out first, the longer one sorts after it, so "A1" comes before "A1B".
        if (i < x.Length || j < y.Length)
        {
            return i < x.Length ? 1 : -1;
        }

        // When all runs match but the texts differ, such as "007" and "7", the full strings are
        // compared so that the ordering is still decided.
        return StringComparer.CurrentCultureIgnoreCase.Compare(x, y);
    }

    private static string NextRun(string s, ref int i)
    {
        var start = i;
        var digits = char.IsAsciiDigit(s[i]);
        while (i < s.Length && char.IsAsciiDigit(s[i]) == digits)
        {
            i++;
        }
        return s[start..i];
    }

    private static int CompareDigits(string a, string b)
    {
        a = a.TrimStart('0');
        b = b.TrimStart('0');
        // Digit runs are compared without parsing, so runs of any length work. After leading zeros
        // are stripped, a shorter run is the smaller number: "010" becomes "10", which beats "9"
        // on length. Runs of equal length compare character by character. A run of zeros becomes
        // empty and equals "0".
        return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
    }
}

// --- company profile ---

public sealed class CompanyProfileService
{
    public static readonly IReadOnlyList<string> AllowedLogoExtensions = [".png", ".jpg", ".jpeg"];

    private readonly IDbContextFactory<AppDbContext> _contextFactory;
    private readonly DataPaths _paths;

    public CompanyProfileService(IDbContextFactory<AppDbContext> contextFactory, DataPaths paths)
    {
        _contextFactory = contextFactory;
        _paths = paths;
    }

    public async Task<CompanyProfile> GetAsync(CancellationToken cancellationToken = default)
    {
        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        var profile = await db.CompanyProfiles.AsNoTracking().FirstOrDefaultAsync(cancellationToken);
        if (profile is not null)
        {
            return profile;
        }

        // Inserting a default profile when none exists means callers always get a persisted row
        // with its key.
        profile = new CompanyProfile();
        db.CompanyProfiles.Add(profile);
        await db.SaveChangesAsync(cancellationToken);
        return profile;
    }

    public async Task SaveAsync(CompanyProfile profile, CancellationToken cancellationToken = default)
    {
        // Identifiers are normalised before validation, so the validator sees their canonical
        // form, and a blank BIC is stored as null.
        foreach (var account in profile.BankAccounts)
        {
            account.Iban = Iban.Normalize(account.Iban);
            account.Bic = string.IsNullOrWhiteSpace(account.Bic) ? null : Identifiers.Compact(account.Bic);
        }
        // at least one default account when any exist
        if (profile.BankAccounts.Count > 0 && !profile.BankAccounts.Any(b => b.IsDefault))
        {
            profile.BankAccounts[0].IsDefault = true;
        }
        profile.VatId = string.IsNullOrWhiteSpace(profile.VatId) ? null : Identifiers.Compact(profile.VatId);

        // Validation errors are thrown before any database work starts.
        DomainValidationException.ThrowIfAny(CompanyProfileValidator.Validate(profile));

        await using var db = await _contextFactory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        var existing = await db.CompanyProfiles.FirstOrDefaultAsync(p => p.Id == profile.Id, cancellationToken);
        if (existing is null)
        {
            db.CompanyProfiles.Add(profile);
        }
        else
        {
            // The tax diff has to be taken before SetValues, because afterwards existing already
            // holds the new values.
            var taxChange = TaxSettingsChanged(existing, profile);
            if (taxChange is not null)
            {
                // The audit entry is added to the same context, so it is saved and committed
                // together with the profile.
                await AuditLog.AppendAsync(db, AuditActions.CompanyTaxSettingsChanged, "CompanyProfile", profile.Id, taxChange, cancellationToken);
            }

            db.Entry(existing).CurrentValues.SetValues(profile);
            // SetValues copies scalar properties only. The address and accounts are assigned from
            // a clone and from freshly built BankAccount objects, so the caller's instances are
            // not attached to this context.
            existing.Address = profile.Address.Clone();
            existing.BankAccounts = profile.BankAccounts
                .Select(b => new BankAccount { Id = b.Id, BankName = b.BankName, Iban = b.Iban, Bic = b.Bic, IsDefault = b.IsDefault })
                .ToList();
        }
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
    }

    /// <summary>Copies an image into the company folder, replacing any earlier logo, and returns the stored file name.</summary>
    public string ImportLogo(string sourceFile)
    {
        // The extension is lower-cased, so "Logo.PNG" is accepted and stored as "logo.png".
        var extension = Path.GetExtension(sourceFile).ToLowerInvariant();
        if (!AllowedLogoExtensions.Contains(extension))
        {
            throw new ArgumentException($"Unsupported logo type {extension}", nameof(sourceFile));
        }

        Directory.CreateDirectory(_paths.CompanyFolder);
        // Every earlier logo.* is removed, so switching from .png to .jpg leaves no stale file
        // behind.
        foreach (var stale in Directory.EnumerateFiles(_paths.CompanyFolder, "logo.*"))
        {
            File.Delete(stale);
        }
        var fileName = $"logo{extension}";
        File.Copy(sourceFile, Path.Combine(_paths.CompanyFolder, fileName), overwrite: true);
        return fileName;
    }

    public string? GetLogoPath(CompanyProfile profile) =>
        profile.LogoFileName is null ? null : Path.Combine(_paths.CompanyFolder, profile.LogoFileName);

    private static string? TaxSettingsChanged(CompanyProfile before, CompanyProfile after)
    {
        var changes = new List<string>();
        if (before.TaxNumber != after.TaxNumber) changes.Add("Steuernummer");
        if (before.VatId != after.VatId) changes.Add("USt-IdNr.");
        if (before.IsKleinunternehmer != after.IsKleinunternehmer ||
            before.KleinunternehmerSince != after.KleinunternehmerSince)
        {
            changes.Add($"Kleinunternehmer: {(after.IsKleinunternehmer ? "ja" : "nein")} ab {after.KleinunternehmerSince:dd.MM.yyyy}");
        }
        if (before.TaxationMethod != after.TaxationMethod) changes.Add($"Versteuerung: {after.TaxationMethod}");
        // The method returns null when nothing changed. If only the VAT ID differs, the text is
        // "Geändert: USt-IdNr.".
        return changes.Count == 0 ? null : "Geändert: " + string.Join(", ", changes);
    }
}
