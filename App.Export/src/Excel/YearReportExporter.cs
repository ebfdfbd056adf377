/*
 * Writes a yearly report into a two-sheet Excel workbook and saves it to a file. The first sheet
 * shows a title and note, then each month's income, expenses and difference, followed by a total
 * row. The second sheet lists the top customers with their net amount and share. Both sheets are
 * filled in one pass and saved together at the end.
 */
using App.Core.Bookkeeping;
using ClosedXML.Excel;
using CoreTexts = App.Core.Resources.DocumentTexts;

namespace App.Export.Excel;

/// <summary>YearReportExporter — die Jahresübersicht (Auswertungsseite) als Excel-Arbeitsmappe.</summary>
public static class YearReportExporter
{
    public static void Export(YearReport report, string companyName, string file)
    {
        using var workbook = new XLWorkbook();
        // This culture provides both the title formatting and the month names.
        var culture = MonthSummary.Culture;

        var sheet = workbook.Worksheets.Add(CoreTexts.Report_IncomeExpenses);
        // The company name is appended after a dash to the formatted title with the year.
        sheet.Cell(1, 1).Value = string.Format(culture, CoreTexts.Report_Title, report.Year) + " – " + companyName;
        sheet.Cell(1, 1).Style.Font.Bold = true;
        sheet.Cell(1, 1).Style.Font.FontSize = 14;
        sheet.Cell(2, 1).Value = CoreTexts.Report_IncomeExpensesNote;
        sheet.Cell(2, 1).Style.Font.Italic = true;

        string[] headers =
        {
            CoreTexts.Report_Col_Month, CoreTexts.Report_Income, CoreTexts.Report_Expenses, CoreTexts.Report_Difference
        };

        for (var column = 0; column < headers.Length; column++)
        {
            sheet.Cell(4, column + 1).Value = headers[column];
        }

        sheet.Row(4).Style.Font.Bold = true;

        var row = 5;

        foreach (var figures in report.Months)
        {
            // figures.Month is used as a month number, and GetMonthName turns it into the month's
            // name in that culture.
            sheet.Cell(row, 1).Value = culture.DateTimeFormat.GetMonthName(figures.Month);
            sheet.Cell(row, 2).Value = figures.RevenueNet;
            sheet.Cell(row, 3).Value = figures.ExpenseNet;
            sheet.Cell(row, 4).Value = figures.Difference;
            row++;
        }

        // The year totals come from the report itself, not from summing the month rows written
        // above.
        sheet.Cell(row, 1).Value = CoreTexts.Month_Total;
        sheet.Cell(row, 2).Value = report.RevenueNet;
        sheet.Cell(row, 3).Value = report.ExpenseNet;
        sheet.Cell(row, 4).Value = report.Difference;
        sheet.Row(row).Style.Font.Bold = true;
        // The money format starts at the first month row 5 and includes the total row.
        sheet.Range(5, 2, row, 4).Style.NumberFormat.Format = "#,##0.00 €";
        // Widths are fitted from the header row 4 through the total row.
        sheet.Columns(1, 4).AdjustToContents(4, row);

        var top = workbook.Worksheets.Add(CoreTexts.Report_TopCustomersSheet);
        top.Cell(1, 1).Value = CoreTexts.Report_TopCustomers;
        top.Cell(1, 1).Style.Font.Bold = true;
        top.Cell(3, 1).Value = CoreTexts.Report_Col_Customer;
        top.Cell(3, 2).Value = CoreTexts.Month_Col_Net;
        top.Cell(3, 3).Value = CoreTexts.Report_Col_Share;
        top.Row(3).Style.Font.Bold = true;

        // row is reused for the second sheet, whose data starts under its header in row 3.
        row = 4;

        foreach (var customer in report.TopCustomers)
        {
            top.Cell(row, 1).Value = customer.Customer;
            top.Cell(row, 2).Value = customer.Net;
            top.Cell(row, 3).Value = customer.Share;
            row++;
        }

        top.Range(4, 2, Math.Max(4, row), 2).Style.NumberFormat.Format = "#,##0.00 €";
        // Excel's percent format multiplies by 100, so a Share of 0.25 displays as 25.0 %.
        top.Range(4, 3, Math.Max(4, row), 3).Style.NumberFormat.Format = "0.0 %";
        top.Columns(1, 3).AdjustToContents();

        workbook.SaveAs(file);
    }
}
