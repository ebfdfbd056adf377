namespace App.Core.Bookkeeping;

/// <summary>The bookings produced by a route, and the problems met while producing them.</summary>
public sealed record BookingResult(IReadOnlyList<Booking> Bookings,
                                   IReadOnlyList<BookingProblem> Problems);

/// <summary>A problem met while producing the bookings, and how it is decided.</summary>
public sealed record BookingProblem(string Message, CheckAction Action);
