namespace App.Core.EInvoicing;

/// <summary>One line of a received invoice.</summary>
public sealed record ReceivedLine(string Position, string Name, string? Description, decimal Quantity,
    string? UnitCode, decimal NetUnitPrice, decimal LineTotal, decimal VatRate, string Category);

/// <summary>One entry of the tax breakdown of a received invoice.</summary>
public sealed record ReceivedTax(string Category, decimal Rate, decimal Basis, decimal Tax, string? ExemptionReason);

/// <summary>A file that is no e-invoice, or one that can't be read.</summary>
public sealed class EInvoiceReadException : Exception
{
    public EInvoiceReadException(string message) : base(message) { }

    public EInvoiceReadException(string message, Exception innerException) : base(message, innerException) { }
}
