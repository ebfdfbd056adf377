/*
 * Builds the monthly outgoing and incoming books as Excel workbooks and returns each one as a byte
 * array. Outgoing and Incoming share one layout. Title writes row 1, Header writes row 3 and
 * returns 4 as the first data row, and the loop fills one row per invoice or expense. Totals then
 * writes a sum row directly below, Format applies date and money formats down to that sum row, and
 * Save serialises the workbook to memory. Totals must run after the data rows because it reads the
 * written cells back.
 */
using System.Globalization;
using App.Core.Bookkeeping;
using ClosedXML.Excel;
using CoreTexts = App.Core.Resources.DocumentTexts;

namespace App.Export.Excel;

/// <summary>MonthBooksExporter — die Monatsbücher als Excel-Arbeitsmappen.</summary>
public static class MonthBooksExporter
{
    /// <summary>
    /// Taken from MonthSummary so the title is formatted in the same culture as the summary.
    /// </summary>
    private static readonly CultureInfo Culture = MonthSummary.Culture;

    public static byte[] Outgoing(MonthSummary summary, MonthData data)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(CoreTexts.Month_Sheet_Outgoing);
        Title(sheet, CoreTexts.Month_Sheet_Outgoing, data);

        var headers = new[]
        {
            CoreTexts.Report_Col_Number, CoreTexts.Report_Col_Date, CoreTexts.Report_Col_Customer,
            CoreTexts.Month_Col_Type, CoreTexts.Month_Col_TaxCase, CoreTexts.Month_Col_Net19,
            CoreTexts.Month_Col_Tax19, CoreTexts.Month_Col_Net7, CoreTexts.Month_Col_Tax7,
            CoreTexts.Month_Col_NetWithoutTax, CoreTexts.Month_Col_Gross, CoreTexts.Month_Col_Late
        };

        var row = Header(sheet, headers);
        // Remembered so Totals knows where summing starts; row itself advances past each invoice
        // and ends on the sum row.
        var firstRow = row;

        foreach (var invoice in summary.InvoiceRows)
        {
            sheet.Cell(row, 1).Value = invoice.Number;
            // The DateOnly becomes a midnight DateTime so the cell holds a real date for the date
            // format set in Format.
            sheet.Cell(row, 2).Value = invoice.Date.ToDateTime(TimeOnly.MinValue);
            sheet.Cell(row, 3).Value = invoice.Customer;
            sheet.Cell(row, 4).Value = invoice.Kind;
            sheet.Cell(row, 5).Value = invoice.TaxCase;
            sheet.Cell(row, 6).Value = invoice.Net19;
            sheet.Cell(row, 7).Value = invoice.Tax19;
            sheet.Cell(row, 8).Value = invoice.Net7;
            sheet.Cell(row, 9).Value = invoice.Tax7;
            sheet.Cell(row, 10).Value = invoice.NetWithoutTax;
            sheet.Cell(row, 11).Value = invoice.Gross;
            sheet.Cell(row, 12).Value = invoice.IsLate ? CoreTexts.Month_Yes : "";
            row++;
        }

