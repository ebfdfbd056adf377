/*
 * Prints pre-rendered PNG page images by showing the system print dialog, building an in-memory
 * FixedDocument of A4 pages and handing its paginator to the chosen printer.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Desktop.Services;

/// <summary>
/// Druckt Seitenbilder über den Windows-Druckdialog auf A4-Seiten,
/// ohne Zuschneiden am Papierrand.
/// </summary>
public static class DocumentPrinter
{
    /// Auflösung zum Drucken.
    public const int Dpi = 200;

    /// <summary>
    /// A4 in device-independent units of 1/96 inch: 210 / 25.4 × 96 ≈ 793.7 wide and 297 / 25.4 ×
    /// 96 ≈ 1122.5 high.
    /// </summary>
    private static readonly Size A4 = new(210.0 / 25.4 * 96, 297.0 / 25.4 * 96);

    /// <returns>Ob gedruckt wurde (false bei Abbruch im Druckdialog).</returns>
    public static bool Print(IReadOnlyList<byte[]> pngPages, string jobName)
    {
        var dialog = new PrintDialog { UserPageRangeEnabled = true };
        if (dialog.ShowDialog() != true) return false;

        var document = new FixedDocument();
        document.DocumentPaginator.PageSize = A4;
        // Defaults to every page; a user range replaces both 1-based bounds.
        int firstPage = 1, lastPage = pngPages.Count;
        if (dialog.PageRangeSelection == PageRangeSelection.UserPages)
        {
            firstPage = dialog.PageRange.PageFrom;
            lastPage = dialog.PageRange.PageTo;
        }
        var pageNumber = 0;
        foreach (var png in pngPages)
        {
            // The pre-increment yields the 1-based page number before the check, e.g. range 2–3
            // over four images keeps only the second and third.
            if (++pageNumber < firstPage || pageNumber > lastPage) continue;
            var image = new BitmapImage();
            using (var stream = new MemoryStream(png))
            {
                image.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the bitmap no longer needs the
                // stream after the using block disposes it.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }
            image.Freeze();

            var page = new FixedPage { Width = A4.Width, Height = A4.Height, Background = Brushes.White };
            // Uniform stretch fits the image inside the page without cropping, leaving white
            // margins when aspect ratios differ.
            page.Children.Add(new System.Windows.Controls.Image
            {
                Source = image,
                Width = A4.Width,
                Height = A4.Height,
                Stretch = Stretch.Uniform,
            });
            document.Pages.Add(new PageContent { Child = page });
        }

        // Returns true once the job is handed to the printer, even if the range excluded every
        // image.
        dialog.PrintDocument(document.DocumentPaginator, jobName);
        return true;
    }
}
