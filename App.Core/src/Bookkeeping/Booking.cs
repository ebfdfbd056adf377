namespace App.Core.Bookkeeping;

using App.Core;

/// <summary>One transfer of a processed document into the bookkeeping.</summary>
/// <param name="Amount">The booked amount, positive.</param>
/// <param name="DebitCredit">S for debit; any other value counts as credit.</param>
/// <param name="Account">The main account of the transfer.</param>
/// <param name="ContraAccount">The opposite account.</param>
/// <param name="TaxKey">The tax key.</param>
/// <param name="Date">The booking date.</param>
/// <param name="DocumentField1">The first document field.</param>
/// <param name="Text">The short text.</param>
/// <param name="CashDiscount">The cash discount the amount included, or nothing.</param>
/// <param name="Source">The stage that produced the booking.</param>
/// <param name="SourceId">The id of what the booking was produced from.</param>
public sealed record Booking(decimal Amount, char DebitCredit, string Account,
                             string ContraAccount, string TaxKey, DateOnly Date,
                             string DocumentField1, string Text, decimal? CashDiscount,
                             BookingSource Source, Guid SourceId)
{
    /// <summary>
    /// The amount with the sign debit and credit give it, negative for a credit.
    /// </summary>
    public decimal SignedAmount => DebitCredit == 'S' ? Amount : -Amount;
}
