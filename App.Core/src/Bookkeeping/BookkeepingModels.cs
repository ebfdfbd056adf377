/*
 * Immutable bookkeeping records: revenue and expense lines compute gross as net plus tax, while
 * invoice and expense book rows carry net and tax as separate columns per rate.
 */
namespace App.Core.Bookkeeping;

public sealed record RevenueLine(string Label, decimal Net, decimal Tax)
{
    public decimal Gross => Net + Tax;
}

public sealed record ExpenseLine(string Category, decimal Net, decimal Tax)
{
    public decimal Gross => Net + Tax;
}

/// <summary>
/// Unlike the line records, Gross here is stored as given and is not checked against the net and
/// tax columns.
/// </summary>
public sealed record InvoiceBookRow(
    string Number,
    DateOnly Date,
    string Customer,
    string Kind,
    string TaxCase,
    decimal Net19,
    decimal Tax19,
    decimal Net7,
    decimal Tax7,
    decimal NetWithoutTax,
    decimal Gross,
    bool IsLate);

public sealed record ExpenseBookRow(
    DateOnly Date,
    string Supplier,
    string Number,
    string Category,
    string Account,
    decimal Net19,
    decimal Tax19,
    decimal Net7,
    decimal Tax7,
    decimal NetWithoutTax,
    decimal Gross,
    DateOnly? PaidOn,
    string File,
    bool IsLate);
