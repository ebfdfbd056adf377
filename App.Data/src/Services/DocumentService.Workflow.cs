using System.Globalization;
using System.Text.Json;
using App.Core.Audit;
using App.Core.Billing;
using App.Core.Calculation;
using App.Core.Documents;
using App.Core.Domain;
using App.Core.EInvoicing;
using App.Core.Payments;
using App.Core.Resources;
using App.Core.Tax;
using App.Core.Validation;
using Microsoft.EntityFrameworkCore;

namespace App.Data.Services;

/// <summary>
/// The document flow the desktop drives: drafts, conversions, corrections and cancellations,
/// order billing, and finalizing with number, checks, hash, audit entry and the stored PDF and
/// e-invoice. What a document contains is decided in App.Core; here it is loaded and stored.
/// </summary>
public sealed partial class DocumentService
{
    // ------------------------------------------------------------------ reading

    /// <summary>One document with its lines (in position order) and deductions, untracked.</summary>
    public async Task<Document?> GetAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var document = await WithChildren(db.Documents.AsNoTracking())
            .FirstOrDefaultAsync(d => d.Id == id, cancellationToken);
        document?.Lines.Sort((a, b) => a.Position.CompareTo(b.Position));
        return document;
    }

    /// <summary>Net revenue of the finalized, uncancelled invoices dated in the range.</summary>
    public async Task<decimal> NetRevenueAsync(DateOnly from, DateOnly to, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        return await NetRevenueAsync(db, from, to, cancellationToken);
    }

    private static async Task<decimal> NetRevenueAsync(AppDbContext db, DateOnly from, DateOnly to, CancellationToken cancellationToken)
    {
        // Summed in memory: SQLite stores decimals as text and cannot add them.
        var nets = await db.Documents.AsNoTracking()
            .Where(d => d.Type == DocumentType.Invoice && d.Status != DocumentStatus.Draft
                        && d.Status != DocumentStatus.Cancelled && d.Date >= from && d.Date <= to)
            .Select(d => d.NetTotal)
            .ToListAsync(cancellationToken);
        return nets.Sum();
    }

    /// <summary>The billing state of an order (offer or order confirmation) and its invoices.</summary>
    public async Task<(OrderBillingState State, IReadOnlyList<ProjectInvoice> Invoices)> GetBillingStateAsync(
        Guid orderId, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var order = await WithChildren(db.Documents.AsNoTracking()).FirstAsync(d => d.Id == orderId, cancellationToken);
        var invoices = await OrderInvoicesAsync(db, orderId, cancellationToken);
        return (OrderBilling.Of(order, invoices), await WithPaymentStateAsync(db, invoices, cancellationToken));
    }

    /// <summary>The uncancelled invoices created from an order, drafts included, with their payment state.</summary>
    public async Task<IReadOnlyList<ProjectInvoice>> GetProjectInvoicesAsync(Guid orderId, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        return await WithPaymentStateAsync(db, await OrderInvoicesAsync(db, orderId, cancellationToken), cancellationToken);
    }

    /// <summary>The stored PDF of a finalized document; null for a draft.</summary>
    public string? PdfPath(Document document) =>
        document.PdfFileName is null ? null : Path.Combine(files.ArchiveFolder, document.PdfFileName);

    /// <summary>The stored e-invoice XML of a finalized document; null when there is none.</summary>
    public string? XmlPath(Document document) =>
        document.XmlFileName is null ? null : Path.Combine(files.ArchiveFolder, document.XmlFileName);

    /// <summary>Page images of a document as it would print, drafts marked as such.</summary>
    public async Task<IReadOnlyList<byte[]>> PreviewAsync(Document document, int dpi = 110, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        DocumentCalculator.Apply(document);
        return renderer.RenderPreview(await GetRenderModelAsync(document, db, cancellationToken), dpi);
    }

    /// <summary>
    /// True when a finalized document still matches the hash taken at finalizing and its stored
    /// files are unchanged (GoBD); drafts have nothing to check.
    /// </summary>
    public async Task<bool> VerifyIntegrityAsync(Guid id, CancellationToken cancellationToken = default)
    {
        var document = await GetAsync(id, cancellationToken);
        if (document is null) return false;
        if (!document.IsFinalized) return true;
        if (document.DataSha256 != DocumentHash.Compute(document)) return false;
        return await FileMatchesAsync(PdfPath(document), document.PdfSha256, cancellationToken)
               && await FileMatchesAsync(XmlPath(document), document.XmlSha256, cancellationToken);
    }

    // ------------------------------------------------------------------ drafts

    /// <summary>
    /// A new, saved draft with the company's and the customer's defaults and the standard texts.
    /// A project brings its customer along when none is given.
    /// </summary>
    public async Task<Document> CreateDraftAsync(DocumentType type, Guid? customerId = null,
        InvoiceKind kind = InvoiceKind.Standard, Guid? projectId = null, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var company = await LoadCompanyAsync(db, cancellationToken);
        if (customerId is null && projectId is { } project)
            customerId = await db.Projects.Where(p => p.Id == project).Select(p => p.CustomerId)
                .FirstOrDefaultAsync(cancellationToken);
        var customer = customerId is { } id
            ? await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, cancellationToken)
            : null;

        var offer = type == DocumentType.Offer;
        var draft = DocumentFactory.NewDraft(type, company, customer, Today,
            await DefaultTextAsync(db, offer ? TextTemplateArea.OfferIntroduction : TextTemplateArea.Introduction, cancellationToken),
            await DefaultTextAsync(db, offer ? TextTemplateArea.OfferClosing : TextTemplateArea.Closing, cancellationToken),
            kind);
        draft.ProjectId = projectId;
        db.Documents.Add(draft);
        await db.SaveChangesAsync(cancellationToken);
        return draft;
    }

    /// <summary>
    /// Stores a draft with its lines and deductions and refreshed totals. A finalized document is
    /// locked and refused: it is corrected or cancelled, never written again.
    /// </summary>
    public async Task<Document> SaveDraftAsync(Document draft, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
        var stored = await db.Documents.FirstOrDefaultAsync(d => d.Id == draft.Id, cancellationToken);
        if (stored is { IsFinalized: true } || draft.IsFinalized)
            throw new DomainValidationException(nameof(Document), Messages.Doc_AlreadyFinalized);

        var position = 1;
        foreach (var line in draft.Lines.OrderBy(l => l.Position))
        {
            line.DocumentId = draft.Id;
            line.Position = position++;
        }
        foreach (var deduction in draft.Deductions) deduction.DocumentId = draft.Id;
        DocumentCalculator.Apply(draft);

        if (stored is null)
        {
            db.Documents.Add(draft);
        }
        else
        {
            var created = stored.CreatedAt;
            db.Entry(stored).CurrentValues.SetValues(draft);
            stored.CreatedAt = created;
            // Lines and deductions are replaced as a whole: the stored rows are deleted in the
            // database, the given ones inserted with their ids.
            await db.DocumentLines.Where(l => l.DocumentId == draft.Id).ExecuteDeleteAsync(cancellationToken);
            await db.DocumentDeductions.Where(x => x.DocumentId == draft.Id).ExecuteDeleteAsync(cancellationToken);
            db.DocumentLines.AddRange(draft.Lines);
            db.DocumentDeductions.AddRange(draft.Deductions);
        }
        await db.SaveChangesAsync(cancellationToken);
        await tx.CommitAsync(cancellationToken);
        return stored ?? draft;
    }

    /// <summary>
    /// A saved order confirmation or invoice from an offer or order confirmation; of its optional
    /// and alternative lines only the accepted ones are taken over.
    /// </summary>
    public async Task<Document> DeriveAsync(Guid sourceId, DocumentType targetType,
        IReadOnlyCollection<Guid>? acceptedOptionalLineIds = null, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var source = await WithChildren(db.Documents.AsNoTracking()).FirstAsync(d => d.Id == sourceId, cancellationToken);
        var derived = DocumentFactory.DeriveFrom(source, targetType, Today, acceptedOptionalLineIds);
        db.Documents.Add(derived);
        await db.SaveChangesAsync(cancellationToken);
        return derived;
    }

    /// <summary>
    /// Corrects a finalized invoice (§ 14 Abs. 4 UStG): the invoice is cancelled by a finalized
    /// cancellation invoice, and a corrected copy referring to it is saved as a draft.
    /// </summary>
    public async Task<Document> CreateCorrectionAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        Document invoice;
        await using (var db = await dbFactory.CreateDbContextAsync(cancellationToken))
        {
            invoice = await WithChildren(db.Documents.AsNoTracking()).FirstAsync(d => d.Id == invoiceId, cancellationToken);
            await EnsureCorrectableAsync(db, invoice, cancellationToken);
        }
        var cancellation = await CancelAsync(invoiceId, cancellationToken);

        await using var context = await dbFactory.CreateDbContextAsync(cancellationToken);
        var correction = DocumentFactory.CreateCorrection(invoice, Today);
        context.Documents.Add(correction);
        await AuditLog.AppendAsync(context, AuditActions.DocumentCorrected, nameof(Document), invoice.Id,
            $"{invoice.Number} storniert durch {cancellation.Number}, Korrektur als Entwurf angelegt", cancellationToken);
        await context.SaveChangesAsync(cancellationToken);
        return correction;
    }

    /// <summary>
    /// Cancels a finalized invoice: the cancellation invoice is created and finalized at once.
    /// Nothing is kept when finalizing refuses.
    /// </summary>
    public async Task<Document> CancelAsync(Guid invoiceId, CancellationToken cancellationToken = default)
    {
        Guid cancellationId;
        await using (var db = await dbFactory.CreateDbContextAsync(cancellationToken))
        {
            var invoice = await WithChildren(db.Documents.AsNoTracking()).FirstAsync(d => d.Id == invoiceId, cancellationToken);
            if (invoice.Type != DocumentType.Invoice || !invoice.IsFinalized)
                throw new DomainValidationException(nameof(Document), Messages.Doc_OnlyInvoicesCancellable);
            if (invoice.CancelledById is not null || invoice.Status == DocumentStatus.Cancelled)
                throw new DomainValidationException(nameof(Document), Messages.Doc_AlreadyCancelled);
            var cancellation = DocumentFactory.CreateCancellation(invoice, Today);
            db.Documents.Add(cancellation);
            await db.SaveChangesAsync(cancellationToken);
            cancellationId = cancellation.Id;
        }
        try
        {
            return await FinalizeAsync(cancellationId, cancellationToken);
        }
        catch
        {
            await using var db = await dbFactory.CreateDbContextAsync(CancellationToken.None);
            await db.Documents.Where(d => d.Id == cancellationId).ExecuteDeleteAsync(CancellationToken.None);
            throw;
        }
    }

    // ------------------------------------------------------------------ order billing

    /// <summary>
    /// A saved progress invoice over a share of the order: a percentage or a net amount. A
    /// cumulative one states the total billed so far and deducts the earlier progress and partial
    /// invoices.
    /// </summary>
    public async Task<Document> CreateProgressInvoiceAsync(Guid orderId, decimal? percent, decimal? amount,
        bool cumulative = false, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var (order, invoices, state) = await LoadOrderAsync(db, orderId, cancellationToken);
        if (percent is { } p && (p <= 0 || p > 100))
            throw new DomainValidationException("Percent", Messages.Progress_PercentInvalid);
        if (percent is null && amount is not > 0)
            throw new DomainValidationException("Amount", Messages.Progress_AmountInvalid);

        var net = percent is { } share ? DocumentCalculator.Round(state.OrderNet * share / 100) : amount!.Value;
        var earlier = invoices.Where(i => i.IsFinalized && i.Kind is InvoiceKind.Progress or InvoiceKind.Partial).ToList();
        var sequence = invoices.Count(i => i.Kind == InvoiceKind.Progress) + 1;
        var unit = await LumpSumUnitNameAsync(db, cancellationToken);
        Document invoice;
        if (cumulative)
        {
            if (invoices.Any(i => !i.IsFinalized && i.Kind == InvoiceKind.Progress))
                throw new DomainValidationException("Progress", Messages.Progress_CumulativeDraftExists);
            if (net < state.BilledNet)
                throw new DomainValidationException("Progress", Messages.Progress_CumulativeBelowBilled);
            if (net > state.OrderNet) throw ExceedsOrder(state);
            invoice = DocumentFactory.CreateCumulativeProgressInvoice(order, sequence, percent, percent is null ? amount : null,
                earlier, Today, unit);
        }
        else
        {
            if (state.BilledNet + net > state.OrderNet) throw ExceedsOrder(state);
            invoice = DocumentFactory.CreateProgressInvoice(order, sequence, percent, percent is null ? amount : null, Today, unit);
        }
        db.Documents.Add(invoice);
        await db.SaveChangesAsync(cancellationToken);
        return invoice;
    }

    /// <summary>A saved partial invoice over the given quantities per order line.</summary>
    public async Task<Document> CreatePartialInvoiceAsync(Guid orderId, IReadOnlyDictionary<Guid, decimal> quantities,
        CancellationToken cancellationToken = default)
    {
        if (quantities.Count == 0 || quantities.Values.All(q => q == 0))
            throw new DomainValidationException("Quantities", Messages.Partial_NothingChosen);
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var (order, _, _) = await LoadOrderAsync(db, orderId, cancellationToken);
        var invoice = DocumentFactory.CreatePartialInvoice(order, Today, quantities);
        db.Documents.Add(invoice);
        await db.SaveChangesAsync(cancellationToken);
        return invoice;
    }

    /// <summary>
    /// A saved final invoice over the whole order that deducts every finalized progress and
    /// partial invoice.
    /// </summary>
    public async Task<Document> CreateFinalInvoiceAsync(Guid orderId, IReadOnlyCollection<Guid>? acceptedOptionalLineIds = null,
        CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var (order, invoices, _) = await LoadOrderAsync(db, orderId, cancellationToken);
        var invoice = DocumentFactory.CreateFinalInvoice(order,
            invoices.Where(i => i.IsFinalized && i.Kind is InvoiceKind.Progress or InvoiceKind.Partial),
            Today, acceptedOptionalLineIds);
        db.Documents.Add(invoice);
        await AuditLog.AppendAsync(db, AuditActions.FinalInvoiceCreated, nameof(Document), invoice.Id,
            $"Schlussrechnung zu {order.Number} angelegt, {invoice.Deductions.Select(d => d.ReferencedDocumentId).Distinct().Count()} Abzüge",
            cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
        return invoice;
    }

    // ------------------------------------------------------------------ finalizing

    /// <summary>
    /// Finalizes a draft: licence, validation (§ 14 UStG), Kleinunternehmer limit and clock are
    /// checked; then the number is drawn, company and customer are frozen into snapshots, the
    /// hash is taken, PDF and e-invoice are stored in the archive, and the audit log records it.
    /// Finalizing a cancellation closes the invoice it cancels.
    /// </summary>
    public async Task<Document> FinalizeAsync(Guid id, CancellationToken cancellationToken = default)
    {
        if (licenseGate.FinalizeBlockedReason() is { } blocked)
            throw new DomainValidationException(nameof(Document), blocked);

        await FinalizeGate.WaitAsync(cancellationToken);
        var written = new List<string>();
        try
        {
            await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
            await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
            var document = await WithChildren(db.Documents).FirstAsync(d => d.Id == id, cancellationToken);
            if (document.IsFinalized)
                throw new DomainValidationException(nameof(Document), Messages.Doc_AlreadyFinalized);

            var company = await LoadCompanyAsync(db, cancellationToken);
            var customer = document.CustomerId is { } customerId
                ? await db.Customers.AsNoTracking().FirstOrDefaultAsync(c => c.Id == customerId, cancellationToken)
                : null;
            DocumentCalculator.Apply(document);
            DomainValidationException.ThrowIfAny(DocumentValidator.Validate(document, company, customer));
            await EnsureDeductionsLiveAsync(db, document, cancellationToken);

            // GoBD: a clock set back before the last recorded action would date the document wrongly.
            var now = DateTime.UtcNow;
            var last = await db.AuditLog.AsNoTracking().OrderByDescending(e => e.Sequence)
                .Select(e => (DateTime?)e.Timestamp).FirstOrDefaultAsync(cancellationToken);
            if (last > now)
                throw new DomainValidationException(nameof(Document), Messages.Doc_ClockBehind);

            if (document.Type == DocumentType.Invoice && document.TaxCase == TaxCase.Kleinunternehmer)
            {
                var year = document.Date.Year;
                var status = KleinunternehmerMonitor.Evaluate(
                    await NetRevenueAsync(db, new DateOnly(year - 1, 1, 1), new DateOnly(year - 1, 12, 31), cancellationToken),
                    await NetRevenueAsync(db, new DateOnly(year, 1, 1), new DateOnly(year, 12, 31), cancellationToken)
                        + document.NetTotal);
                if (status.PreviousYearExceeded || status.Level == KleinunternehmerLevel.Exceeded)
                    throw new KleinunternehmerLimitExceededException();
            }

            document.Number = await AllocateNumberAsync(document, db, cancellationToken);
            document.Status = DocumentStatus.Finalized;
            document.FinalizedAt = now;
            document.CompanySnapshotJson = JsonSerializer.Serialize(company, SnapshotJson);
            // A cancellation keeps the customer data of the invoice it cancels, in PDF and e-invoice alike.
            document.CustomerSnapshotJson ??= customer is null ? null : JsonSerializer.Serialize(customer, SnapshotJson);
            document.DataSha256 = DocumentHash.Compute(document);

            var model = await GetRenderModelAsync(document, db, cancellationToken);
            byte[]? xml = null;
            if (document.IsInvoiceLike && document.InvoiceFormat != InvoiceFormat.Pdf && customer is not null)
            {
                var eInvoice = new EInvoiceModel(document, model.Totals, model.Company, model.Customer!,
                    model.PredecessorNumber, model.PredecessorDate, model.ReplacesNumber, model.ReplacesDate);
                var syntax = document.InvoiceFormat == InvoiceFormat.XRechnung ? EInvoiceSyntax.XRechnung : EInvoiceSyntax.Zugferd;
                DomainValidationException.ThrowIfAny(eInvoices.Check(eInvoice, syntax));
                xml = eInvoices.CreateXml(eInvoice, syntax);
            }
            var pdf = xml is not null && document.InvoiceFormat == InvoiceFormat.Zugferd
                ? renderer.RenderZugferdPdf(model, xml)
                : renderer.RenderPdf(model);

            // Archive/<year>/Dokumente/<number>.pdf, stored relative to the archive folder.
            var folder = Path.Combine(document.Date.Year.ToString("0000", CultureInfo.InvariantCulture), "Dokumente");
            Directory.CreateDirectory(Path.Combine(files.ArchiveFolder, folder));
            document.PdfFileName = Path.Combine(folder, SafeFileName(document.Number) + ".pdf");
            written.Add(Path.Combine(files.ArchiveFolder, document.PdfFileName));
            await File.WriteAllBytesAsync(written[^1], pdf, cancellationToken);
            document.PdfSha256 = DocumentHash.ComputeFile(pdf);
            if (xml is not null)
            {
                document.XmlFileName = Path.Combine(folder, SafeFileName(document.Number) + ".xml");
                written.Add(Path.Combine(files.ArchiveFolder, document.XmlFileName));
                await File.WriteAllBytesAsync(written[^1], xml, cancellationToken);
                document.XmlSha256 = DocumentHash.ComputeFile(xml);
            }

            var gross = document.GrossTotal.ToString("0.00", CultureInfo.InvariantCulture);
            await AuditLog.AppendAsync(db, AuditActions.DocumentFinalized, nameof(Document), document.Id,
                $"{document.Type} {document.Number} finalisiert, brutto {gross}, Hash {document.DataSha256[..12]}", cancellationToken);

            // The cancelled invoice is closed together with its cancellation.
            if (document.Type == DocumentType.Cancellation && document.PredecessorId is { } invoiceId)
            {
                var invoice = await db.Documents.FirstAsync(d => d.Id == invoiceId, cancellationToken);
                invoice.CancelledById = document.Id;
                invoice.Status = DocumentStatus.Cancelled;
                await AuditLog.AppendAsync(db, AuditActions.DocumentCancelled, nameof(Document), invoice.Id,
                    $"{invoice.Number} storniert durch {document.Number}", cancellationToken);
            }

            await db.SaveChangesAsync(cancellationToken);
            await tx.CommitAsync(cancellationToken);
            return document;
        }
        catch
        {
            DeleteAll(written);
            throw;
        }
        finally
        {
            FinalizeGate.Release();
        }
    }

    /// <summary>Records that a finalized document went out, e.g. by mail.</summary>
    public async Task MarkSentAsync(Guid id, string via, string recipient, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var document = await db.Documents.FirstAsync(d => d.Id == id, cancellationToken);
        document.SentAt = DateTime.UtcNow;
        document.SentVia = via;
        // Only a document not yet further along moves to Sent; a paid one stays paid.
        if (document.Status == DocumentStatus.Finalized) document.Status = DocumentStatus.Sent;
        await AuditLog.AppendAsync(db, AuditActions.DocumentSent, nameof(Document), id,
            $"{document.Number} versendet ({via}) an {recipient}", cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    /// <summary>Records a follow-up on an offer; the follow-up list counts its wait from here.</summary>
    public async Task MarkFollowedUpAsync(Guid id, string via, string recipient, CancellationToken cancellationToken = default)
    {
        await using var db = await dbFactory.CreateDbContextAsync(cancellationToken);
        var number = await db.Documents.Where(d => d.Id == id).Select(d => d.Number).FirstAsync(cancellationToken);
        await AuditLog.AppendAsync(db, AuditActions.OfferFollowedUp, nameof(Document), id,
            $"{number} nachgefasst ({via}) bei {recipient}", cancellationToken);
        await db.SaveChangesAsync(cancellationToken);
    }

    // ------------------------------------------------------------------ helpers

    private static IQueryable<Document> WithChildren(IQueryable<Document> query) =>
        query.Include(d => d.Lines).Include(d => d.Deductions);

    private static async Task<CompanyProfile> LoadCompanyAsync(AppDbContext db, CancellationToken cancellationToken) =>
        await db.CompanyProfiles.AsNoTracking().FirstOrDefaultAsync(cancellationToken) ?? new CompanyProfile();

    /// <summary>The name of the lump-sum unit (code LS) for generated lines.</summary>
    private static async Task<string> LumpSumUnitNameAsync(AppDbContext db, CancellationToken cancellationToken) =>
        await db.Units.AsNoTracking().Where(u => u.Code == "LS").OrderBy(u => u.SortOrder).Select(u => u.Name)
            .FirstOrDefaultAsync(cancellationToken) ?? "pauschal";

    private static async Task<string> DefaultTextAsync(AppDbContext db, TextTemplateArea area, CancellationToken cancellationToken) =>
        await db.TextTemplates.AsNoTracking().Where(t => t.Area == area && t.IsDefault).Select(t => t.Text)
            .FirstOrDefaultAsync(cancellationToken) ?? "";

    /// <summary>The invoices created from an order, without cancelled ones.</summary>
    private static Task<List<Document>> OrderInvoicesAsync(AppDbContext db, Guid orderId, CancellationToken cancellationToken) =>
        WithChildren(db.Documents.AsNoTracking())
            .Where(d => d.PredecessorId == orderId && d.Type == DocumentType.Invoice
                        && d.CancelledById == null && d.Status != DocumentStatus.Cancelled)
            .OrderBy(d => d.Date)
            .ToListAsync(cancellationToken);

    private static async Task<IReadOnlyList<ProjectInvoice>> WithPaymentStateAsync(
        AppDbContext db, List<Document> invoices, CancellationToken cancellationToken)
    {
        var ids = invoices.Select(i => i.Id).ToList();
        var payments = await db.Payments.AsNoTracking().Where(p => ids.Contains(p.DocumentId)).ToListAsync(cancellationToken);
        return invoices.Select(i => new ProjectInvoice(i, OpenItems.StateOf(i, payments))).ToList();
    }

    /// <summary>A finalized offer or order confirmation without a final invoice, its invoices and billing state.</summary>
    private static async Task<(Document Order, List<Document> Invoices, OrderBillingState State)> LoadOrderAsync(
        AppDbContext db, Guid orderId, CancellationToken cancellationToken)
    {
        var order = await WithChildren(db.Documents.AsNoTracking()).FirstOrDefaultAsync(d => d.Id == orderId, cancellationToken);
        if (order is not { Type: DocumentType.Offer or DocumentType.OrderConfirmation, IsFinalized: true })
            throw new DomainValidationException("Order", Messages.Progress_SourceInvalid);
        var invoices = await OrderInvoicesAsync(db, orderId, cancellationToken);
        var state = OrderBilling.Of(order, invoices);
        if (state.HasFinal)
            throw new DomainValidationException("Order", Messages.Final_AlreadyExists);
        return (order, invoices, state);
    }

    private static DomainValidationException ExceedsOrder(OrderBillingState state) =>
        new("Progress", string.Format(CultureInfo.CurrentCulture, Messages.Progress_ExceedsOrder,
            state.OrderNet.ToString("#,##0.00 €", CultureInfo.CurrentCulture)));

    /// <summary>A document may not deduct an invoice that has since been cancelled.</summary>
    private static async Task EnsureDeductionsLiveAsync(AppDbContext db, Document document, CancellationToken cancellationToken)
    {
        if (document.Type == DocumentType.Cancellation || document.Deductions.Count == 0) return;
        var referenced = document.Deductions.Select(d => d.ReferencedDocumentId).Distinct().ToList();
        if (await db.Documents.AnyAsync(d => referenced.Contains(d.Id)
                && (d.CancelledById != null || d.Status == DocumentStatus.Cancelled), cancellationToken))
            throw new DomainValidationException(nameof(Document.Deductions), Messages.Final_DeductionCancelled);
    }

    private static async Task<bool> FileMatchesAsync(string? path, string? sha256, CancellationToken cancellationToken)
    {
        if (path is null) return sha256 is null;
        return File.Exists(path) && DocumentHash.ComputeFile(await File.ReadAllBytesAsync(path, cancellationToken)) == sha256;
    }
}
