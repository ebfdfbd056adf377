/*
 * Lists the ways in which a payment can be made.
 */
namespace App.Core.Domain;

public enum PaymentMethod
{
    Transfer,
    Cash,
    Card,
    PayPal,
    Other
}
