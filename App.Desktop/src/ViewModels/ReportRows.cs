namespace App.Desktop.ViewModels;

/// <summary>A single bar in the revenue-vs-expenses chart.</summary>
/// <param name="Label">Bottom caption.</param>
/// <param name="Amount">Formatted amount with currency.</param>
/// <param name="Height">Chart-relative height.</param>
/// <param name="ToolTip">Hover description.</param>
public sealed record MonthBar(string Label, string Amount, double Height, string ToolTip)
{
    /// <summary>Returns the hover description.</summary>
    public override string ToString() => ToolTip;
}

/// <summary>Row for the revenue-vs-expenses table below the bar chart.</summary>
public sealed record ReportMonthRow(string Month, string Revenue, string Expenses, string Difference);

/// <summary>Row for the top-customers list in the reports view.</summary>
public sealed record ReportCustomerRow(string Customer, string Net, string Share);
