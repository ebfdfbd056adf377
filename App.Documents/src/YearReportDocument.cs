/*
 * Renders a year-end bookkeeping summary as an A4 PDF with QuestPDF. Render sets the library's
 * licence and font settings, then GeneratePdf calls GetMetadata and Compose. Compose builds a
 * header with the year title and company name, a revenue bar chart drawn by Chart, a month table,
 * a top-customers table and a page-number footer. The Header and Row helpers add one cell per text
 * in order, so each call has to pass exactly as many texts as its table has columns.
 */
namespace App.Documents;

using App.Core.Bookkeeping;
using App.Core.Resources;

using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

/// <summary>
/// Year-end report PDF from a <see cref="YearReport"/>: a bar chart of revenue by month, the
/// month table with income and expenses, and the top customers.
/// </summary>
public sealed class YearReportDocument(YearReport report, string companyName) : IDocument
{
    public static byte[] Render(YearReport report, string companyName)
    {
        // These are global QuestPDF settings and are set again on every call before generating.
        // With system fonts turned off, the Lato default font has to be a font registered with the
        // library.
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.UseSystemFonts = false;
        return new YearReportDocument(report, companyName).GeneratePdf();
    }

    public DocumentMetadata GetMetadata() => new() { Title = Fmt.Format(DocumentTexts.Report_Title, report.Year), Author = companyName };

    public void Compose(IDocumentContainer container) => container.Page(page =>
    {
        page.Size(PageSizes.A4);
        page.Margin(18, Unit.Millimetre);
        page.DefaultTextStyle(t => t.FontFamily(TemplateStyle.Font).FontSize(9).FontColor(TemplateStyle.TextColor));

        page.Header().PaddingBottom(10).Column(c =>
        {
            c.Item().Text(Fmt.Format(DocumentTexts.Report_Title, report.Year)).FontSize(16).Bold();
            c.Item().Text(companyName);
        });

        page.Content().Column(col =>
        {
            col.Spacing(10);
            col.Item().Text(DocumentTexts.Report_RevenueByMonth).FontSize(11).Bold();
            // The fixed 55 mm height leaves room below the bars, which reach at most 42 mm, for
            // the month labels.
            col.Item().Height(55, Unit.Millimetre).Element(Chart);

            col.Item().Text(DocumentTexts.Report_IncomeExpenses).FontSize(11).Bold();
            col.Item().Table(table =>
            {
                table.ColumnsDefinition(c =>
                {
                    c.RelativeColumn(2);
                    c.RelativeColumn(1);
                    c.RelativeColumn(1);
                    c.RelativeColumn(1);
                });
                Header(table, DocumentTexts.Report_Col_Month, DocumentTexts.Report_Income, DocumentTexts.Report_Expenses, DocumentTexts.Report_Difference);
                // There is one row per month in report order, then a bold total row. The total row
                // uses the report's own totals rather than summing the rows here.
                foreach (var m in report.Months)
                {
                    Row(table, false, MonthSummary.Culture.DateTimeFormat.GetMonthName(m.Month), Fmt.Money(m.RevenueNet), Fmt.Money(m.ExpenseNet), Fmt.Money(m.Difference));
                }

                Row(table, true, DocumentTexts.Month_Total, Fmt.Money(report.RevenueNet), Fmt.Money(report.ExpenseNet), Fmt.Money(report.Difference));
            });
            col.Item().Text(DocumentTexts.Report_IncomeExpensesNote).Italic().FontColor(TemplateStyle.MutedColor);

            col.Item().Text(DocumentTexts.Report_TopCustomers).FontSize(11).Bold();
            // An empty customer list gets a muted placeholder line instead of a table with only
            // its header.
            if (report.TopCustomers.Count == 0)
            {
                col.Item().Text(DocumentTexts.Month_None).FontColor(TemplateStyle.MutedColor);
            }
            else
            {
                col.Item().Table(table =>
                {
                    table.ColumnsDefinition(c =>
                    {
                        c.RelativeColumn(3);
                        c.RelativeColumn(1);
                        c.RelativeColumn(1);
                    });
                    Header(table, DocumentTexts.Report_Col_Customer, DocumentTexts.Month_Col_Net, DocumentTexts.Report_Col_Share);
                    foreach (var customer in report.TopCustomers)
                    {
                        // Share is a fraction formatted with one decimal in MonthSummary.Culture.
                        // For example, 0.237 becomes 23.7 with that culture's decimal separator,
                        // followed by " %".
                        Row(table, false, customer.Customer, Fmt.Money(customer.Net), (customer.Share * 100).ToString("0.0", MonthSummary.Culture) + " %");
                    }
                });
            }
        });

        page.Footer().AlignRight().Text(text =>
        {
            text.CurrentPageNumber();
            text.Span(" / ");
            text.TotalPages();
        });
    });

    private void Chart(IContainer container)
    {
        // Enumerable.Max throws on an empty sequence, so Months must not be empty. The floor of 1
        // keeps the divisor positive when every month's revenue is zero or negative.
        var max = Math.Max(1m, report.Months.Max(m => m.RevenueNet));
        container.Row(row =>
        {
            foreach (var m in report.Months)
            {
                row.RelativeItem().PaddingHorizontal(2).Column(c =>
                {
                    // Negative revenue is clamped to an empty bar. For example, with max 20000 and
                    // a month of 5000, fraction is 0.25, giving a 31.5 mm spacer above a 10.5 mm
                    // bar.
                    var fraction = (float)(Math.Max(0m, m.RevenueNet) / max);
                    c.Item().Height(42 * (1 - fraction), Unit.Millimetre);
                    // The 0.3 mm minimum keeps a visible sliver for months with no revenue.
                    c.Item().Height(Math.Max(0.3f, 42 * fraction), Unit.Millimetre).Background("#2E6DB4");
                    c.Item().PaddingTop(2).AlignCenter().Text(MonthSummary.Culture.DateTimeFormat.GetAbbreviatedMonthName(m.Month)).FontSize(7);
                });
            }
        });
    }

    private static void Header(TableDescriptor table, params string[] texts)
    {
        for (var i = 0; i < texts.Length; i++)
        {
            // The first column holds labels and stays left-aligned. All later columns hold amounts
            // and are right-aligned.
            var cell = table.Cell().BorderBottom(1).PaddingBottom(2);
            (i == 0 ? cell : cell.AlignRight()).Text(texts[i]).Bold();
        }
    }

    private static void Row(TableDescriptor table, bool bold, params string[] texts)
    {
        for (var i = 0; i < texts.Length; i++)
        {
            // The bold total row has no rule beneath it. Ordinary rows get a thin grey rule.
            var cell = table.Cell().BorderBottom(bold ? 0 : 0.3f).BorderColor(TemplateStyle.LineColor).PaddingVertical(1.5f);
            var text = (i == 0 ? cell : cell.AlignRight()).Text(texts[i]);
            if (bold) text.Bold();
        }
    }
}
