/*
 * Tests CalendarLayout and AppointmentBilling: Monday-based weeks, the six-week month grid, the
 * lane layout of overlapping appointments inside a visible time window, per-person conflicts and
 * billed labour hours. At builds a timed appointment on one fixed day with the given assignees.
 */
using App.Core.Calendar;
using App.Core.Domain;

namespace App.Tests.Core;

public class CalendarTests
{
    private static readonly DateOnly Day = new(2026, 3, 11);

    private static Appointment At(int fromH, int fromM, int toH, int toM, params Guid[] people) => new()
    {
        Title = "Termin", Date = Day, Start = new TimeOnly(fromH, fromM), End = new TimeOnly(toH, toM), AssigneeIds = [.. people],
    };

    [Fact]
    public void Weeks_start_on_monday_and_the_month_grid_has_six_weeks()
    {
        Assert.Equal(new DateOnly(2026, 3, 9), CalendarLayout.WeekStart(new DateOnly(2026, 3, 15)));   // a Sunday
        Assert.Equal(new DateOnly(2026, 3, 9), CalendarLayout.WeekStart(new DateOnly(2026, 3, 9)));
        // The grid has 42 days and here starts on the Monday before the first of the month, which
        // falls in the previous month.
        var grid = CalendarLayout.MonthGrid(new DateOnly(2026, 3, 20));
        Assert.Equal((42, new DateOnly(2026, 2, 23)), (grid.Count, grid[0]));
    }

    [Fact]
    public void Overlapping_appointments_share_lanes_and_widen_into_free_ones()
    {
        var x = At(8, 0, 12, 0);
        var y = At(8, 0, 9, 0);
        var z = At(8, 0, 8, 30);
        var v = At(10, 0, 11, 0);
        var shortOne = At(13, 0, 13, 10);
        var allDay = At(0, 0, 0, 0);
        allDay.AllDay = true;

        // The all-day appointment is not placed, so five of the six remain. TopMinutes counts from
        // the 7:00 window start, so 8:00 gives 60 and 10:00 gives 180, and Lanes is the lane count
        // of the overlap group.
        var placed = CalendarLayout.LayoutDay([v, z, shortOne, y, x, allDay], new TimeOnly(7, 0), new TimeOnly(18, 0))
            .ToDictionary(p => p.Appointment);

        Assert.Equal(5, placed.Count);
        Assert.Equal((0, 3, 1, 60d, 240d), Shape(placed[x]));
        Assert.Equal((1, 3, 1, 60d, 60d), Shape(placed[y]));
        Assert.Equal((2, 3, 1, 60d, 30d), Shape(placed[z]));
        // v reuses y's lane and spans z's lane, which is free from 8:30.
        Assert.Equal((1, 3, 2, 180d, 60d), Shape(placed[v]));
        // A new group; ten minutes are drawn as the 30-minute minimum.
        Assert.Equal((0, 1, 1, 360d, 30d), Shape(placed[shortOne]));

        static (int, int, int, double, double) Shape(PlacedAppointment p) => (p.Lane, p.Lanes, p.Span, p.TopMinutes, p.HeightMinutes);
    }

    [Fact]
    public void A_person_may_not_be_in_two_overlapping_appointments()
    {
        Guid anna = Guid.NewGuid(), ben = Guid.NewGuid();
        var candidate = At(9, 0, 10, 0, anna);
        var overlapping = At(9, 30, 11, 0, anna, ben);
        var cancelled = At(9, 0, 10, 0, anna);
        cancelled.Status = AppointmentStatus.Cancelled;
        var adjacent = At(10, 0, 11, 0, anna);
        var allDay = At(0, 0, 0, 0, ben, anna);
        allDay.AllDay = true;

        // A conflict needs a shared assignee and an actual time overlap. The cancelled
        // appointment, the one that only touches at 10:00 and the candidate itself are ignored,
        // while the all-day appointment conflicts. Each conflict names the member the two
        // appointments share.
        var conflicts = CalendarLayout.Conflicts(candidate, [overlapping, cancelled, adjacent, allDay, candidate]);

        Assert.Equal([(anna, overlapping), (anna, allDay)], conflicts.Select(c => (c.MemberId, c.Other)));
        Assert.Empty(CalendarLayout.Conflicts(At(9, 0, 10, 0), [overlapping]));
    }

    [Fact]
    public void Appointments_after_the_visible_window_are_drawn_at_its_bottom_edge()
    {
        // The window from 6:00 to 20:00 is 840 minutes long. Both late appointments are drawn at
        // 840 − 30 = 810 with the 30-minute minimum height.
        var placed = CalendarLayout.LayoutDay([At(19, 45, 21, 0), At(20, 30, 21, 30)], new TimeOnly(6, 0), new TimeOnly(20, 0));

        Assert.Equal([(810d, 30d), (810d, 30d)], placed.Select(p => (p.TopMinutes, p.HeightMinutes)));
    }

    [Fact]
    public void Billed_hours_are_hours_times_people_rounded_up_to_quarters()
    {
        // 50 minutes × 2 people = 100 minutes = 1.67 h, rounded up to 1.75. 25 × 3 = 75 minutes =
        // 1.25 h, and an all-day appointment counts as 8 h whatever its assignees.
        Assert.Equal(1.75m, AppointmentBilling.LaborHours(At(8, 0, 8, 50, Guid.NewGuid(), Guid.NewGuid())));
        Assert.Equal((0.5m, 1.25m, 4m), (Hours(10, 3), Hours(25, 3), Hours(40, 6)));
        var allDay = At(0, 0, 0, 0);
        allDay.AllDay = true;
        Assert.Equal(8m, AppointmentBilling.LaborHours(allDay));

        static decimal Hours(int minutes, int people) =>
            AppointmentBilling.LaborHours(At(8, 0, 8, minutes, [.. Enumerable.Range(0, people).Select(_ => Guid.NewGuid())]));
    }
}
