using App.Core.Domain;

namespace App.Core.Calendar;

/// <summary>
/// The layout math of the calendar view: which days a week and a month
/// consist of, where on the time grid an appointment sits, and how two
/// overlapping appointments share the width of their column.
///
/// All-day appointments do not go through the lane layout; they are shown
/// in a strip above the time grid and are not subject to the 30-minute
/// minimum.
/// </summary>
public static class CalendarLayout
{
    /// <summary>
    /// Shortest height an appointment gets on the grid and the least time it blocks for lane
    /// packing, so a zero-length appointment still occupies a slot.
    /// </summary>
    public const int MinimumMinutes = 30;

    /// <summary>The Monday of the week the day belongs to — new weeks
    /// start on Mondays.</summary>
    public static DateOnly WeekStart(DateOnly day) => day.AddDays(-(((int)day.DayOfWeek + 6) % 7));

    public static IReadOnlyList<DateOnly> Week(DateOnly day)
    {
        var start = WeekStart(day);
        return Enumerable.Range(0, 7).Select(i => start.AddDays(i)).ToList();
    }

    /// <summary>The six-week grid a month view shows: Monday through
    /// Sunday, with the trailing days of the previous month and the
    /// leading days of the next.</summary>
    public static IReadOnlyList<DateOnly> MonthGrid(DateOnly day)
    {
        // Starts at the Monday on or before the 1st; 42 days always cover a month of up to 31
        // days, however it falls.
        var first = WeekStart(new DateOnly(day.Year, day.Month, 1));
        return Enumerable.Range(0, 42).Select(first.AddDays).ToList();
    }

    /// <summary>
    /// Lays the day's appointments out in lanes: overlapping appointments
    /// in a group split the width of their column into that many slots,
    /// a group starts again once nothing of it is still running. Walking
    /// that from left to right, an appointment can take a slot several
    /// lanes wide whenever the slot it counts, and every one it passes,
    /// stands empty right up to the point where its span meets a slot
    /// that is in use. Extending to the left is pointless — by
    /// construction everything left of a placed appointment's start is
    /// either its own slot or occupied.
    /// </summary>
    public static IReadOnlyList<PlacedAppointment> LayoutDay(
        IEnumerable<Appointment> appointments, TimeOnly dayStart, TimeOnly dayEnd)
    {
        // Earlier starts first, and on equal starts the longer one first, so the longest
        // appointment takes the leftmost lane.
        var timed = appointments.Where(a => !a.AllDay)
            .OrderBy(a => a.Start).ThenByDescending(a => a.End).ToList();
        var result = new List<PlacedAppointment>();

        // The open group: the placed (appointment, slot) pairs whose
        // visuals have not been computed yet, and the end of each slot.
        var group = new List<(Appointment A, int Lane)>();
        var laneEnds = new List<TimeOnly>();

        void Flush()
        {
            var lanes = Math.Max(1, laneEnds.Count);
            foreach (var (a, lane) in group)
            {
                var visibleStart = a.Start < dayStart ? dayStart : Min(a.Start, dayEnd.AddMinutes(-MinimumMinutes));
                // Clipped to the visible window, then padded; an appointment ending before
                // dayStart is still drawn 30 minutes tall at the top, one starting late at the bottom.
                var visibleEnd = Max(a.End > dayEnd ? dayEnd : a.End, visibleStart.AddMinutes(MinimumMinutes));
                var aEnd = Max(a.End, a.Start.AddMinutes(MinimumMinutes));
                var span = 1;
                // Widens over later lanes while none holds a group member overlapping this one's
                // padded interval; stops at the first occupied lane or the group's last lane.
                while (lane + span < lanes &&
                    !group.Any(o => o.Lane == lane + span && o.A.Start < aEnd && Max(o.A.End, o.A.Start.AddMinutes(MinimumMinutes)) > a.Start))
                    span++;
                result.Add(new PlacedAppointment(a, lane, lanes,
                    (visibleStart - dayStart).TotalMinutes, (visibleEnd - visibleStart).TotalMinutes, span));
            }
            group.Clear();
            laneEnds.Clear();
        }

        var groupEnd = TimeOnly.MinValue;
        foreach (var a in timed)
        {
            // Padded to the 30-minute minimum so a short appointment blocks its lane as long as it
            // is drawn.
            var end = Max(a.End, a.Start.AddMinutes(MinimumMinutes));
            // An appointment that begins at or after everything so far
            // ended overlaps nothing, and the group is over.
            if (group.Count > 0 && a.Start >= groupEnd) Flush();

            // Reuses the leftmost slot already free at this start, so lanes stay compact; lanes
            // only grow when every slot is still busy.
            var lane = laneEnds.FindIndex(e => e <= a.Start);
            if (lane < 0) { lane = laneEnds.Count; laneEnds.Add(end); }
            else laneEnds[lane] = end;
            group.Add((a, lane));
            // The first member sets the end outright, since groupEnd still holds the previous
            // group's end after a flush.
            groupEnd = group.Count == 1 ? end : Max(groupEnd, end);
        }
        // Places the last open group; an empty day leaves group empty and adds nothing.
        Flush();
        return result;
    }

    /// <summary>
    /// The appointments <paramref name="candidate"/> would collide with:
    /// not cancelled, same day, intervals overlapping, shared person —
    /// and only for someone actually assigned, so the same table or room
    /// may be double-booked while a person may not.
    /// </summary>
    public static IReadOnlyList<AppointmentConflict> Conflicts(Appointment candidate, IEnumerable<Appointment> others) =>
        candidate.Status == AppointmentStatus.Cancelled || candidate.AssigneeIds.Count == 0
            ? Array.Empty<AppointmentConflict>()
            : others
                .Where(o => o.Id != candidate.Id && o.Date == candidate.Date &&
                    o.Status != AppointmentStatus.Cancelled && Overlaps(candidate, o))
                .SelectMany(o => o.AssigneeIds.Intersect(candidate.AssigneeIds)
                    .Select(m => new AppointmentConflict(m, o)))
                .ToList();

    /// <summary>Two intervals overlap when each starts before the other
    /// ends. All-day appointments overlap any timed one — the whole day is
    /// in them.</summary>
    public static bool Overlaps(Appointment a, Appointment b) =>
        a.AllDay || b.AllDay || (a.Start < b.End && b.Start < a.End);

    private static TimeOnly Max(TimeOnly a, TimeOnly b) => a > b ? a : b;
    private static TimeOnly Min(TimeOnly a, TimeOnly b) => a < b ? a : b;
}
