/*
 * Holds one bank booking with date, amount, counterparty, purpose text, status and a fingerprint
 * string; the text fields default to empty.
 */
using System;

namespace App.Core.Domain;

public sealed class BankBooking : Entity
{
    public DateOnly BookingDate { get; set; }
    public decimal Amount { get; set; }
    public string Counterparty { get; set; } = "";
    public string Purpose { get; set; } = "";
    public BankBookingStatus Status { get; set; }

    /// <summary>Erkennung von Doppelt-Importen.</summary>
    public string Fingerprint { get; set; } = "";
}
