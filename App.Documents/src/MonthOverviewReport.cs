/*
 * Renders a month overview as a landscape A4 PDF from already computed month data and summary
 * values. Compose builds one page template whose header, footer and content flow onto as many
 * pages as needed. The content stacks sections in a fixed order: revenue, expenses, open items on
 * the last day, then invoice and receipt lists, with late rows split off. Every section goes
 * through the shared Section heading and Table helpers. Table also picks each column's alignment
 * from the total row.
 */
using App.Core.Bookkeeping;
using App.Core.Payments;
using App.Core.Resources;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace App.Documents;

/// <summary>
/// Monatsübersicht als Multiseiten-PDF – Umsatz, Ausgaben, OP-Liste vom Stichtag,
/// dazu Rechnungs- und Belegliste im Berichtszeitraum, verspätete getrennt.
/// </summary>
internal sealed class MonthOverviewReport(MonthData data, MonthSummary summary) : IDocument
{
    /// <summary>
    /// Uses the same formatted title as the page header, so the PDF title property matches the
    /// visible heading.
    /// </summary>
    public DocumentMetadata GetMetadata() => new()
    {
        Title = Fmt.Format(DocumentTexts.Month_Title, data.Label),
        Author = data.Company.Name
    };

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            // Landscape gives room for the seven-column lists further down.
            page.Size(PageSizes.A4.Landscape());
            page.Margin(15, Unit.Millimetre);
            page.DefaultTextStyle(t => t.FontFamily(TemplateStyle.Font).FontSize(8.5f).FontColor(TemplateStyle.TextColor));

            page.Header().PaddingBottom(8).Row(row =>
            {
                row.RelativeItem().Column(column =>
                {
                    column.Item().Text(Fmt.Format(DocumentTexts.Month_Title, data.Label)).FontSize(16).Bold();
                    column.Item().Text(data.Company.Name);
                });
                // The disclaimer appears both here and in the footer, so it shows on every page.
                row.ConstantItem(80, Unit.Millimetre).AlignRight().Text(DocumentTexts.Month_Disclaimer)
                    .FontSize(8).Italic().FontColor(TemplateStyle.MutedColor);
            });

