/*
 * Writes open receivables into a single Excel sheet and saves it to a file. Row 1 holds the
 * headers and each report row follows from row 2, with overdue rows coloured dark red. A bold
 * total row labelled with the given date closes the list, and formatting and saving follow.
 */
using System.Globalization;
using App.Core.Documents;
using App.Core.Payments;
using App.Core.Resources;
using ClosedXML.Excel;

namespace App.Export.Excel;

/// <summary>OpenItemsExporter — die offenen Posten als Excel-Arbeitsmappe.</summary>
public static class OpenItemsExporter
{
    private static readonly CultureInfo Culture = DocumentPlaceholders.DocumentCulture;

    public static void Export(IReadOnlyList<OpenItemReportRow> rows, DateOnly date, string file)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(DocumentTexts.Report_OpenItems_Sheet);

        string[] headers =
        {
            DocumentTexts.Report_Col_Number, DocumentTexts.Report_Col_Customer, DocumentTexts.Report_Col_Date,
            DocumentTexts.Report_Col_Due, DocumentTexts.Report_Col_Gross, DocumentTexts.Report_Col_Paid,
            DocumentTexts.Report_Col_Open, DocumentTexts.Report_Col_DaysOverdue,
            DocumentTexts.Report_Col_Reminder
        };

        for (var column = 0; column < headers.Length; column++)
        {
            sheet.Cell(1, column + 1).Value = headers[column];
        }

        var row = 2;

        foreach (var item in rows)
        {
            sheet.Cell(row, 1).Value = item.Number;
            sheet.Cell(row, 2).Value = item.Customer;
            sheet.Cell(row, 3).Value = item.Date.ToDateTime(TimeOnly.MinValue);
            sheet.Cell(row, 4).Value = item.DueDate.ToDateTime(TimeOnly.MinValue);
            sheet.Cell(row, 5).Value = item.Gross;
            sheet.Cell(row, 6).Value = item.Settled;
            sheet.Cell(row, 7).Value = item.Open;
            sheet.Cell(row, 8).Value = item.DaysOverdue;
            sheet.Cell(row, 9).Value = item.LastReminder ?? "";

            // Only a positive day count marks a row as overdue; zero or a negative count leaves it
            // unstyled.
            if (item.DaysOverdue > 0)
            {
                sheet.Range(row, 1, row, 9).Style.Font.FontColor = XLColor.DarkRed;
            }

            row++;
        }

        // The total row sits directly below the last item, or on row 2 when rows is empty; its
        // label embeds date as day.month.year in the document culture.
        sheet.Cell(row, 1).Value = string.Format(Culture, DocumentTexts.Report_Total, date.ToString("dd.MM.yyyy", Culture));
        // Totals are summed from the input rows rather than read back from the sheet; days overdue
        // and reminder are not totalled.
        sheet.Cell(row, 5).Value = rows.Sum(r => r.Gross);
        sheet.Cell(row, 6).Value = rows.Sum(r => r.Settled);
        sheet.Cell(row, 7).Value = rows.Sum(r => r.Open);
        sheet.Row(row).Style.Font.Bold = true;

        sheet.Column(1).Style.NumberFormat.Format = "@";
        // The date and money ranges extend to the total row so its amounts share the money format.
        sheet.Range(2, 3, row, 4).Style.NumberFormat.Format = "dd.mm.yyyy";
        sheet.Range(2, 5, row, 7).Style.NumberFormat.Format = "#,##0.00 €";
        sheet.Row(1).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(1);
        // Widths are fitted over at most the first 500 rows.
        sheet.Columns().AdjustToContents(1, Math.Min(row, 500));
        workbook.SaveAs(file);
    }
}
