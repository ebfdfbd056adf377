using System.Globalization;

namespace App.Data.Backup;

/// <summary>
/// Which backups are kept: the newest <see cref="KeepNewest"/>, and beyond those the newest of
/// each month; the archive just written is always kept. Only files named by <see cref="FileNameFor"/>
/// take part.
/// </summary>
public static class BackupRetention
{
    public const int KeepNewest = 10;

    private const string Format = "yyyy-MM-dd_HH-mm-ss";

    public static string FileNameFor(DateTime createdAt) =>
        $"Sicherung_{createdAt.ToString(Format, CultureInfo.InvariantCulture)}.zip";

    public static IReadOnlyList<string> FilesToDelete(IEnumerable<string> files, string? justWritten = null)
    {
        var dated = files
            .Select(f => (File: f, At: ParseDate(Path.GetFileName(f))))
            .Where(x => x.At is not null)
            .OrderByDescending(x => x.At)
            .ToList();

        var keptMonths = new HashSet<(int, int)>();
        var delete = new List<string>();
        for (var i = 0; i < dated.Count; i++)
        {
            var month = (dated[i].At!.Value.Year, dated[i].At!.Value.Month);
            // Add runs for every file, so the newest of each month counts as that month's keeper.
            var firstOfMonth = keptMonths.Add(month);
            if (i >= KeepNewest && !firstOfMonth && dated[i].File != justWritten) delete.Add(dated[i].File);
        }
        return delete;
    }

    private static DateTime? ParseDate(string fileName) =>
        fileName.StartsWith("Sicherung_", StringComparison.OrdinalIgnoreCase)
        && DateTime.TryParseExact(Path.GetFileNameWithoutExtension(fileName)["Sicherung_".Length..], Format,
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)
            ? at
            : null;
}
