/*
 * Builds a month's export zip from archived documents, tax booking batches and generated books. It
 * writes the result either as one file or as size-limited parts. Create gathers each entry as a
 * path, a size and a content delegate. Archive files are checked and sized at once but read only
 * when a zip is written. WriteZip and WriteParts use the finished Entries list and do not change
 * it.
 */
using System.IO.Compression;
using App.Core.Bookkeeping;
using App.Export.Datev;
using App.Export.Excel;

namespace App.Export.Package;

/// <summary>
/// Collects a month's documents, books, overview and tax booking batches into one zip package.
/// </summary>
public sealed class MonthPackage
{
    public const string OutgoingFolder = "Ausgangsrechnungen";
    public const string ReceiptsFolder = "Eingangsbelege";
    public const string LateFolder = "Nachtraege";
    public const long MailLimitBytes = 20 * 1024 * 1024;

    private MonthPackage(string fileName, IReadOnlyList<PackageEntry> entries)
    {
        FileName = fileName;
        Entries = entries;
    }

    public string FileName { get; }
    public IReadOnlyList<PackageEntry> Entries { get; }
    public long TotalSize => Entries.Sum(e => e.Size);

    /// <summary>
    /// Throws FileNotFoundException for a missing archive file before anything is written. A null
    /// file name is skipped, e.g. an invoice without XML.
    /// </summary>
    public static MonthPackage Create(MonthData data, DatevSettings datev, string archiveRoot,
        IMonthOverviewRenderer overview, bool withDatev, DateTime now)
    {
        var entries = new List<PackageEntry>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void AddFile(string folder, string? relative)
        {
            if (relative is null) return;
            var full = Path.Combine(archiveRoot, relative);
            if (!File.Exists(full)) throw new FileNotFoundException("Archive file missing", full);
            // Unique makes each path distinct without regard to case; the size comes from the file
            // at creation time.
            entries.Add(new PackageEntry(Unique(names, folder + "/" + Path.GetFileName(full)), new FileInfo(full).Length, () => File.ReadAllBytes(full)));
        }

        void AddBytes(string path, byte[] content)
            => entries.Add(new PackageEntry(Unique(names, path), content.Length, () => content));

        // Late invoices and receipts go under the late folder, e.g. Nachtraege/Ausgangsrechnungen.
        // Invoices are sorted by number in ordinal order, receipts by date.
        foreach (var invoice in data.Invoices.OrderBy(i => i.Document.Number, StringComparer.Ordinal))
        {
            var folder = invoice.IsLate ? LateFolder + "/" + OutgoingFolder : OutgoingFolder;
            AddFile(folder, invoice.Document.PdfFileName);
            AddFile(folder, invoice.Document.XmlFileName);
        }

        foreach (var expense in data.Expenses.OrderBy(e => e.Expense.Date))
            AddFile(expense.IsLate ? LateFolder + "/" + ReceiptsFolder : ReceiptsFolder, expense.Expense.FileName);

        if (withDatev)
        {
            // The outgoing and incoming batches always get a file for the package month, even when
            // empty. The payment batch appears only for months that have payment bookings.
            var bookings = MonthBookings.Build(data, datev).Bookings;
            AddDatev(data, bookings.Where(b => b.Source == BookingSource.Invoice), "Ausgang",
                App.Core.Resources.DocumentTexts.Datev_BatchOutgoing, now, AddBytes, alwaysInFirst: true);
            AddDatev(data, bookings.Where(b => b.Source == BookingSource.Expense), "Eingang",
                App.Core.Resources.DocumentTexts.Datev_BatchIncoming, now, AddBytes, alwaysInFirst: true);
            AddDatev(data, bookings.Where(b => b.Source == BookingSource.Payment), "Zahlungen",
                App.Core.Resources.DocumentTexts.Datev_BatchPayments, now, AddBytes, alwaysInFirst: false);
        }

        var summary = MonthSummary.Create(data, data.Company.ChartOfAccounts);
        AddBytes($"Rechnungsausgangsbuch_{data.Period}.xlsx", MonthBooksExporter.Outgoing(summary, data));
        AddBytes($"Rechnungseingangsbuch_{data.Period}.xlsx", MonthBooksExporter.Incoming(summary, data));
        AddBytes($"Monatsuebersicht_{data.Period}.pdf", overview.Render(data, summary));

        var fileName = $"Buchhaltung_{data.Period}_{SafeName(data.Company.Name)}.zip";
        return new MonthPackage(fileName, entries);
    }

