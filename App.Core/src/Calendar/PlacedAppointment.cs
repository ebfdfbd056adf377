using App.Core.Domain;

namespace App.Core.Calendar;

/// <summary>
/// Built only by LayoutDay, where Lane + Span never exceeds Lanes and HeightMinutes is at least 30.
/// </summary>
public sealed record PlacedAppointment(
    Appointment Appointment,
    int Lane,          // 0-based slot in a parallel group
    int Lanes,         // how many slots the group has
    double TopMinutes, // start, minutes after day start
    double HeightMinutes,
    int Span = 1);     // how many lanes this event spans (expansion)
