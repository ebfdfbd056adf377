using App.Core.Domain;

namespace App.Desktop.ViewModels;

/// <summary>
/// Farben im Kalender — die Art des Termins bekommt den Ton ihres Bereichs, so sieht man auf einen
/// Blick, ob es um Kunden, Projekte oder Dokumente geht; die Mitarbeiter bekommen feste Töne.
/// Die Schlüssel sind die des Farbtresors unter den Ressourcen.
/// </summary>
public static class CalendarColors
{
    /// <summary>Die acht Farben der Mitarbeiter.</summary>
    public static readonly IReadOnlyList<string> Members =
    [
        "#2457D6", "#0891B2", "#7C3AED", "#EA580C", "#15803D", "#DB2777", "#CA8A04", "#475569",
    ];

    /// <summary>Schlüssel der Farbe für eine Art.</summary>
    public static string TypeKey(AppointmentType type) => type switch
    {
        AppointmentType.Visit => "Brand.Area.Customers",
        AppointmentType.Work => "Brand.Area.Projects",
        AppointmentType.Consultation => "Brand.Area.Documents",
        AppointmentType.Maintenance => "Brand.Area.Catalog",
        _ => "Brand.Area.Settings",
    };

    /// <summary>Farbe eines Mitarbeiters, solange nur der Zahlenwert bekannt ist.</summary>
    public static string Member(int index) => Members[Math.Abs(index) % Members.Count];
}
