/*
 * Lists five internal row kinds, from plain lines to group subtotals.
 */
namespace App.Documents;

internal enum RowKind
{
    Line,
    Optional,
    Title,
    Text,
    GroupSubtotal,
}
