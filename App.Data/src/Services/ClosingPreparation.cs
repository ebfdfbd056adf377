using System.Globalization;
using App.Core.Bookkeeping;
using App.Core.Domain;

namespace App.Data.Services;

/// <summary>
/// Ergebnis der Vorbereitung zur Monatsabschlussübermittlung.
/// </summary>
public sealed record ClosingPreparation(
    MonthData Data,
    DatevSettings Datev,
    IReadOnlyList<ClosingCheck> Checks,
    MonthClosing? LastTransmission)
{
    /// <summary>
    /// Nur Blockaden sperren — Hinweise allein nicht.
    /// </summary>
    public bool CanCreatePackage => Checks.All(c => c.Level != CheckLevel.Blocking);

    /// <summary>Die strengste gefundene Stufe.</summary>
    public CheckLevel Level => Checks.Count == 0 ? CheckLevel.Ok : Checks.Max(c => c.Level);

    /// <summary>
    /// Ob Beraternummer und Mandantennummer gültig sind.
    /// </summary>
    public bool HasDatevNumbers => DatevHeaderValues.IsValid(Data.Company);
}

/// <summary>
/// Wertgrenzen der Berater- und Mandantennummer im DATEV-Header.
/// </summary>
public static class DatevHeaderValues
{
    public static bool IsValid(CompanyProfile company)
    {
        // NumberStyles.None rejects signs, separators and inner whitespace, and a null number
        // makes TryParse fail. Advisor range example: 1000 is invalid, 1001 and 9999999 are valid.
        if (!int.TryParse(company.DatevAdvisorNumber?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var advisor)
            || advisor is < 1001 or > 9999999)
        {
            return false;
        }

        // The client number must lie in 1 to 99999, so "0" or "100000" fail. Both numbers must
        // pass.
        return int.TryParse(company.DatevClientNumber?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var client)
               && client is >= 1 and <= 99999;
    }
}
