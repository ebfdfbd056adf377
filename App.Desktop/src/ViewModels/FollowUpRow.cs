/*
 * Turns an offer follow-up item into read-only display strings for a list row, formatting amounts
 * and dates with one culture.
 */
using System.Globalization;
using App.Core.Documents;
using App.Desktop.Resources;

namespace App.Desktop.ViewModels;

// Wiedervorlage: Anzeigezeile fuer ein offenes Angebot.
public sealed record FollowUpRow(OfferFollowUpItem Item)
{
    /// <summary>
    /// Read once when the type is first used, so later changes to the current culture do not reach
    /// these rows.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    public string Number => Item.Offer.Number ?? "";
    public string CustomerName => Item.CustomerName ?? "";
    public string Subject => Item.Offer.Subject;
    public string AmountText => Item.Offer.GrossTotal.ToString("#,##0.00 €", Culture);
    /// <summary>
    /// A recorded follow-up takes precedence; only without one does the row show the last contact
    /// date.
    /// </summary>
    public string LastContactText => Item.LastFollowUp is { } asked
        ? string.Format(Culture, Strings.FollowUp_AskedOn, asked.ToString("dd.MM.yyyy", Culture))
        : string.Format(Culture, Strings.FollowUp_SentOn, Item.LastContact.ToString("dd.MM.yyyy", Culture));
    public string WaitingText => string.Format(Culture, Strings.FollowUp_Days, Item.DaysWaiting);

    public override string ToString() => $"{Number} {CustomerName} {AmountText} {WaitingText}";
}
