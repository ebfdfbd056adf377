namespace App.Core.Calculation;

/// <summary>One row of an Aufmaß: how many things, and their dimensions —
/// any of which may be left away. Metres are in metres, areas in square
/// metres, volumes in cubic metres; the caller knows which it asked for.
/// </summary>
public sealed record AufmassRow(string Label, decimal Count, decimal? Length, decimal? Width, decimal? Height, bool Deduct = false)
{
    /// <summary>Count × the dimensions that were given; deducted rows
    /// subtract.</summary>
    public decimal Result
    {
        get
        {
            var value = Count;
            // Missing dimensions are skipped rather than treated as zero, e.g. Count 2, Length 3,
            // Width null gives 6.
            foreach (var d in new[] { Length, Width, Height })
                if (d is { } v) value *= v;
            return Deduct ? -value : value;
        }
    }

    /// <summary>A row with no number at all in it — ignored in the total.</summary>
    public bool IsEmpty => Length is null && Width is null && Height is null && Count == 0;
}