            page.Content().Column(col =>
            {
                col.Spacing(10);

                col.Item().Element(c => Section(c, DocumentTexts.Month_Section_Revenue));
                // The total row comes from the summary's own totals rather than summing the listed
                // rows.
                col.Item().Element(c => Table(c,
                    [DocumentTexts.Month_Col_TaxCase, DocumentTexts.Month_Col_Net, DocumentTexts.Month_Col_Tax, DocumentTexts.Month_Col_Gross],
                    [3, 1, 1, 1],
                    summary.Revenue.Select(r => new[] { r.Label, Fmt.Money(r.Net), Fmt.Money(r.Tax), Fmt.Money(r.Gross) }),
                    [DocumentTexts.Month_Total, Fmt.Money(summary.RevenueNet), Fmt.Money(summary.RevenueTax), Fmt.Money(summary.RevenueGross)]));
                // The reverse-charge note is printed for any nonzero amount, negative included,
                // and left out when it is exactly zero.
                if (summary.ReverseChargeNet != 0)
                    col.Item().Text(Fmt.Format(DocumentTexts.Month_ReverseChargeNote, Fmt.Money(summary.ReverseChargeNet)));

                col.Item().Element(c => Section(c, DocumentTexts.Month_Section_Expenses));
                col.Item().Element(c => Table(c,
                    [DocumentTexts.Month_Col_Category, DocumentTexts.Month_Col_Net, DocumentTexts.Month_Col_InputTax, DocumentTexts.Month_Col_Gross],
                    [3, 1, 1, 1],
                    summary.Expenses.Select(e => new[] { e.Category, Fmt.Money(e.Net), Fmt.Money(e.Tax), Fmt.Money(e.Gross) }),
                    [DocumentTexts.Month_Total, Fmt.Money(summary.ExpenseNet), Fmt.Money(summary.InputTax), Fmt.Money(summary.ExpenseGross)]));

                // Here only the open column's total comes from summary.OpenTotal, while the gross
                // and settled totals are summed from the listed rows.
                col.Item().Element(c => Section(c, Fmt.Format(DocumentTexts.Month_Section_OpenItems, Fmt.Date(data.LastDay))));
                col.Item().Element(c => Table(c,
                    [DocumentTexts.Report_Col_Number, DocumentTexts.Report_Col_Customer, DocumentTexts.Report_Col_Date, DocumentTexts.Report_Col_Due,
                        DocumentTexts.Report_Col_Gross, DocumentTexts.Report_Col_Paid, DocumentTexts.Report_Col_Open],
                    [1.3f, 3, 1, 1, 1, 1, 1],
                    summary.OpenItems.Select(o => new[] { o.Number, o.Customer, Fmt.Date(o.Date), Fmt.Date(o.DueDate), Fmt.Money(o.Gross), Fmt.Money(o.Settled), Fmt.Money(o.Open) }),
                    [DocumentTexts.Month_Total, "", "", "", Fmt.Money(summary.OpenItems.Sum(o => o.Gross)), Fmt.Money(summary.OpenItems.Sum(o => o.Settled)), Fmt.Money(summary.OpenTotal)]));

                InvoiceList(col, DocumentTexts.Month_Section_Invoices, summary.InvoiceRows.Where(r => !r.IsLate).ToList());
                ExpenseList(col, DocumentTexts.Month_Section_Receipts, summary.ExpenseRows.Where(r => !r.IsLate).ToList());

                // Whether the late block appears depends on data.HasLateItems, not on the filtered
                // rows. If the flag is set but a filtered list is empty, that table prints the
                // "none" text instead.
                if (data.HasLateItems)
                {
                    col.Item().PaddingTop(6).Text(DocumentTexts.Month_Section_Late).FontSize(12).Bold();
                    InvoiceList(col, DocumentTexts.Month_Section_Invoices, summary.InvoiceRows.Where(r => r.IsLate).ToList());
                    ExpenseList(col, DocumentTexts.Month_Section_Receipts, summary.ExpenseRows.Where(r => r.IsLate).ToList());
                }
            });

