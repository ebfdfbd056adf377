/*
 * Produces the monthly bookkeeping report as PDF bytes by setting QuestPDF's global options, then
 * generating a report from the month's data and summary.
 */
using App.Core.Bookkeeping;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;

namespace App.Documents;

/// <summary>
/// QuestPDF-based monthly bookkeeping report.
/// </summary>
public sealed class MonthOverviewRenderer : IMonthOverviewRenderer
{
    public byte[] Render(MonthData data, MonthSummary summary)
    {
        // These QuestPDF settings are process-wide statics, so they must be set before GeneratePdf
        // runs.
        QuestPDF.Settings.License = LicenseType.Professional;
        QuestPDF.Settings.UseSystemFonts = false;

        return new MonthOverviewReport(data, summary).GeneratePdf();
    }
}
