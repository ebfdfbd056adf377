using App.Core.Domain;
using App.Core.Payments;

namespace App.Data.Services;

/// <summary>Eine Zeile im Abgleich-Fenster: die Buchung, ihr Fingerabdruck und ihr Vorschlag.</summary>
public sealed record BankImportRow(
    BankTransaction Transaction,
    string Fingerprint,
    BankBookingStatus? AlreadyDone,
    BankMatch Match);

/// <summary>Die Entscheidung, die das Fenster für eine Buchung mitgibt.</summary>
public sealed record BankDecision(
    BankTransaction Transaction,
    string Fingerprint,
    IReadOnlyList<MatchPart> Parts,
    bool Ignore);

/// <summary>Was das Einspielen am Ende getan hat.</summary>
public sealed record BankImportResult(int Payments, decimal Amount, int Ignored, int Skipped);
