using App.Core.Domain;

namespace App.Core.Documents;

/// <summary>
/// Eine noch nicht angenommene/abgelehnte Angebot-Belegfassung mit
/// verstrichener Nachfrist.
/// </summary>
public sealed record OfferFollowUpItem(
    Document Offer,
    string CustomerName,
    DateOnly LastContact,
    DateOnly? LastFollowUp,
    int DaysWaiting);
