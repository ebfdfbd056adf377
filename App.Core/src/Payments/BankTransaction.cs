using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace App.Core.Payments;

/// <summary>
/// Ein Kontoauszugs-Posten - die normalisierte, von jedem Bankformat
/// geteilte Form. Positiver Betrag = Geldeingang, negativer = Ausgang.
/// </summary>
public sealed record BankTransaction(
    DateOnly BookingDate,
    decimal Amount,
    string Counterparty,
    string CounterpartyIban,
    string Purpose,
    string BankReference)
{
    /// <summary>Geldeingang (negative Buchungen sind für Debitoren irrelevant).</summary>
    public bool IsIncoming => Amount > 0;

    /// <summary>
    /// Die stabile Identität eines Postens: dieselbe Buchung wird bei
    /// erneutem Import von jedem Bankformat gleich erkannt - die Übernahme
    /// als Zahlungseingang ist idempotent.
    /// </summary>
    public string Fingerprint => Sha256(string.Join('|',
        BookingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        Amount.ToString("0.00", CultureInfo.InvariantCulture),
        BankMatching.Normalize(Counterparty),
        BankMatching.Normalize(Purpose),
        BankReference?.Trim() ?? ""));

    /// <summary>
    /// Lowercase hex of SHA-256 over UTF-8; the date, "0.00" amount and normalized texts above keep
    /// the input culture-independent, so the same posting always yields the same fingerprint.
    /// Changing any part or the format invalidates all stored fingerprints.
    /// </summary>
    static string Sha256(string text) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
}

/// <summary>
/// Eine noch unbezahlte, festgeschriebene Ausgangsrechnung - der Gegenstand
/// des Kontoabgleichs. Die Skonto-Logik (CashDiscount) teilen sich die
/// manuellen Tilgungen und der Kontoabgleich.
/// </summary>
public sealed record OpenInvoice(
    Guid Id,
    string Number,
    DateOnly Date,
    decimal Gross,
    decimal Open,
    string CustomerName,
    int? CashDiscountDays,
    decimal? CashDiscountPercent)
{
    /// <summary>
    /// Skonto - greift nur auf voller Summe und innerhalb der Skontofrist.
    /// </summary>
    public decimal CashDiscountOn(DateOnly paidOn) => CashDiscountDays is { } days
        && CashDiscountPercent is { } percent
        && percent > 0
        && paidOn <= Date.AddDays(days)
        && Open == Gross
            ? App.Core.Calculation.DocumentCalculator.Round(Gross * percent / 100)
            : 0;
}
