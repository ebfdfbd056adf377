/*
 * Builds new documents, either from company and customer defaults or from an existing offer, order
 * confirmation, invoice or template. Most derivations start with CopyHeader for the shared header
 * fields. They then copy lines through CopyLine with new ids and positions renumbered from 1, set
 * the fields that belong to the target type, and end with DocumentCalculator.Apply once lines and
 * deductions are in place. Several methods build on others: revisions and recurring drafts start
 * from Copy, partial and final invoices from DeriveFrom, and cumulative invoices from
 * CreateProgressInvoice. Deduction rows for cumulative and final invoices come from
 * InvoicedByRate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Core.Calculation;
using App.Core.Domain;
using App.Core.Dunning;
using App.Core.Payments;
using App.Core.Resources;
using App.Core.Tax;

namespace App.Core.Documents;

/// <summary>
/// Creates documents: new drafts with principal defaults, copies from
/// predecessors, revisions of offers, corrections and cancellations of invoices.
/// </summary>
public static class DocumentFactory
{
    /// <summary>
    /// The draft starts without lines, so the calculator is not run here. A service date is set
    /// only for invoices, and only offers get a validity date (today plus 30 days). Cash discount
    /// terms come from the company; customer-dependent fields are filled by ApplyCustomer.
    /// </summary>
    public static Document NewDraft(DocumentType type, CompanyProfile company, Customer? customer, DateOnly today,
        string introText = "", string closingText = "", InvoiceKind kind = InvoiceKind.Standard)
    {
        var document = new Document
        {
            Type = type,
            Kind = kind,
            Date = today,
            ServiceDate = type == DocumentType.Invoice ? today : null,
            IntroText = introText,
            ClosingText = closingText,
            ValidUntil = type == DocumentType.Offer ? today.AddDays(30) : null,
            CashDiscountDays = company.CashDiscountDays,
            CashDiscountPercent = company.CashDiscountPercent,
        };

        // This must run after the initializer, because the exemption certificate check compares
        // against document.Date.
        ApplyCustomer(document, company, customer);
        return document;
    }

    /// <summary>
    /// Customer-dependent defaults (payment term, tax case, site). Applied in
    /// the UI when the customer changes; manual edits are afterwards the user's.
    /// </summary>
    public static void ApplyCustomer(Document document, CompanyProfile company, Customer? customer)
    {
        document.CustomerId = customer?.Id;
        // Falls back to the company default when there is no customer or the customer has no
        // payment term of its own.
        document.PaymentTermDays = customer?.PaymentTermDays ?? company.DefaultPaymentTermDays;
        document.TaxCase = TaxCaseAdvisor.Suggest(company, customer);
        // Both notices are on only for private customers; a null customer compares unequal and
        // turns them off.
        document.ShowLaborCosts35a = customer?.Type == CustomerType.Private;
        document.ShowRetentionNotice = customer?.Type == CustomerType.Private;
        // The certificate notice needs all of these: a customer that is not private, a certificate
        // number, and either no expiry or an expiry on or after the document date. A certificate
        // expiring the day before the document date suppresses it.
        document.ShowExemptionCertificate = customer is { Type: not CustomerType.Private }
            && company.ExemptionCertificateNumber is not null
            && (!company.ExemptionCertificateValidUntil.HasValue
                || company.ExemptionCertificateValidUntil.Value >= document.Date);
        document.InvoiceFormat = customer?.PreferredInvoiceFormat ?? InvoiceFormat.Pdf;

        // The list pattern matches only a customer with exactly one site address, and existing
        // site text is never overwritten; with zero or several sites the text stays as it is.
        if (customer?.SiteAddresses is [var site] && string.IsNullOrWhiteSpace(document.SiteText))
            document.SiteText = $"{site.Label}, {site.Address.Street}, {site.Address.PostalCode} {site.Address.City}";
    }

    /// <summary>
    /// New invoice or order confirmation from a predecessor. Normal, title and
    /// component lines are copied unchanged. <paramref name="acceptedOptionalLineIds"/>
    /// lists the original line ids accepted by the customer — only those
    /// optional lines are taken over; unselected optional lines are dropped.
    /// </summary>
    public static Document DeriveFrom(Document source,
        DocumentType targetType,
        DateOnly today,
        IReadOnlyCollection<Guid>? acceptedOptionalLineIds = null)
    {
        // Offers and cancellations have their own factories with different linking and sign rules.
        if (targetType is DocumentType.Offer or DocumentType.Cancellation)
            throw new ArgumentException("Use CreateRevision or CreateCancellation", nameof(targetType));

        // A null list means no alternative or optional line is accepted, so all of them are
        // dropped.
        var accepted = acceptedOptionalLineIds ?? Array.Empty<Guid>();
        var result = CopyHeader(source, targetType, today);
        result.PredecessorId = source.Id;
        result.ServiceDate = targetType == DocumentType.Invoice ? today : null;

        // Positions are renumbered densely in source order, so gaps left by dropped lines close
        // up.
        var position = 1;
        foreach (var line in source.Lines.OrderBy(l => l.Position))
        {
            // Normal, title and text lines are always copied. Alternative and optional lines are
            // copied only when their original id is accepted, and any other kind is dropped.
            if (line.Kind is LineKind.Normal or LineKind.Title or LineKind.Text
                || (line.Kind is LineKind.Alternative or LineKind.Optional && accepted.Contains(line.Id)))
            {
                var copy = CopyLine(line, result.Id, position++);
                // Keeps the link to the original line; CreatePartialInvoice looks up its
                // quantities by this id.
                copy.SourceLineId = line.Id;
                // An accepted optional or alternative line becomes an ordinary line of the new
                // document.
                if (copy.Kind is LineKind.Alternative or LineKind.Optional)
                    copy.Kind = LineKind.Normal;
                result.Lines.Add(copy);
            }
        }

        DocumentCalculator.Apply(result);
        return result;
    }

    /// <summary>
    /// One-to-one copy of a document, e.g. creating an invoice from another
    /// invoice of the same customer or turning a cancellation into an invoice.
    /// </summary>
    public static Document Copy(Document source, DateOnly today)
    {
        // A cancellation is copied as an invoice, and every other type keeps its type.
        var copy = CopyHeader(source, source.Type == DocumentType.Cancellation
            ? DocumentType.Invoice : source.Type, today);
        // A copy of a progress or final invoice becomes a standard invoice, while a partial
        // invoice stays partial because CopyHeader keeps the kind of invoices.
        if (copy.Kind is InvoiceKind.Progress or InvoiceKind.Final)
            copy.Kind = InvoiceKind.Standard;
        copy.ServiceDate = copy.Type == DocumentType.Invoice ? today : null;
        copy.Lines = source.Lines.OrderBy(l => l.Position)
            .Select((l, i) =>
            {
                var line = CopyLine(l, copy.Id, i + 1);
                // The copy is a fresh document and does not count as derived from the source's
                // lines.
                line.SourceLineId = null;
                return line;
            }).ToList();

        // Cancellation quantities are negative; the copy turns them positive again.
        if (copy.Type == DocumentType.Invoice && source.Type == DocumentType.Cancellation)
            foreach (var line in copy.Lines) line.Quantity = -line.Quantity;

        DocumentCalculator.Apply(copy);
        return copy;
    }

    /// <summary>
    /// New version of a finalized invoice (§14 Abs. 4 UStG: never overwrite,
    /// new document referencing the old one).
    /// </summary>
    public static Document CreateCorrection(Document invoice, DateOnly today)
    {
        // Drafts and non-invoices are rejected, so a correction always stands next to an issued
        // invoice.
        if (invoice.Type != DocumentType.Invoice || !invoice.IsFinalized)
            throw new ArgumentException("Only finalized invoices can be corrected", nameof(invoice));

        var correction = CopyHeader(invoice, DocumentType.Invoice, today);
        correction.CorrectionOfId = invoice.Id;
        // The correction takes over the invoice's own predecessor, sequence and service dates and
        // so sits in the same place in the chain, while CorrectionOfId points to the replaced
        // invoice.
        correction.PredecessorId = invoice.PredecessorId;
        correction.Sequence = invoice.Sequence;
        correction.ServiceDate = invoice.ServiceDate;
        correction.ServicePeriodStart = invoice.ServicePeriodStart;
        correction.ServicePeriodEnd = invoice.ServicePeriodEnd;
        correction.Lines = invoice.Lines.OrderBy(l => l.Position)
            .Select((l, i) => CopyLine(l, correction.Id, i + 1)).ToList();
        // Deductions are rebuilt field by field so that they belong to the correction's id, with
        // the amounts unchanged.
        correction.Deductions = invoice.Deductions.Select(d => new DocumentDeduction
        {
            DocumentId = correction.Id,
            ReferencedDocumentId = d.ReferencedDocumentId,
            Number = d.Number,
            Date = d.Date,
            VatRate = d.VatRate,
            Net = d.Net,
            Tax = d.Tax,
        }).ToList();

        DocumentCalculator.Apply(correction);
        return correction;
    }

    /// <summary>
    /// Next revision of an offer; the new revision references the first
    /// revision and the offer it was created from.
    /// </summary>
    public static Document CreateRevision(Document offer, int nextRevision, DateOnly today)
    {
        if (offer.Type != DocumentType.Offer)
            throw new ArgumentException("Only offers have revisions", nameof(offer));

        // Copy keeps the offer type, resets line links and recalculates. The changes that follow
        // only touch reference fields.
        var result = Copy(offer, today);
        // Every revision points to the first offer. If offer A was revised as B (RevisionOfId A),
        // revising B again gives RevisionOfId A and PredecessorId B.
        result.RevisionOfId = offer.RevisionOfId ?? offer.Id;
        result.Revision = nextRevision;
        result.PredecessorId = offer.Id;
        return result;
    }

    /// <summary>
    /// Cancellation invoice: all items of the original negated, deductions of
    /// the original carried with negated amounts, cash discount, payment term,
    /// texts and exemption certificate notice dropped.
    /// </summary>
    public static Document CreateCancellation(Document invoice, DateOnly today)
    {
        if (invoice.Type != DocumentType.Invoice || !invoice.IsFinalized)
            throw new ArgumentException("Only finalized invoices can be cancelled", nameof(invoice));

        var cancellation = CopyHeader(invoice, DocumentType.Cancellation, today);
        // Set explicitly because CopyHeader resets the kind to Standard for non-invoice types.
        cancellation.Kind = invoice.Kind;
        cancellation.PredecessorId = invoice.Id;
        cancellation.ServiceDate = invoice.ServiceDate;
        cancellation.ServicePeriodStart = invoice.ServicePeriodStart;
        cancellation.ServicePeriodEnd = invoice.ServicePeriodEnd;
        // Discount, payment term, certificate notice and texts are cleared because the
        // cancellation only reverses amounts.
        cancellation.CashDiscountDays = null;
        cancellation.CashDiscountPercent = null;
        cancellation.PaymentTermDays = 0;
        cancellation.ShowExemptionCertificate = false;
        cancellation.IntroText = "";
        cancellation.ClosingText = "";
        cancellation.Lines = invoice.Lines.OrderBy(l => l.Position).Select((l, i) =>
        {
            var line = CopyLine(l, cancellation.Id, i + 1);
            // Negating quantities makes each line total negative, for example quantity 2 at 50
            // becomes -2 at 50.
            line.Quantity = -line.Quantity;
            return line;
        }).ToList();
        // Deductions are negated as well, so the cancellation reverses the invoice's net payable
        // amount and not only its gross line total.
        cancellation.Deductions = invoice.Deductions.Select(d => new DocumentDeduction
        {
            DocumentId = cancellation.Id,
            ReferencedDocumentId = d.ReferencedDocumentId,
            Number = d.Number,
            Date = d.Date,
            VatRate = d.VatRate,
            Net = -d.Net,
            Tax = -d.Tax,
        }).ToList();
        cancellation.CustomerSnapshotJson = invoice.CustomerSnapshotJson;

        DocumentCalculator.Apply(cancellation);
        return cancellation;
    }

    /// <summary>
    /// Progress invoice: a share of the offer's or order confirmation's net total.
    /// The amount goes to line level — one line per VAT rate with net and labor
    /// apportioned proportionally — so the calculator produces the VAT
    /// breakdown and registers the labor costs.
    /// </summary>
    public static Document CreateProgressInvoice(Document source, int sequence,
        decimal? percent, decimal? netAmount, DateOnly today, string unitName)
    {
        // Only finalized offers or order confirmations can serve as the basis.
        if (source.Type is not (DocumentType.Offer or DocumentType.OrderConfirmation) || !source.IsFinalized)
            throw new ArgumentException("Progress invoices are created from finalized offers or order confirmations", nameof(source));
        // Exactly one of percent and netAmount must be given; giving both or neither throws.
        if (percent.HasValue == netAmount.HasValue)
            throw new ArgumentException("Give either a percentage or an amount");

        var result = CopyHeader(source, DocumentType.Invoice, today);
        result.Kind = InvoiceKind.Progress;
        result.Sequence = sequence;
        result.PredecessorId = source.Id;
        result.DocumentDiscountPercent = 0; // already included in the source's net amounts
        result.ServiceDate = today;

        // Net and labor per VAT rate after the source's document discount, ordered by descending
        // rate.
        var basis = NetByVatRate(source);
        var totalNet = basis.Sum(g => g.Net);
        // A percentage is applied to the total net, for example 30 % of 10,000 gives 3,000. A
        // fixed amount is taken as given and may exceed the total.
        var amount = percent is { } p
            ? DocumentCalculator.Round(totalNet * p / 100)
            : netAmount!.Value;

        var culture = DocumentPlaceholders.DocumentCulture;
        var subject = $"{Label(source.Type)} {source.Number}";
        // The source's subject is preferred as reference text, with its label and number as
        // fallback.
        var reference = string.IsNullOrWhiteSpace(source.Subject) ? subject : source.Subject;
        var longText = percent is { } pct
            ? string.Format(culture, DocumentTexts.Progress_LongTextPercent,
                pct.ToString("0.##", culture), totalNet.ToString("#,##0.00 €", culture), subject)
            : string.Format(culture, DocumentTexts.Progress_LongTextAmount,
                subject, totalNet.ToString("#,##0.00 €", culture));

        // Every group except the last gets its proportional share, and the last gets amount minus
        // what was already allocated. Rounding therefore never makes the line sum differ from
        // amount. With amount 100 and group nets 2 and 1, the first gets Round(66.666…) and the
        // last gets the rest.
        var allocated = 0m;
        for (var i = 0; i < basis.Count; i++)
        {
            var group = basis[i];
            var lineNet = i == basis.Count - 1
                ? amount - allocated
                : totalNet == 0 ? 0 : DocumentCalculator.Round(amount * group.Net / totalNet);
            allocated += lineNet;
            // The rate appears in the line text only when the amount is split over several rates.
            var shortText = basis.Count == 1
                ? string.Format(culture, DocumentTexts.Progress_LineText, sequence, reference)
                : string.Format(culture, DocumentTexts.Progress_LineTextRate, sequence, reference, group.Rate.ToString("0.##", culture));

            // Each line is a lump sum with quantity 1, so its unit price equals its net share.
            result.Lines.Add(new DocumentLine
            {
                DocumentId = result.Id,
                Position = i + 1,
                Kind = LineKind.Normal,
                ItemType = LineItemType.Other,
                ShortText = shortText,
                LongText = longText,
                Quantity = 1,
                UnitName = unitName,
                UnitCode = "LS",
                UnitPrice = lineNet,
                VatRate = group.Rate,
                LaborAmountNet = group.Net == 0
                    ? 0 : DocumentCalculator.Round(lineNet * group.LaborNet / group.Net),
            });
        }

        DocumentCalculator.Apply(result);
        return result;
    }

    /// <summary>
    /// Partial invoice of an offer or order confirmation: the normal positions
    /// with the quantities given by <paramref name="quantities"/> (original line
    /// id → quantity); without quantities all derived lines are kept. Labor
    /// amounts of lump sums follow the quantity.
    /// </summary>
    public static Document CreatePartialInvoice(Document source, DateOnly today,
        IReadOnlyDictionary<Guid, decimal>? quantities = null)
    {
        // No optional lines are accepted here, so the result holds only normal, title and text
        // lines.
        var result = DeriveFrom(source, DocumentType.Invoice, today);
        result.Kind = InvoiceKind.Partial;
        // Without quantities the full derived document is returned as a partial invoice.
        if (quantities == null)
            return result;

        var lines = new List<DocumentLine>();
        // A title is held back until a line below it is kept. Titles with no invoiced lines are
        // dropped, and of consecutive titles only the last survives.
        DocumentLine? pendingTitle = null;
        foreach (var line in result.Lines.OrderBy(l => l.Position))
        {
            if (line.Kind == LineKind.Title)
            {
                pendingTitle = line;
                continue;
            }

            // Lines are skipped if they have no source link, no entry in quantities, or a quantity
            // of zero, and every kind other than normal is skipped too, which drops text lines.
            if (line.SourceLineId is not { } sourceId
                || !quantities.TryGetValue(sourceId, out var quantity)
                || quantity == 0 || line.Kind != LineKind.Normal)
                continue;

            if (pendingTitle != null)
            {
                lines.Add(pendingTitle);
                pendingTitle = null;
            }

            // Lump-sum labor is scaled to the new quantity, for example labor 200 at quantity 4
            // invoiced at quantity 1 becomes 50. A stored quantity of zero leaves the labor as it
            // is.
            if (line.IsLumpSum && line.LaborAmountNet is { } labor && line.Quantity != 0)
                line.LaborAmountNet = DocumentCalculator.Round(labor * quantity / line.Quantity);
            line.Quantity = quantity;

            lines.Add(line);
        }

        // Renumbers the kept lines from 1 in their current order.
        result.Lines = lines.Select((l, i) => { l.Position = i + 1; return l; }).ToList();

        DocumentCalculator.Apply(result);
        return result;
    }

    /// <summary>
    /// Per rate: net and tax finally invoiced on a progress or partial invoice,
    /// net basis of the deduction section in the cumulative invoice.
    /// </summary>
    public static IReadOnlyList<(decimal Rate, decimal Net, decimal Tax)> InvoicedByRate(Document invoice)
    {
        // Sums each rate's deductions, so several deductions at one rate collapse into a single
        // amount.
        var deducted = invoice.Deductions.GroupBy(d => d.VatRate)
            .ToDictionary(g => g.Key, g => (Net: g.Sum(d => d.Net), Tax: g.Sum(d => d.Tax)));

        // GetValueOrDefault yields zero net and zero tax for rates without deductions. Only rates
        // in the breakdown are returned, and rows that end up zero in both net and tax are
        // dropped. For example, 5,000 net and 950 tax minus deductions of 3,000 and 570 gives
        // 2,000 and 380.
        return DocumentCalculator.Calculate(invoice).Breakdown
            .Select(b => (b.Rate, Net: b.Net - (deducted.GetValueOrDefault(b.Rate).Net),
                Tax: b.Tax - (deducted.GetValueOrDefault(b.Rate).Tax)))
            .Where(x => x.Net != 0 || x.Tax != 0).ToList();
    }

    /// <summary>
    /// Cumulative invoice: a progress invoice with a deduction section for all
    /// earlier progress or partial invoices.
    /// </summary>
    public static Document CreateCumulativeProgressInvoice(Document source, int sequence,
        decimal? percent, decimal? netAmount, IEnumerable<Document> previous,
        DateOnly today, string unitName)
    {
        // The cumulative invoice reuses the progress calculation and replaces only the line texts.
        // The rate is appended when there is more than one line.
        var result = CreateProgressInvoice(source, sequence, percent, netAmount, today, unitName);
        var culture = DocumentPlaceholders.DocumentCulture;
        foreach (var line in result.Lines)
            line.ShortText = string.Format(culture, DocumentTexts.Progress_CumulativeLineText, sequence,
                string.IsNullOrWhiteSpace(source.Subject) ? $"{Label(source.Type)} {source.Number}" : source.Subject)
                + (result.Lines.Count > 1 ? $" ({line.VatRate.ToString("0.##", culture)} %)" : "");

        // Deductions are listed by date and then by ordinal number. The first invoice that is not
        // a finalized progress or partial invoice throws.
        foreach (var invoice in previous.OrderBy(d => d.Date).ThenBy(d => d.Number, StringComparer.Ordinal))
        {
            if (invoice is not { Type: DocumentType.Invoice, IsFinalized: true }
                or { Kind: not (InvoiceKind.Progress or InvoiceKind.Partial) })
                throw new ArgumentException("Only finalized progress or partial invoices can be deducted", nameof(previous));

            // Each earlier invoice adds one row per rate with what it invoiced net of its own
            // deductions, so amounts it had already deducted are not deducted twice.
            foreach (var (rate, net, tax) in InvoicedByRate(invoice))
                result.Deductions.Add(new DocumentDeduction
                {
                    DocumentId = result.Id,
                    ReferencedDocumentId = invoice.Id,
                    Number = invoice.Number,
                    Date = invoice.Date,
                    VatRate = rate,
                    Net = net,
                    Tax = tax,
                });
        }

        DocumentCalculator.Apply(result);
        return result;
    }

    /// <summary>
    /// Final invoice of an order confirmation (or offer) after partial and
    /// progress invoices: the document is copied in full, its positions are
    /// the body of the final invoice, all earlier progress or partial invoices
    /// are deducted.
    /// </summary>
    public static Document CreateFinalInvoice(Document source, IEnumerable<Document> deductedInvoices,
        DateOnly today, IReadOnlyCollection<Guid>? acceptedOptionalLineIds = null)
    {
        // Accepted optional lines are passed through, so the final invoice has the full scope of
        // the source.
        var result = DeriveFrom(source, DocumentType.Invoice, today, acceptedOptionalLineIds);
        result.Kind = InvoiceKind.Final;

        // Same validation and ordering as in the cumulative invoice. An empty sequence leaves the
        // final invoice without deductions.
        foreach (var invoice in deductedInvoices.OrderBy(d => d.Date).ThenBy(d => d.Number, StringComparer.Ordinal))
        {
            if (invoice is not { Type: DocumentType.Invoice, IsFinalized: true }
                or { Kind: not (InvoiceKind.Progress or InvoiceKind.Partial) })
                throw new ArgumentException("Only finalized progress or partial invoices can be deducted", nameof(deductedInvoices));

            foreach (var (rate, net, tax) in InvoicedByRate(invoice))
                result.Deductions.Add(new DocumentDeduction
                {
                    DocumentId = result.Id,
                    ReferencedDocumentId = invoice.Id,
                    Number = invoice.Number,
                    Date = invoice.Date,
                    VatRate = rate,
                    Net = net,
                    Tax = tax,
                });
        }

        DocumentCalculator.Apply(result);
        return result;
    }

    /// <summary>
    /// Dunning reminder with open amount and the charges of its level. The
    /// reminder is no invoice — its lines are pure presentation.
    /// </summary>
    public static Document CreateReminder(Document invoice, PaymentState state, DunningLevel level, DateOnly today,
        ReminderCharges charges, string unitName)
    {
        var culture = DocumentPlaceholders.DocumentCulture;
        // Built without CopyHeader: the dunning level supplies sequence, subject and payment days,
        // and the tax case and format are fixed.
        var reminder = new Document
        {
            Type = DocumentType.Reminder, Date = today, Sequence = level.Level, PredecessorId = invoice.Id,
            CustomerId = invoice.CustomerId, ProjectId = invoice.ProjectId, Subject = level.Name,
            PaymentTermDays = level.PaymentDays, TaxCase = TaxCase.Standard, InvoiceFormat = InvoiceFormat.Pdf,
        };

        static string Euro(decimal m, CultureInfo c) => m.ToString("#,##0.00 €", c);
        static string Day(DateOnly d, CultureInfo c) => d.ToString("dd.MM.yyyy", c);

        // Appends a lump-sum line at 0 % VAT with the next free position, so lines are numbered in
        // the order they are added.
        void Add(string text, string? longText, decimal amount)
            => reminder.Lines.Add(new DocumentLine
            {
                DocumentId = reminder.Id, Position = reminder.Lines.Count + 1, Kind = LineKind.Normal,
                ItemType = LineItemType.Other, ShortText = text, LongText = longText, Quantity = 1,
                UnitName = unitName, UnitCode = "LS", UnitPrice = amount, VatRate = 0,
            });

        // The first line carries the open amount. Its long text shows gross and settled amounts
        // only when something has been paid.
        Add(string.Format(culture, DocumentTexts.Reminder_InvoiceLine,
            invoice.Number, Day(invoice.Date, culture), Day(invoice.DueDate, culture)),
            state.Settled > 0
                ? string.Format(culture, DocumentTexts.Reminder_PaidSoFar, Euro(state.Gross, culture), Euro(state.Settled, culture))
                : null, state.Open);
        // Fee, interest and flat fee each get a line only when positive.
        if (level.Fee > 0)
            Add(DocumentTexts.Reminder_Fee, null, level.Fee);
        if (charges.Interest > 0)
            Add(string.Format(culture, DocumentTexts.Reminder_Interest,
                charges.InterestRate.ToString("0.00", culture), charges.InterestDays, Euro(state.Open, culture)),
                null, charges.Interest);
        if (charges.FlatFee > 0)
            Add(DocumentTexts.Reminder_FlatFee, null, charges.FlatFee);

        DocumentCalculator.Apply(reminder);
        return reminder;
    }

    /// <summary>
    /// Invoice of a recurring series: a copy of the template with the service
    /// period of <paramref name="recurring"/>'s next date.
    /// </summary>
    public static Document CreateRecurringDraft(Document template, RecurringInvoice recurring, DateOnly today)
    {
        // Copy resets line links and recalculates; the service date is replaced by a service
        // period.
        var draft = Copy(template, today);
        draft.ServiceDate = null;
        draft.ServicePeriodStart = recurring.NextDate;
        // The period covers Interval months minus one day: starting on the first of a month with
        // Interval 1, it ends on the last day of that month.
        draft.ServicePeriodEnd = recurring.NextDate.AddMonths((int)recurring.Interval).AddDays(-1);
        return draft;
    }

    /// <summary>
    /// Only billable lines count. Groups are ordered by descending rate, so the lowest rate comes
    /// last and absorbs the rounding remainder in CreateProgressInvoice.
    /// </summary>
    private static List<(decimal Rate, decimal Net, decimal LaborNet)> NetByVatRate(Document source)
    {
        var share = source.DocumentDiscountPercent / 100m;
        return source.Lines.Where(l => l.IsBillable)
            .GroupBy(l => l.VatRate).OrderByDescending(g => g.Key)
            .Select(g =>
            {
                var net = g.Sum(DocumentCalculator.LineNet);
                var labor = g.Sum(DocumentCalculator.LaborNet);
                // The rounded discount is subtracted from net and labor: net 1,000 with 5 %
                // document discount gives 950.
                return (g.Key, net - DocumentCalculator.Round(net * share), labor - DocumentCalculator.Round(labor * share));
            }).ToList();
    }

    /// <summary>
    /// Every type other than Offer gets the order confirmation label.
    /// </summary>
    private static string Label(DocumentType type) =>
        type == DocumentType.Offer ? DocumentTexts.Title_Offer : DocumentTexts.Title_OrderConfirmation;

    /// <summary>
    /// Only the shared header is copied. Service dates, links to other documents, lines and
    /// deductions are left for each caller, and the kind survives only when the target is an
    /// invoice.
    /// </summary>
    private static Document CopyHeader(Document source, DocumentType type, DateOnly today) => new()
    {
        Type = type,
        Kind = type == DocumentType.Invoice ? source.Kind : InvoiceKind.Standard,
        Date = today,
        CustomerId = source.CustomerId,
        ProjectId = source.ProjectId,
        SiteText = source.SiteText,
        Subject = source.Subject,
        IntroText = source.IntroText,
        ClosingText = source.ClosingText,
        PaymentTermDays = source.PaymentTermDays,
        CashDiscountDays = source.CashDiscountDays,
        CashDiscountPercent = source.CashDiscountPercent,
        DocumentDiscountPercent = source.DocumentDiscountPercent,
        TaxCase = source.TaxCase,
        ShowLaborCosts35a = source.ShowLaborCosts35a,
        ShowRetentionNotice = source.ShowRetentionNotice,
        ShowExemptionCertificate = source.ShowExemptionCertificate,
        InvoiceFormat = source.InvoiceFormat,
        ValidUntil = type == DocumentType.Offer ? today.AddDays(30) : null,
    };

    private static DocumentLine CopyLine(DocumentLine line, Guid documentId, int position)
    {
        var copy = line.Copy();
        // A new id keeps the copy from sharing its identity with the original; the caller supplies
        // the position.
        copy.Id = Guid.NewGuid();
        copy.DocumentId = documentId;
        copy.Position = position;
        return copy;
    }
}
