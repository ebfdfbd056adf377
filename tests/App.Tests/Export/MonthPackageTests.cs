/*
 * Tests how a monthly bookkeeping package is built from export data plus PDFs in an archive
 * folder, and how it is written as one zip or split into parts. Create places two PDFs under a
 * year folder, passes their paths relative to the archive root to ExportData.Month, and supplies a
 * renderer that returns fixed bytes for the overview. The temporary archive folder is removed in
 * Dispose.
 */
using System.IO.Compression;
using System.Text;
using App.Core.Bookkeeping;
using App.Export.Package;

namespace App.Tests.Export;

public class MonthPackageTests : IDisposable
{
    private readonly string _archive = Directory.CreateTempSubdirectory("export-archive").FullName;

    public void Dispose() => Directory.Delete(_archive, true);

    /// <summary>
    /// Returns constant bytes, so the overview entry exists without a real rendering.
    /// </summary>
    private sealed class Overview : IMonthOverviewRenderer
    {
        public byte[] Render(MonthData data, MonthSummary summary) => Encoding.ASCII.GetBytes("%PDF-1.7");
    }

    private MonthPackage Create()
    {
        Directory.CreateDirectory(Path.Combine(_archive, "2024"));
        File.WriteAllText(Path.Combine(_archive, "2024", "RE-2024-001.pdf"), "%PDF-1.7 invoice");
        File.WriteAllText(Path.Combine(_archive, "2024", "beleg.pdf"), "%PDF-1.7 receipt");
        return MonthPackage.Create(ExportData.Month("2024/RE-2024-001.pdf", "2024/beleg.pdf"), new DatevSettings(), _archive,
            new Overview(), true, new DateTime(2024, 4, 2, 9, 0, 0));
    }

    [Fact]
    public void WriteZip_HoldsBookingBatchesBooksAndDocuments()
    {
        var package = Create();
        // The "out" subfolder does not exist yet, so WriteZip has to create it.
        var file = Path.Combine(_archive, "out", package.FileName);
        package.WriteZip(file);

        using var zip = ZipFile.OpenRead(file);
        // The name carries the month of the data, not the month of the creation time passed to
        // Create.
        Assert.Equal("Buchhaltung_2024-03_Muster_Bau_GmbH.zip", package.FileName);
        // The entries are sorted because the order inside the zip is not checked. Invoices and
        // receipts go into their own folders, while the booking batches, books and overview sit at
        // the root.
        Assert.Equal(
            ["Ausgangsrechnungen/RE-2024-001.pdf", "EXTF_Buchungsstapel_Ausgang_2024-03.csv", "EXTF_Buchungsstapel_Eingang_2024-03.csv",
             "EXTF_Buchungsstapel_Zahlungen_2024-03.csv", "Eingangsbelege/beleg.pdf", "Monatsuebersicht_2024-03.pdf",
             "Rechnungsausgangsbuch_2024-03.xlsx", "Rechnungseingangsbuch_2024-03.xlsx"],
            zip.Entries.Select(e => e.FullName).Order(StringComparer.Ordinal));
        using var reader = new StreamReader(zip.GetEntry("EXTF_Buchungsstapel_Ausgang_2024-03.csv")!.Open());
        // The outgoing booking line has to hold the amount in German notation, the debit mark and
        // the currency, followed by the account fields.
        Assert.Contains("119,00;\"S\";\"EUR\";;;;10001;8400;", reader.ReadToEnd());
    }

    [Fact]
    public void WriteParts_SplitsAtTheLimitWithTheOverviewFirst()
    {
        var package = Create();
        // A limit of 1 puts each entry into its own part, so the number of parts equals the number
        // of entries.
        var parts = package.WriteParts(Path.Combine(_archive, "teile"), 1);

        Assert.Equal(package.Entries.Count, parts.Count);
        Assert.EndsWith($"_Teil1von{parts.Count}.zip", parts[0]);
        using var first = ZipFile.OpenRead(parts[0]);
        // The overview comes first, so it fills the first part alone.
        Assert.Equal("Monatsuebersicht_2024-03.pdf", Assert.Single(first.Entries).FullName);
    }

    /// <summary>
    /// A referenced file that is missing from the archive makes Create throw before anything is
    /// written.
    /// </summary>
    [Fact]
    public void Create_WithMissingArchiveFile_Fails()
        => Assert.Throws<FileNotFoundException>(() => MonthPackage.Create(ExportData.Month("fehlt.pdf"), new DatevSettings(), _archive,
            new Overview(), false, DateTime.Now));
}
