/*
 * Lists the time spans that a report can cover.
 */
namespace App.Core.Reports;

public enum ReportPeriod { Last12Months, ThisYear, LastYear, ThisQuarter }
