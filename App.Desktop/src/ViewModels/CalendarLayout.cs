using System.Globalization;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Views.Controls;

namespace App.Desktop.ViewModels;

/// <summary>
/// Farbige Initialen eines Mitarbeiters, der einem <see cref="Appointment"/> zugeordnet ist.
/// </summary>
public sealed record MemberBadge(string Initials, string Color, string Name)
{
    /// <summary>
    /// Anything that shows the badge as plain text gets the person's name instead of the record's
    /// generated member list.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// Ein Eintrag im Kalenderraster — wird fertig ausgerechnet an die Sicht gegeben, damit diese reines Layout bleibt.
/// </summary>
/// <param name="Item">Der Termin inklusive Kunde und Bearbeiter.</param>
/// <param name="Top">Oberkante im Tages- und Wochengitter in Pixeln. Nicht benutzt für den Monat.</param>
/// <param name="Length">Höhe im Tages- oder Wochengitter in Pixeln. Nicht benutzt für den Monat.</param>
/// <param name="Lane">Spalte dieses Eintrags innerhalb des sich überschneidenden Blocks.</param>
/// <param name="Lanes">Spaltenzahl des überschneidenden Blocks; so werden überschneidende Termine nebeneinander gelegt.</param>
public sealed record CalendarItem(AppointmentItem Item, double Top, double Length, int Lane, int Lanes, IReadOnlyList<MemberBadge> Members, int Span = 1)
{
    /// <summary>
    /// Builds an item with its staff badges, in the order of AssigneeIds. An id with no match in
    /// members gives null from FirstOrDefault, and OfType drops it, so unknown staff simply get no
    /// badge. An id listed twice gives two badges. With the defaults (top and length 0, lane 0 of 1
    /// lanes, span 1), the item fits the month and list views, which ignore position.
    /// </summary>
    public static CalendarItem Create(AppointmentItem item, IReadOnlyList<TeamMember> members, double top = 0, double length = 0, int lane = 0, int lanes = 1, int span = 1) =>
        new(item, top, length, lane, lanes, item.Appointment.AssigneeIds
            .Select(id => members.FirstOrDefault(m => m.Id == id))
            .OfType<TeamMember>()
            .Select(m => new MemberBadge(m.Initials, CalendarColors.Member(m.ColorIndex), m.Name))
            .ToList(), span);

    /// <summary>Termin selbst — hält Bearbeitung, Datum und alle Felder.</summary>
    public Appointment Appointment => Item.Appointment;

    /// <summary>Anzeige-Titel, Wiederholungen sind kenntlich.</summary>
    public string Title => Appointment.Recurrence == AppointmentRecurrence.None
        ? Appointment.Title
        : "↻ " + Appointment.Title;

    /// <summary>Zeit als Text, bei ganztägigen Terminen der Hinweis darauf.</summary>
    public string TimeText => Appointment.AllDay
        ? Strings.Calendar_AllDay
        : $"{Appointment.Start:HH\\:mm} – {Appointment.End:HH\\:mm}";

