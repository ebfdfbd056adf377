using App.Core.Domain;

namespace App.Core.Calendar;

/// <summary>
/// An appointment stops a person being in two places at once — the same
/// person may not be an assignee of two overlapping appointments. The
/// warning names that person, not just "conflicts": double-booking a
/// single table or authority is unremarkable, a second meeting is not.
/// </summary>
public sealed record AppointmentConflict(Guid MemberId, Appointment Other);
