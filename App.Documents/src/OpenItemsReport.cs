/*
 * Builds a landscape A4 PDF listing open customer items with QuestPDF. Render applies library
 * settings and generates the bytes. Compose lays out three parts: a header with the title, company
 * name and reference date; a nine-column table with one line per row plus a totals line; and a
 * page-number footer. Totals are summed from the rows passed in. Rows with a positive overdue
 * count print in dark red.
 */
using App.Core.Domain;
using App.Core.Payments;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Unit = QuestPDF.Infrastructure.Unit;

namespace App.Documents;

/// <summary>PDF list of customer items and their open balance as of the reference date.</summary>
public sealed class OpenItemsReport(IReadOnlyList<OpenItemReportRow> rows, CompanyProfile company, DateOnly date) : IDocument
{
    public static byte[] Render(IReadOnlyList<OpenItemReportRow> rows, CompanyProfile company, DateOnly date)
    {
        // These are static QuestPDF settings, so they are set again on every call and also affect
        // any other document generated later in the process.
        QuestPDF.Settings.License = LicenseType.Community;
        QuestPDF.Settings.UseSystemFonts = false;
        return new OpenItemsReport(rows, company, date).GeneratePdf();
    }

    public DocumentMetadata GetMetadata() => new() { Title = App.Core.Resources.DocumentTexts.Report_OpenItems_Title, Author = company.Name };

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            page.Size(PageSizes.A4.Landscape());
            page.Margin(15, Unit.Millimetre);
            page.DefaultTextStyle(t => t.FontFamily(TemplateStyle.Font).FontSize(9f));

            page.Header().PaddingBottom(6).Row(row =>
            {
                row.RelativeItem().Column(c =>
                {
                    c.Item().Text(App.Core.Resources.DocumentTexts.Report_OpenItems_Title).FontSize(16f).Bold();
                    c.Item().Text(company.Name);
                });
                row.ConstantItem(60, Unit.Millimetre).AlignRight().Text(Fmt.Format(App.Core.Resources.DocumentTexts.Report_AsOf, Fmt.Date(date)));
            });

            page.Content().Table(table =>
            {
                // The fixed columns take 163 mm. A4 landscape is 297 mm wide, and the margins
                // leave 267 mm. The remaining 104 mm splits 3 : 1.5, giving the customer column
                // about 69.3 mm and the reminder column about 34.7 mm.
                table.ColumnsDefinition(c =>
                {
                    c.ConstantColumn(30f, Unit.Millimetre);   // number
                    c.RelativeColumn(3f);                      // customer
                    c.ConstantColumn(20f, Unit.Millimetre); // date
                    c.ConstantColumn(20f, Unit.Millimetre); // due
                    c.ConstantColumn(25f, Unit.Millimetre); // gross
                    c.ConstantColumn(25f, Unit.Millimetre); // settled
                    c.ConstantColumn(25f, Unit.Millimetre); // open
                    c.ConstantColumn(18f, Unit.Millimetre);  // overdue
                    c.RelativeColumn(1.5f);                // reminder
                });

                table.Header(h =>
                {
                    // The amount and overdue headers are right-aligned to match their data cells.
                    // The call order below must follow the column definitions.
                    void HeaderCell(string text, bool right = false)
                    {
                        var cell = h.Cell().BorderBottom(1f).PaddingBottom(2);
                        (right ? cell.AlignRight() : cell).Text(text).Bold();
                    }

                    HeaderCell(App.Core.Resources.DocumentTexts.Report_Col_Number);
                    HeaderCell(App.Core.Resources.DocumentTexts.Report_Col_Customer);
                    HeaderCell(App.Core.Resources.DocumentTexts.Report_Col_Date);
                    HeaderCell(App.Core.Resources.DocumentTexts.Report_Col_Due);
                    HeaderCell(App.Core.Resources.DocumentTexts.Report_Col_Gross, true);
                    HeaderCell(App.Core.Resources.DocumentTexts.Report_Col_Paid, true);
                    HeaderCell(App.Core.Resources.DocumentTexts.Report_Col_Open, true);
                    HeaderCell(App.Core.Resources.DocumentTexts.Report_Col_DaysOverdue, true);
                    HeaderCell(App.Core.Resources.DocumentTexts.Report_Col_Reminder);
                });

                // Cells fill the table left to right. Each row must add exactly nine cells, or
                // every later cell shifts into the wrong column.
                foreach (var row in rows)
                {
                    // The colour is computed per row and captured by the local Cell function, so
                    // all nine cells of an overdue row share it.
                    string color = row.DaysOverdue > 0 ? Colors.Red.Darken3 : TemplateStyle.TextColor;

                    void Cell(string text, bool right = false)
                    {
                        var cell = table.Cell().BorderBottom(0.3f).BorderColor(TemplateStyle.LineColor).PaddingVertical(2);
                        (right ? cell.AlignRight() : cell).Text(text).FontColor(color);
                    }

                    Cell(row.Number); Cell(row.Customer);
                    Cell(Fmt.Date(row.Date)); Cell(Fmt.Date(row.DueDate));
                    Cell(Fmt.Money(row.Gross), true); Cell(Fmt.Money(row.Settled), true);
                    Cell(Fmt.Money(row.Open), true);
                    // A zero or negative value leaves the cell blank. For example, 12 prints as
                    // "12" using invariant formatting, whatever the current culture is.
                    Cell(row.DaysOverdue > 0 ? row.DaysOverdue.ToString(System.Globalization.CultureInfo.InvariantCulture) : "", true);
                    Cell(row.LastReminder ?? "");
                }

                // Totals
                table.Cell().ColumnSpan(4).PaddingTop(4).Text(Fmt.Format(App.Core.Resources.DocumentTexts.Report_Total, Fmt.Date(date))).Bold();
                table.Cell().PaddingTop(4).AlignRight().Text(Fmt.Money(rows.Sum(r => r.Gross))).Bold();
                table.Cell().PaddingTop(4).AlignRight().Text(Fmt.Money(rows.Sum(r => r.Settled))).Bold();
                table.Cell().PaddingTop(4).AlignRight().Text(Fmt.Money(rows.Sum(r => r.Open))).Bold();
                // This empty cell spans overdue and reminder to complete the nine-cell totals
                // line.
                table.Cell().ColumnSpan(2);
            });

            // Prints "current / total" page numbers on every page.
            page.Footer().AlignRight().Text(t =>
            {
                t.CurrentPageNumber();
                t.Span(" / ");
                t.TotalPages();
            });
        });
    }
}
