namespace App.Core.Domain;

/// <summary>
/// One document of the document flow: offer, order, invoice, credit note or reminder.
/// The number is assigned on finalization; finalization snapshots the supplier and
/// customer master data.
/// </summary>
public sealed class Document : Entity
{
    public DocumentType Type { get; set; }

    /// <summary>Kind of invoice; only meaningful for invoice types.</summary>
    public InvoiceKind Kind { get; set; }
    public DocumentStatus Status { get; set; }

    /// <summary>Document number; empty as long as the document is a draft.</summary>
    public string? Number { get; set; }

    public DateOnly Date { get; set; }
    public DateOnly? ServiceDate { get; set; }
    public DateOnly? ServicePeriodStart { get; set; }
    public DateOnly? ServicePeriodEnd { get; set; }

    public Guid? CustomerId { get; set; }
    public Guid? ProjectId { get; set; }

    public string Subject { get; set; } = "";
    public string IntroText { get; set; } = "";
    public string ClosingText { get; set; } = "";
    /// <summary>
    /// Lines hold their own copies of texts and prices, so later price-list changes leave an
    /// existing document unchanged.
    /// </summary>
    public List<DocumentLine> Lines { get; set; } = [];

    /// <summary>
    /// DueDate is computed from this and Date.
    /// </summary>
    public int PaymentTermDays { get; set; } = 14;
    /// <summary>
    /// Frozen master data taken at finalization; null for a draft.
    /// </summary>
    public string? CustomerSnapshotJson { get; set; }
    public string? CompanySnapshotJson { get; set; }
    public string? SiteText { get; set; }

    /// <summary>Skonto settings; null means no skonto.</summary>
    public int? CashDiscountDays { get; set; }
    public decimal? CashDiscountPercent { get; set; }

    /// <summary>Discount in percent on the whole document.</summary>
    public decimal DocumentDiscountPercent { get; set; }

    /// <summary>The preceding document in the flow (for example the offer of an order); null for original documents.</summary>
    public Guid? PredecessorId { get; set; }

    /// <summary>The document this one is a revision of.</summary>
    public Guid? RevisionOfId { get; set; }

    /// <summary>Revision counter; 1 for the first version.</summary>
    public int Revision { get; set; } = 1;

    /// <summary>The tax case of this document.</summary>
    public TaxCase TaxCase { get; set; }

    /// <summary>§35a EStG: show the labor costs.</summary>
    public bool ShowLaborCosts35a { get; set; }

    /// <summary>Show the construction withholding tax notice (§48 EStG).</summary>
    public bool ShowRetentionNotice { get; set; }
    public bool ShowExemptionCertificate { get; set; }

    /// <summary>Deductions, for example of advance payments.</summary>
    public List<DocumentDeduction> Deductions { get; set; } = [];

    /// <summary>Output format of the invoice.</summary>
    public InvoiceFormat InvoiceFormat { get; set; }

    /// <summary>Offer validity.</summary>
    public DateOnly? ValidUntil { get; set; }

    /// <summary>
    /// Stored totals, not recomputed by this class; they must be refreshed whenever lines or
    /// discounts change.
    /// </summary>
    public decimal NetTotal { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal GrossTotal { get; set; }

    /// <summary>Labor costs in EUR gross for §35a EStG.</summary>
    public decimal? LaborCosts35aGross { get; set; }

    /// <summary>Layout chosen at export; null means the default.</summary>
    public string? LayoutKey { get; set; }

    public string? PdfFileName { get; set; }
    public string? XmlFileName { get; set; }

    /// <summary>
    /// Hashes of the exported files and the data, kept to show later that the output was not
    /// changed.
    /// </summary>
    public string? PdfSha256 { get; set; }
    public string? XmlSha256 { get; set; }
    public string? DataSha256 { get; set; }

    public DateTime? FinalizedAt { get; set; }
    public DateTime? SentAt { get; set; }
    public string? SentVia { get; set; }

    /// <summary>Credit note that cancels this document.</summary>
    public Guid? CancelledById { get; set; }

    /// <summary>Original invoice that this credit note corrects.</summary>
    public Guid? CorrectionOfId { get; set; }

    /// <summary>The reminder's own consecutive number — null on other documents.</summary>
    public int? Sequence { get; set; }

    public bool IsReminder => Type is DocumentType.Reminder;

    /// <summary>Due date derived from the payment term.</summary>
    public DateOnly DueDate => Date.AddDays(PaymentTermDays);

    /// <summary>
    /// Reminders, offers and orders are not counted as invoice-like.
    /// </summary>
    public bool IsInvoiceLike => Type is DocumentType.Invoice or DocumentType.Cancellation;

    /// <summary>Finalised: numbered and locked; every status after the draft.</summary>
    public bool IsFinalized => Status != DocumentStatus.Draft;
}
