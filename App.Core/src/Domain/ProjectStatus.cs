/*
 * Lists the project states; the implicit values follow declaration order, so InProgress is 9.
 */
namespace App.Core.Domain;

public enum ProjectStatus
{
    New,
    OfferCreated,
    OfferAccepted,
    Invoiced,
    Overdue,
    Dunning,
    Paid,
    Completed,
    Cancelled,
    InProgress
}
