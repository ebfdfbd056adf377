namespace App.Desktop.ViewModels;

/// <summary>A label with its value, one row of a details list.</summary>
public sealed record LabeledValue(string Label, string Value);

/// <summary>One line of a received e-invoice, formatted for display.</summary>
public sealed record ReceivedLineRow(string Position, string Name, string? Description, string Quantity,
    string UnitPrice, string Vat, string Total);
