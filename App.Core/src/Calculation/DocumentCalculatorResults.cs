namespace App.Core.Calculation;

/// <summary>One line's settled net and whether it counts towards the total.</summary>
public sealed record LineResult(int Position, decimal Net, bool CountsTowardsTotal);

/// <summary>One VAT group: its net, tax and gross.</summary>
public sealed record VatBreakdown(
    decimal Rate,
    TaxCategory Category,
    decimal NetBeforeDiscount,
    decimal Discount,
    decimal Net,
    decimal Tax)
{
    /// <summary>
    /// Gross adds the group's already rounded net and tax, so it is not recalculated from the rate.
    /// </summary>
    public decimal Gross => Net + Tax;
}

/// <summary>A group title's section and its net.</summary>
public sealed record GroupSubtotal(int TitlePosition, string Title, decimal Net);
