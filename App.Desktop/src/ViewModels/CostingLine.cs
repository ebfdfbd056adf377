namespace App.Desktop.ViewModels;

/// <summary>A costing-breakdown row — cost / sales, the margin and the markup are
/// pre-formatted for display.</summary>
public sealed record CostingLine(string Label, string Cost, string Sales, string Margin, string Markup);
