namespace App.Core.Bookkeeping;

/// <summary>
/// Erstellt die Monatsübersicht als Datei.
/// </summary>
public interface IMonthOverviewRenderer
{
    /// <summary>
    /// Returns the finished file content as bytes.
    /// </summary>
    byte[] Render(MonthData data, MonthSummary summary);
}
