using System.Text.Json;
using App.Core.Calculation;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.Dunning;
using App.Core.Payments;
using App.Core.EInvoicing;
using App.Core.Licensing;
using App.Core.Settings;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

public sealed partial class DocumentService(
    IDbContextFactory<AppDbContext> dbFactory,
    IDocumentRenderer renderer,
    ISettingsStore settings,
    DataPaths files,
    ILicenseGate licenseGate,
    IEInvoiceService eInvoices)
{
    /// <summary>
    /// Builds the render model for a stored document. Company and customer snapshots taken at
    /// finalization are used when present; otherwise the live records are loaded. A predecessor
    /// passed in by the caller is used as is; otherwise it is looked up by id.
    /// </summary>
    public async Task<DocumentRenderModel> GetRenderModelAsync(
        Document document,
        AppDbContext db,
        CancellationToken cancellationToken,
        Document? predecessor = null)
    {
        var company = document.CompanySnapshotJson is { } companyJson
            ? JsonSerializer.Deserialize<CompanyProfile>(companyJson)!
            : await LoadCompanyAsync(db, cancellationToken);

        // A snapshot takes precedence over CustomerId, and with neither the customer stays null.
        Customer? customer;
        if (document.CustomerSnapshotJson is { } customerJson)
            customer = JsonSerializer.Deserialize<Customer>(customerJson);
        else if (document.CustomerId is { } customerId)
            customer = await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId, cancellationToken);
        else
            customer = null;

        // An unknown predecessor id leaves predecessor null, so number and date render empty.
        if (predecessor is null && document.PredecessorId is { } predecessorId)
            predecessor = await db.Documents.AsNoTracking()
                .FirstOrDefaultAsync(d => d.Id == predecessorId, cancellationToken);

        // A document-level layout key overrides only the template; all other layout settings still
        // come from the stored default.
        var layout = document.LayoutKey is { } key
            ? (await settings.GetAsync(SettingKeys.DocumentLayout, DocumentLayout.Default, cancellationToken))
                with { Template = key }
            : await settings.GetAsync(SettingKeys.DocumentLayout, DocumentLayout.Default, cancellationToken);

        byte[]? logo = null;
        // A missing logo file is not an error; the document renders without a logo.
        if (company.LogoFileName is { } logoFileName &&
            File.Exists(Path.Combine(files.CompanyFolder, logoFileName)))
        {
            logo = await File.ReadAllBytesAsync(
                Path.Combine(files.CompanyFolder, logoFileName), cancellationToken);
        }

        // Stays null unless this is an invoice showing labor costs with at least one deduction, so
        // the renderer can tell "not applicable" from a zero total.
        decimal? laborCosts35aGross = null;
        if (document.Type == DocumentType.Invoice && document.ShowLaborCosts35a && document.Deductions.Count > 0)
        {
            // The labor-cost gross already billed on the referenced documents.
            var referenced = document.Deductions.Select(d => d.ReferencedDocumentId).Distinct().ToList();
            // Deductions pointing at the same document are collapsed by Distinct above, so each
            // referenced document's amount is counted once; ids with no matching row simply
            // contribute nothing. A document another referenced one deducts is left out: a
            // cumulative progress invoice already holds the labor of the invoices it deducts.
            var laborAmounts = await db.Documents.AsNoTracking()
                .Where(d => referenced.Contains(d.Id) && !db.DocumentDeductions
                    .Any(x => x.ReferencedDocumentId == d.Id && referenced.Contains(x.DocumentId)))
                .Select(d => d.LaborCosts35aGross)
                .ToListAsync(cancellationToken);
            // A referenced document without a labor-cost amount counts as zero, e.g. amounts 120,
            // null and 80 give 200. If no referenced row is found the sum is 0, not null.
            laborCosts35aGross = laborAmounts.Sum(l => l ?? 0m);
        }

        // Only number and date are projected because nothing else of the replaced document is
        // rendered.
        var replaced = document.CorrectionOfId is { } replacedId
            ? await db.Documents
                .AsNoTracking()
                .Where(d => d.Id == replacedId)
                .Select(d => new
                {
                    d.Number,
                    d.Date,
                })
                .FirstOrDefaultAsync(cancellationToken)
            : null;
        // isPreview is derived from IsFinalized alone, so an unfinalized document always renders
        // as a preview whether or not its snapshots are set.
        return new DocumentRenderModel(
            document,
            DocumentCalculator.Calculate(document),
            company,
            customer,
            logo,
            layout,
            IsDraft: !document.IsFinalized,
            PredecessorNumber: predecessor?.Number,
            PredecessorDate: predecessor?.Date,
            LaborCosts35aInDeductions: laborCosts35aGross,
            ReplacesNumber: replaced?.Number,
            ReplacesDate: replaced?.Date);
    }
}