            page.Footer().Row(row =>
            {
                row.RelativeItem().Text(DocumentTexts.Month_Disclaimer).FontSize(7).FontColor(TemplateStyle.MutedColor);
                // Renders as, for example, "3 / 7", with the total page count filled in after
                // layout.
                row.ConstantItem(30, Unit.Millimetre).AlignRight().Text(t =>
                {
                    t.CurrentPageNumber();
                    t.Span(" / ");
                    t.TotalPages();
                });
            });
        });
    }

    /// <summary>
    /// Net is the sum of the 19%, 7% and untaxed net amounts, and tax is the sum of the 19% and 7%
    /// amounts. For example, 100 + 50 + 20 gives 170 net, and 19 + 3.5 gives 22.5 tax. Totals are
    /// summed from the passed rows.
    /// </summary>
    private static void InvoiceList(ColumnDescriptor col, string title, IReadOnlyList<InvoiceBookRow> rows)
    {
        col.Item().Element(c => Section(c, title));
        col.Item().Element(c => Table(c,
            [DocumentTexts.Report_Col_Number, DocumentTexts.Report_Col_Date, DocumentTexts.Report_Col_Customer, DocumentTexts.Month_Col_Type,
                DocumentTexts.Month_Col_Net, DocumentTexts.Month_Col_Tax, DocumentTexts.Month_Col_Gross],
            [1.3f, 0.9f, 3, 1.6f, 1, 1, 1],
            rows.Select(r => new[] { r.Number, Fmt.Date(r.Date), r.Customer, r.Kind, Fmt.Money(r.Net19 + r.Net7 + r.NetWithoutTax), Fmt.Money(r.Tax19 + r.Tax7), Fmt.Money(r.Gross) }),
            [DocumentTexts.Month_Total, "", "", "", Fmt.Money(rows.Sum(r => r.Net19 + r.Net7 + r.NetWithoutTax)), Fmt.Money(rows.Sum(r => r.Tax19 + r.Tax7)), Fmt.Money(rows.Sum(r => r.Gross))]));
    }

    /// <summary>
    /// A missing receipt number is shown as an empty cell, so the row keeps its seven cells.
    /// </summary>
    private static void ExpenseList(ColumnDescriptor col, string title, IReadOnlyList<ExpenseBookRow> rows)
    {
        col.Item().Element(c => Section(c, title));
        col.Item().Element(c => Table(c,
            [DocumentTexts.Report_Col_Date, DocumentTexts.Month_Col_Supplier, DocumentTexts.Month_Col_ReceiptNumber, DocumentTexts.Month_Col_Category,
                DocumentTexts.Month_Col_Net, DocumentTexts.Month_Col_InputTax, DocumentTexts.Month_Col_Gross],
            [0.9f, 2.5f, 1.3f, 1.6f, 1, 1, 1],
            rows.Select(r => new[] { Fmt.Date(r.Date), r.Supplier, r.Number ?? "", r.Category, Fmt.Money(r.Net19 + r.Net7 + r.NetWithoutTax), Fmt.Money(r.Tax19 + r.Tax7), Fmt.Money(r.Gross) }),
            [DocumentTexts.Month_Total, "", "", "", Fmt.Money(rows.Sum(r => r.Net19 + r.Net7 + r.NetWithoutTax)), Fmt.Money(rows.Sum(r => r.Tax19 + r.Tax7)), Fmt.Money(rows.Sum(r => r.Gross))]));
    }

    private static void Section(IContainer container, string title)
        => container.PaddingTop(4).Text(title).FontSize(11).Bold();

    /// <summary>
    /// Schlichte Liste: Kopfzeile fett, Trennlinien, Summenzeile.
    /// Spaltenbreiten sind Anteile; beträgliche Spalten rechtsbündig.
    /// </summary>
    private static void Table(IContainer container, string[] headers, float[] widths, IEnumerable<string[]> rows, string[] total)
    {
        // The rows are materialised once so they can be counted and then iterated without running
        // the query again.
        var rowList = rows.ToList();
        // An empty list prints only the muted "none" text, with no header or total row.
        if (rowList.Count == 0)
        {
            container.Text(DocumentTexts.Month_None).FontColor(TemplateStyle.MutedColor);
            return;
        }

        // A column is right-aligned when its total cell ends with the euro sign. For example, a
        // total of [label, "", "", "", "x €", "y €", "z €"] gives left, left, left, left, right,
        // right, right. Headers and every row must therefore have no more cells than total.
        var right = total.Select(t => t.EndsWith('€')).ToArray();
        container.Table(table =>
        {
            table.ColumnsDefinition(c =>
            {
                // Widths are shares of the available width. For example, [3, 1, 1, 1] gives the
                // first column 3/6, which is half the width.
                foreach (var width in widths) c.RelativeColumn(width);
            });

            // The header row repeats at the top of each page when the table breaks across pages.
            table.Header(h =>
            {
                for (var c = 0; c < headers.Length; c++)
                {
                    var cell = h.Cell().BorderBottom(1).PaddingBottom(2);
                    (right[c] ? cell.AlignRight() : cell).Text(headers[c]).Bold();
                }
            });

            // Cells fill the table left to right and wrap at the column count. A row array with a
            // different length than widths would shift every following cell.
            foreach (var data in rowList)
            {
                for (var c = 0; c < data.Length; c++)
                {
                    var cell = table.Cell().BorderBottom(0.3f).BorderColor(TemplateStyle.LineColor).PaddingVertical(1.5f);
                    (right[c] ? cell.AlignRight() : cell).Text(data[c]);
                }
            }

            // The total row is bold and has no border, separated only by its top padding.
            for (var c = 0; c < total.Length; c++)
            {
                var cell = table.Cell().PaddingTop(3);
                (right[c] ? cell.AlignRight() : cell).Text(total[c]).Bold();
            }
        });
    }
}
