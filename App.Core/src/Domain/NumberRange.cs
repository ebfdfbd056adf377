/*
 * Issues sequential formatted numbers from a stored counter that can restart at 1 in a later year;
 * Allocate changes state, while Peek only previews it.
 */
using System;
using App.Core.Numbering;

namespace App.Core.Domain;

public sealed class NumberRange : Entity
{
    public NumberRangeType Type { get; set; }

    /// <summary>Maske mit {#...}-Zählstellen.</summary>
    public string Format { get; set; } = "{#####}";

    /// <summary>Nächste freie Zählnummer.</summary>
    public long NextValue { get; set; } = 1;

    /// <summary>Jahreswechsel setzt den Zähler auf 1.</summary>
    public bool ResetYearly { get; set; }

    public int? LastAllocationYear { get; set; }

    /// <summary>Vergibt die nächste Nummer.</summary>
    public string Allocate(DateOnly date)
    {
        // Resets only if a year is already recorded and this date's year is later.
        if (ResetYearly && LastAllocationYear is int last && date.Year > last)
            NextValue = 1;

        var number = NumberFormat.Format(Format, NextValue, date);
        NextValue++;
        // Keeps the highest year seen, so back-dated numbers never cause a later reset.
        LastAllocationYear = Math.Max(LastAllocationYear ?? date.Year, date.Year);
        return number;
    }

    public string Peek(DateOnly date)
    {
        // Same reset rule as Allocate, with no state change.
        var next = ResetYearly && LastAllocationYear is int last && date.Year > last
            ? 1
            : NextValue;
        return NumberFormat.Format(Format, next, date);
    }
}
