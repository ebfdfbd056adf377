/*
 * Records a monthly package handover to a recipient with the document and expense ids it covered.
 */
using System;
using System.Collections.Generic;

namespace App.Core.Domain;

public sealed class MonthClosing : Entity
{
    public int Year { get; set; }
    public int Month { get; set; }
    public string Recipient { get; set; } = "";
    public DateTime TransmittedAt { get; set; }
    public string PackageFileName { get; set; } = "";
    public string PackageSha256 { get; set; } = "";
    public List<Guid> DocumentIds { get; set; } = new();
    public List<Guid> ExpenseIds { get; set; } = new();

    public DateOnly FirstDay => new(Year, Month, 1);
    /// <summary>
    /// Steps from the first of the next month back one day, so a leap-year February ends on the
    /// 29th.
    /// </summary>
    public DateOnly LastDay => new DateOnly(Year, Month, 1).AddMonths(1).AddDays(-1);
}