    /// <summary>Kunde und Ort in einer Zeile; leere Angaben entfallen.</summary>
    public string Subtitle => string.Join(" · ", new[] { Item.CustomerName, Appointment.Location }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>Art als Fachbegriff, Farbe kommt aus CalendarColors.TypeKey.</summary>
    public string TypeText => Options.Label(Options.AppointmentTypes, Appointment.Type);

    /// <summary>Schlüssel der Vordergrundfarbe im Farbtresor, nach der Art.</summary>
    public string ColorKey => CalendarColors.TypeKey(Appointment.Type);

    /// <summary>Schlüssel der Hintergrundfarbe im Farbtresor, ein Ton heller.</summary>
    public string TintKey => ColorKey + ".Tint";

    /// <summary>
    /// CurrentCulture is read once, when the type is first used. Changing the culture afterwards
    /// does not change DateText or ShortTime until the app restarts.
    /// </summary>
    static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    /// <summary>Datum für das Listenraster, eine Spalte neben Uhrzeit.</summary>
    public string DateText => Appointment.Date.ToString("ddd, dd.MM.yyyy", Culture);

    /// <summary>Uhrzeit im Listenraster, leer bei ganztägigen Terminen.</summary>
    public string ShortTime => Appointment.AllDay ? "" : Appointment.Start.ToString("HH:mm", Culture);

    /// <summary>Erledigt.</summary>
    public bool IsDone => Appointment.Status == AppointmentStatus.Done;

    /// <summary>Abgesagt.</summary>
    public bool IsCancelled => Appointment.Status == AppointmentStatus.Cancelled;

    /// <summary>Status als Text.</summary>
    public string StatusText => Options.Label(Options.AppointmentStatuses, Appointment.Status);

    /// <summary>Status-Pille, Offen fällt nicht auf.</summary>
    public StatusKind StatusKind => Appointment.Status switch
    {
        AppointmentStatus.Done => StatusKind.Success,
        AppointmentStatus.Cancelled => StatusKind.Neutral,
        _ => StatusKind.Info,
    };

    /// <summary>Hoch genug für Kunde und Ort unter dem Titel, kürzer passt nur der Titel.</summary>
    public bool IsTall => Length >= 50;

    /// <summary>Zeigt die Ortszeile.</summary>
    public bool HasLocation => !string.IsNullOrWhiteSpace(Appointment.Location);

    /// <summary>
    /// Used wherever the item is shown as text, for example "09:00 – 10:30 ↻ Title Customer ·
    /// Place". For an all-day item the time part is the all-day label. When there is neither
    /// customer nor location, the text ends in a trailing space.
    /// </summary>
    public override string ToString() => $"{TimeText} {Title} {Subtitle}";
}

/// <summary>Ein Tag im Tages- und Wochengitter.</summary>
/// <param name="Date">Der Tag.</param>
/// <param name="AllDay">Ganztägige Termine über dem Zeitraster.</param>
/// <param name="Timed">Zeitgebundene Termine im Zeitraster.</param>
/// <param name="NowTop">Oberkante der Jetzt-Linie in Pixeln, negativ wenn der Tag noch nicht begonnen hat.</param>
public sealed record CalendarDay(DateOnly Date, IReadOnlyList<CalendarItem> AllDay, IReadOnlyList<CalendarItem> Timed, double NowTop)
{
    /// <summary>
    /// Captured once for the whole type, so the day headers keep the culture that was active when
    /// they were first used.
    /// </summary>
    static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    /// <summary>Wochentag als Kürzel.</summary>
    public string Weekday => Culture.DateTimeFormat.GetAbbreviatedDayName(Date.DayOfWeek);

    /// <summary>Tagesnummer im Tageskopf.</summary>
    public string DayNumber => Date.Day.ToString(Culture);

    /// <summary>Der heutige Tag.</summary>
    public bool IsToday => Date == DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Samstag oder Sonntag.</summary>
    public bool IsWeekend => Date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    /// <summary>Jetzt-Linie nur heute und nur wenn das Fenster schon begonnen hat.</summary>
    public bool ShowNow => IsToday && NowTop >= 0;
}

/// <summary>Eine Zelle im Monatsgitter.</summary>
/// <param name="Date">Der Tag, auch Vortage und Folgetage.</param>
/// <param name="IsCurrentMonth">Im angezeigten Monat.</param>
/// <param name="Items">Die gezeigten Termine.</param>
/// <param name="More">So viele mehr als gezeigt.</param>
public sealed record MonthCell(DateOnly Date, bool IsCurrentMonth, IReadOnlyList<CalendarItem> Items, int More)
{
    /// <summary>Tagesnummer.</summary>
    public string DayNumber => Date.Day.ToString(CultureInfo.CurrentCulture);

    /// <summary>Der heutige Tag.</summary>
    public bool IsToday => Date == DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Hinweis auf weitere Termine, null wenn alle gezeigt sind.</summary>
    public string? MoreText => More > 0 ? string.Format(CultureInfo.CurrentCulture, Strings.Calendar_More, More) : null;
}
