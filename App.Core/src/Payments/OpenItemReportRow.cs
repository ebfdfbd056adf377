using App.Core.Domain;

namespace App.Core.Payments;

/// <summary>
/// One row of the Open-Item Report, one per receivable document still open:
/// number, customer, date, due date, gross, settled, open amount, how many days
/// overdue, and the last reminder sent.
/// </summary>
public sealed record OpenItemReportRow(
    string Number,
    string Customer,
    DateOnly Date,
    DateOnly DueDate,
    decimal Gross,
    decimal Settled,
    decimal Open,
    int DaysOverdue,
    string LastReminder);
