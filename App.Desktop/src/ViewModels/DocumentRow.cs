using System.Globalization;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Views.Controls;

namespace App.Desktop.ViewModels;

/// <summary>Presentational extensions over <see cref="DocumentListItem"/>.</summary>
public sealed record DocumentRow(DocumentListItem Item)
{
    /// <summary>
    /// Captured once on first use of the type, so later changes to the thread's culture do not
    /// reach the date or amount text.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    /// <summary>
    /// A document without a number shows the draft label in its place.
    /// </summary>
    public string NumberText => Item.Number ?? Strings.DocStatus_Draft;
    public string DateText => Item.Date.ToString("dd.MM.yyyy", Culture);

    public string TypeText => Item.Type == DocumentType.Invoice
        ? Options.KindLabel(Item.Kind) : Options.Label(Options.DocumentTypes, Item.Type);

    /// <summary>
    /// The euro sign is literal and only the separators follow the culture: 1234.5 gives "1.234,50
    /// €" under de-DE and "1,234.50 €" under en-US.
    /// </summary>
    public string AmountText => Item.GrossTotal.ToString("#,##0.00 €", Culture);

    /// <summary>
    /// Can this invoice be corrected? Not while it is still a draft, and not once it has been cancelled.
    /// </summary>
    public bool CanCorrect => Item.Type == DocumentType.Invoice
        && Item.Status is not (DocumentStatus.Draft or DocumentStatus.Cancelled);

    /// <summary>
    /// The displayed state. Open invoices read overdue once the due date is past, and open quotes
    /// read expired once their validity has lapsed — neither is persisted, so it is derived here.
    /// </summary>
    public string StatusText => IsOverdue ? Strings.DocStatus_Overdue
        : IsExpired ? Strings.DocStatus_Expired
        : Options.Label(Options.DocumentStatuses, Item.Status);

    /// <summary>
    /// Overdue and expired come first, so they override the stored status's colour the same way
    /// they override its text.
    /// </summary>
    public StatusKind StatusKind => IsOverdue ? StatusKind.Danger
        : IsExpired ? StatusKind.Warning
        : Item.Status switch
        {
            DocumentStatus.Accepted or DocumentStatus.Paid => StatusKind.Success,
            DocumentStatus.Finalized => StatusKind.Warning,
            DocumentStatus.Rejected => StatusKind.Danger,
            DocumentStatus.Sent => StatusKind.Info,
            _ => StatusKind.Neutral,
        };

    /// <summary>
    /// Compared with today's local date, so an invoice due today is not yet overdue.
    /// </summary>
    public bool IsOverdue => Item.Type == DocumentType.Invoice
        && Item.Status is DocumentStatus.Finalized or DocumentStatus.Sent
        && Item.DueDate < DateOnly.FromDateTime(DateTime.Today);

    public bool IsExpired => Item.Type == DocumentType.Offer
        && Item.Status is DocumentStatus.Finalized or DocumentStatus.Sent
        && Item.ValidUntil < DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Quotes and orders can become an invoice once they are no longer drafts.</summary>
    public bool CanConvertToInvoice => Item.Type is DocumentType.Offer or DocumentType.OrderConfirmation
        && Item.Status != DocumentStatus.Draft;

    /// <summary>
    /// Joins number, customer and amount with single spaces.
    /// </summary>
    public override string ToString() => $"{NumberText} {Item.CustomerName} {AmountText}";
}
