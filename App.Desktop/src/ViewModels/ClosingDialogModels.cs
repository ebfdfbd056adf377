/*
 * Wraps closing checks and month closings as display rows: CheckRow turns the check level into
 * three flags and carries an optional jump command, while ClosingHistoryRow formats month and
 * transmission time in the current culture.
 */
using App.Core.Bookkeeping;
using System.Globalization;
using System.Windows.Input;

namespace App.Desktop.ViewModels;

/// <summary>Eine Zeile der Prüfungsliste — inkl. des Sprungs zur Störstelle.</summary>
public sealed record CheckRow(ClosingCheck Check, string? ActionText, ICommand? Action)
{
    /// <summary>
    /// Depends only on Action, so ActionText alone yields false.
    /// </summary>
    public bool HasAction => Action is not null;
    public bool IsOk => Check.Level == CheckLevel.Ok;
    public bool IsWarning => Check.Level == CheckLevel.Warning;
    public bool IsBlocking => Check.Level == CheckLevel.Blocking;

    public override string ToString() => Check.Message;
}

/// <summary>Historie-Zeile — Monat + Übertragungszeitpunkt.</summary>
public sealed record ClosingHistoryRow(Core.Domain.MonthClosing Closing)
{
    public string Month => Closing.FirstDay.ToString("MMMM yyyy", CultureInfo.CurrentCulture);

    /// <summary>
    /// Converted to local time before formatting.
    /// </summary>
    public string When => Closing.TransmittedAt.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture);

    public override string ToString() => Month + " " + When;
}
