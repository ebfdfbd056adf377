using App.Core.Domain;

namespace App.Data.Services;

/// <summary>
/// A receipt read from a file, not yet saved.
/// </summary>
/// <param name="Expense">The expense record.</param>
/// <param name="FilePath">Path of the receipt file.</param>
/// <param name="EInvoiceError">Why the file could not be read as an e-invoice.</param>
public sealed record ExpenseDraft(Expense Expense, string? FilePath, string? EInvoiceError);