    /// <summary>One csv per booking month. Months other than the package's month go to the late folder;
    /// with alwaysInFirst the package's month gets a file even when nothing was posted.</summary>
    private static void AddDatev(MonthData data, IEnumerable<Booking> bookings, string kind, string description,
        DateTime now, Action<string, byte[]> add, bool alwaysInFirst)
    {
        // Bookings are grouped by the first day of their month. A group for another month, such as
        // a booking in the previous month, goes into the late folder under its own period.
        var byDay = bookings.GroupBy(b => new DateOnly(b.Date.Year, b.Date.Month, 1))
            .ToDictionary(g => g.Key, g => g.ToList());
        if (alwaysInFirst && !byDay.ContainsKey(data.FirstDay)) byDay[data.FirstDay] = [];
        foreach (var (day, items) in byDay.OrderBy(p => p.Key))
        {
            var period = $"{day.Year:0000}-{day.Month:00}";
            var first = DatevWriter.FiscalYearStart(day, data.Company.FiscalYearStartMonth);
            // The header spans the whole booking month: from its first day to the day before the
            // next month begins.
            var header = new DatevHeader(data.Company.DatevAdvisorNumber ?? "", data.Company.DatevClientNumber ?? "",
                first, data.Company.AccountLength, day, day.AddMonths(1).AddDays(-1),
                string.Format(MonthSummary.Culture, description, period),
                data.Company.ChartOfAccounts, now);
            var file = $"EXTF_Buchungsstapel_{kind}_{period}.csv";
            add(day == data.FirstDay ? file : LateFolder + "/" + file,
                DatevWriter.Write(header, items.OrderBy(b => b.Date).ThenBy(b => b.DocumentField1, StringComparer.Ordinal)));
        }
    }

    /// <summary>Writes all entries into a single zip.</summary>
    public void WriteZip(string file) => WriteZip(file, Entries);

    /// <summary>Splits the package into parts filled close to the mail limit: the overview and books
    /// first, then the tax booking batches, the document folders last.</summary>
    public IReadOnlyList<string> WriteParts(string folder, long maxBytes = MailLimitBytes)
    {
        var parts = new List<List<PackageEntry>>();
        var current = new List<PackageEntry>();
        long size = 0;
        // Sort keys are: root PDFs 0, root spreadsheets 1, other root files such as this month's
        // csv batches 2, and any path with a folder 3, late batches included. OrderBy is stable,
        // so Create's order holds within each group.
        foreach (var entry in Entries.OrderBy(e => e.Path.Contains('/') ? 3 : e.Path.EndsWith(".pdf", StringComparison.Ordinal) ? 0
            : e.Path.EndsWith(".xlsx", StringComparison.Ordinal) ? 1 : 2))
        {
            // A new part starts when the next entry would push the running size past maxBytes. An
            // entry larger than maxBytes still gets its own part. With 20 MiB, entries of 12, 9
            // and 5 MiB give parts of 12 and 14 MiB.
            if (current.Count > 0 && size + entry.Size > maxBytes)
            {
                parts.Add(current);
                current = [];
                size = 0;
            }
            current.Add(entry);
            size += entry.Size;
        }
        if (current.Count > 0) parts.Add(current);

        var baseName = Path.GetFileNameWithoutExtension(FileName);
        var result = new List<string>();
        for (var i = 0; i < parts.Count; i++)
        {
            // A single part keeps the package name; with several parts the names read like
            // _Teil2von3.zip.
            var file = Path.Combine(folder, parts.Count == 1 ? FileName : $"{baseName}_Teil{i + 1}von{parts.Count}.zip");
            WriteZip(file, parts[i]);
            result.Add(file);
        }
        return result;
    }

    private static void WriteZip(string file, IEnumerable<PackageEntry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        // The zip is written to a .tmp file and then moved over the target, so an exception during
        // writing leaves an existing file of that name untouched.
        var temp = file + ".tmp";
        using (var stream = File.Create(temp))
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            foreach (var entry in entries)
            {
                using var target = zip.CreateEntry(entry.Path, CompressionLevel.Optimal).Open();
                target.Write(entry.Content());
            }
        File.Move(temp, file, true);
    }

    private static string Unique(HashSet<string> names, string path)
    {
        var candidate = path;
        var counter = 2;
        // A taken path gets _2, _3 and so on before its extension, e.g. a second R-1.pdf becomes
        // R-1_2.pdf.
        while (!names.Add(candidate))
        {
            candidate = $"{Path.ChangeExtension(path, null)}_{counter}{Path.GetExtension(path)}";
            counter++;
        }
        return candidate.Replace('\\', '/');
    }

    public static string SafeName(string name)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Characters that are invalid in file names become spaces. The text is then split at
        // spaces, dots and commas, and the pieces are joined with underscores, so "Alpha Beta,
        // Gamma." gives "Alpha_Beta_Gamma". The result is cut to 40 characters, and "Firma" is
        // used when nothing remains.
        var cleaned = string.Join('_', new string(name.Select(c => invalid.Contains(c) ? ' ' : c).ToArray())
            .Split([' ', '.', ','], StringSplitOptions.RemoveEmptyEntries));
        return cleaned.Length == 0 ? "Firma" : cleaned[..Math.Min(cleaned.Length, 40)];
    }
}
