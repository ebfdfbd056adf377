using App.Core.Domain;

namespace App.Core.Documents;

/// <summary>
/// Angebot-Nachfassliste: finalisierte Angebote, die noch nicht
/// abgelehnt/abgeschlossen sind, deren Nachfrist abgelaufen ist.
/// Die Nachfrist beginnt am Ankerdatum
/// (Versand, sonst Finalisierung, sonst Angebotsdatum) bzw. an einem
/// späteren Wiedervorlage-Datum.
/// </summary>
public static class OfferFollowUp
{
    /// <summary>Vorgabe: 14 Tage Wartezeit.</summary>
    public const int DefaultDays = 14;

    /// <summary>Ankerdatum einer Nachfrist (Versand, Finalisierung oder Angebotsdatum; eine spätere Wiedervorlage gewinnt).</summary>
    public static DateOnly LastContact(Document offer, DateOnly? lastFollowUp)
    {
        // SentAt wins over FinalizedAt, and FinalizedAt wins over the offer date. The chosen
        // timestamp is converted to local time before the day is taken, so the anchor day follows
        // local time.
        var contact = DateOnly.FromDateTime((offer.SentAt
            ?? offer.FinalizedAt
            ?? offer.Date.ToDateTime(TimeOnly.MinValue)).ToLocalTime());
        // A follow-up date replaces the anchor only if it is strictly later. An earlier or equal
        // follow-up leaves the original contact day in place.
        return lastFollowUp is { } f && f > contact ? f : contact;
    }

    /// <summary>
    /// Finalisiertes, offenes Angebot mit verstrichener Nachfrist.
    /// </summary>
    public static bool IsDue(Document offer, DateOnly? lastFollowUp, DateOnly today, int days = DefaultDays)
    {
        var pending = offer is
        {
            Type: DocumentType.Offer,
            IsFinalized: true,
            Status: DocumentStatus.Sent or DocumentStatus.Finalized,
        };
        // The difference is counted in whole calendar days. For example, a contact on day 1 and
        // today on day 15 gives 14, which is due with the default of 14 days.
        return pending && today.DayNumber - LastContact(offer, lastFollowUp).DayNumber >= days;
    }
}
