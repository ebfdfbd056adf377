/*
 * Pairs a format string with a read-only transaction list; the exception carries only a message.
 */
using App.Core.Payments;

namespace App.Export.Bank;

public sealed record BankStatement(
    string Format,
    IReadOnlyList<BankTransaction> Transactions);

public sealed class BankStatementException : Exception
{
    public BankStatementException(string message) : base(message)
    {
    }
}