        // Only columns 6 to 11 (net, tax and gross amounts) are totalled; the text columns and the
        // late flag get no sum.
        Totals(sheet, row, firstRow, 6, 11);
        // Column 2 is the invoice date; 6 to 11 receive the money format.
        Format(sheet, row, headers.Length, new[] { 2 }, 6, 11);
        return Save(workbook);
    }

    public static byte[] Incoming(MonthSummary summary, MonthData data)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.Worksheets.Add(CoreTexts.Month_Sheet_Incoming);
        Title(sheet, CoreTexts.Month_Sheet_Incoming, data);

        var headers = new[]
        {
            CoreTexts.Report_Col_Date, CoreTexts.Month_Col_Supplier, CoreTexts.Month_Col_ReceiptNumber,
            CoreTexts.Month_Col_Category, CoreTexts.Month_Col_Account, CoreTexts.Month_Col_Net19,
            CoreTexts.Month_Col_InputTax19, CoreTexts.Month_Col_Net7, CoreTexts.Month_Col_InputTax7,
            CoreTexts.Month_Col_NetWithoutTax, CoreTexts.Month_Col_Gross, CoreTexts.Month_Col_PaidOn,
            CoreTexts.Month_Col_File, CoreTexts.Month_Col_Late
        };

        var row = Header(sheet, headers);
        var firstRow = row;

        foreach (var expense in summary.ExpenseRows)
        {
            sheet.Cell(row, 1).Value = expense.Date.ToDateTime(TimeOnly.MinValue);
            sheet.Cell(row, 2).Value = expense.Supplier;
            sheet.Cell(row, 3).Value = expense.Number ?? "";
            sheet.Cell(row, 4).Value = expense.Category;
            sheet.Cell(row, 5).Value = expense.Account ?? "";
            sheet.Cell(row, 6).Value = expense.Net19;
            sheet.Cell(row, 7).Value = expense.Tax19;
            sheet.Cell(row, 8).Value = expense.Net7;
            sheet.Cell(row, 9).Value = expense.Tax7;
            sheet.Cell(row, 10).Value = expense.NetWithoutTax;
            sheet.Cell(row, 11).Value = expense.Gross;

            // A missing payment date leaves column 12 blank.
            if (expense.PaidOn is { } paidOn)
            {
                sheet.Cell(row, 12).Value = paidOn.ToDateTime(TimeOnly.MinValue);
            }

            sheet.Cell(row, 13).Value = expense.File ?? "";
            sheet.Cell(row, 14).Value = expense.IsLate ? CoreTexts.Month_Yes : "";
            row++;
        }

        Totals(sheet, row, firstRow, 6, 11);
        // Incoming has two date columns: the receipt date in 1 and the paid-on date in 12.
        Format(sheet, row, headers.Length, new[] { 1, 12 }, 6, 11);
        // Receipt number and account columns are given the text format over the whole column.
        sheet.Column(3).Style.NumberFormat.Format = "@";
        sheet.Column(5).Style.NumberFormat.Format = "@";
        return Save(workbook);
    }

    private static void Title(IXLWorksheet sheet, string title, MonthData data)
    {
        // The title text receives the book name, the data label and the company name as its
        // placeholders, in that order.
        sheet.Cell(1, 1).Value = string.Format(Culture, CoreTexts.Month_Book_Title, title, data.Label, data.Company.Name);
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(1, 1).Style.Font.FontSize = 14;
    }

    /// <summary>
    /// Schreibt die Kopfzeile (Zeile 3), friert sie ein und liefert die erste
    /// Daten-Zeile (4) zurück.
    /// </summary>
    private static int Header(IXLWorksheet sheet, string[] headers)
    {
        for (var i = 0; i < headers.Length; i++)
        {
            sheet.Cell(3, i + 1).Value = headers[i];
        }

        sheet.Row(3).Style.Font.Bold = true;
        sheet.SheetView.FreezeRows(3);
        // Format hard-codes 4 as its first row, so changing this return value means changing
        // Format as well.
        return 4;
    }

    /// <summary>Schreibt die Summenzeile unter die Datenzeilen.</summary>
    private static void Totals(IXLWorksheet sheet, int row, int first, int fromColumn, int toColumn)
    {
        sheet.Cell(row, 1).Value = CoreTexts.Month_Total;

        for (var column = fromColumn; column <= toColumn; column++)
        {
            var total = 0m;

            // Sums the rows between first and the sum row. For example, first 4 and row 6 add rows
            // 4 and 5 into row 6. With no data rows the loop does not run and 0 is written.
            for (var r = first; r < row; r++)
            {
                // Values are read back from the sheet rather than from the summary, so the sum
                // matches what was written above it.
                total += sheet.Cell(r, column).GetValue<decimal>();
            }

            sheet.Cell(row, column).Value = total;
        }

        sheet.Row(row).Style.Font.Bold = true;
    }

    private static void Format(IXLWorksheet sheet, int lastRow, int columns, int[] dateColumns, int moneyFrom, int moneyTo)
    {
        foreach (var column in dateColumns)
        {
            // Ranges run from data row 4 to lastRow, which is the sum row, so the totals share the
            // same formats.
            sheet.Range(4, column, Math.Max(4, lastRow), column).Style.NumberFormat.Format = "dd.mm.yyyy";
        }

        sheet.Range(4, moneyFrom, Math.Max(4, lastRow), moneyTo).Style.NumberFormat.Format = "#,##0.00 €";
        // Widths are fitted from the header row 3 down to the sum row, at most row 500.
        sheet.Columns(1, columns).AdjustToContents(3, Math.Min(lastRow, 500));
    }

    private static byte[] Save(XLWorkbook workbook)
    {
        using var stream = new MemoryStream();
        workbook.SaveAs(stream);
        // ToArray copies the written bytes, so the result stays usable after the stream is
        // disposed.
        return stream.ToArray();
    }
}
