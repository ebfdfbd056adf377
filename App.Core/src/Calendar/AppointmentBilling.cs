using App.Core.Documents;
using App.Core.Domain;
using App.Core.Resources;

namespace App.Core.Calendar;

/// <summary>
/// Arbeitszeitpositionen aus einem Termin. SOLL-Zeiten gelten als geleistet;
/// die Dauer wird auf Viertelstunden aufgerundet.
/// </summary>
public static class AppointmentBilling
{
    /// <summary>
    /// Stunden eines Ganztagstermins ohne Zeitfenster.
    /// </summary>
    public const decimal AllDayHours = 8;

    /// <summary>Stunden × Personen (mindestens eine), auf Viertelstunden aufgerundet.</summary>
    public static decimal LaborHours(Appointment appointment)
    {
        // An appointment with no assignees is still billed for one person.
        var persons = Math.Max(1, appointment.AssigneeIds.Count);
        var minutes = appointment.AllDay ? AllDayHours * 60 : appointment.DurationMinutes;
        // Rounding is up to the next quarter hour, counted in whole minutes. For example, 50 minutes
        // with 2 persons gives 100/15 ≈ 6.67 quarters, which rounds up to 7 and yields 1.75 hours.
        return Math.Ceiling(minutes * persons / 15) / 4;
    }

    /// <summary>
    /// Die erste aktive Standard-Position mit Einheit „HUR“, nach Artikelnummer sortiert.
    /// </summary>
    public static CatalogItem? HourlyRate(IEnumerable<CatalogItem> catalog) =>
        catalog.Where(i => i.IsActive
                           && i.ItemType == LineItemType.Labor
                           && i.Unit?.Code == "HUR")
            .OrderBy(i => i.Number, StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault();

    /// <summary>
    /// Positionen aus einer Beleg-Vorlage: deren Positionen werden als Kopien
    /// übernommen, der Artikelbezug bleibt.
    /// Der Bericht kommt als Textposition davor; eine mitkopierte
    /// Berichtsposition der Vorlage wird übersprungen.
    /// </summary>
    public static List<DocumentLine> LinesFromTemplate(
        Appointment appointment, IEnumerable<DocumentLine> templateLines)
    {
        var lines = new List<DocumentLine>();

        if (!string.IsNullOrWhiteSpace(appointment.Report))
        {
            lines.Add(new DocumentLine
            {
                Kind = LineKind.Text,
                ShortText = DocumentTexts.AppointmentInvoice_Report,
                LongText = appointment.Report.Trim(),
            });
        }

        // Template order is kept by the template's own Position, not by enumeration order.
        foreach (var template in templateLines.OrderBy(l => l.Position))
        {
            // Eine mitkopierte Report-Position derselben Vorlage wäre ein
            // zweiter Bericht.
            if (template.Kind == LineKind.Text
                && template.ShortText == DocumentTexts.AppointmentInvoice_Report)
            {
                continue;
            }

            var line = template.Copy();
            // New Id and empty DocumentId make the copy a fresh line that does not yet belong to
            // any document. The catalog link stays.
            line.Id = Guid.NewGuid();
            line.DocumentId = Guid.Empty;
            line.SourceLineId = null;
            lines.Add(line);
        }

        // Positions are renumbered from 1 without gaps, with the report line first if there is
        // one.
        for (var i = 0; i < lines.Count; i++)
        {
            lines[i].Position = i + 1;
        }

        return lines;
    }

    public static List<DocumentLine> Lines(Appointment appointment,
        IReadOnlyList<string> memberNames, CatalogItem? hourlyRate)
    {
        // A fixed German culture keeps the date and detail text independent of the server's
        // culture.
        var culture = DocumentPlaceholders.DocumentCulture;
        var lines = new List<DocumentLine>();

        if (!string.IsNullOrWhiteSpace(appointment.Report))
        {
            lines.Add(new DocumentLine
            {
                Kind = LineKind.Text,
                ShortText = DocumentTexts.AppointmentInvoice_Report,
                LongText = appointment.Report.Trim(),
            });
        }

        // All-day appointments show a fixed text instead of a time window.
        var window = appointment.AllDay
            ? DocumentTexts.AppointmentInvoice_AllDay
            : $"{appointment.Start:HH\\:mm}–{appointment.End:HH\\:mm}";
        var detail = string.Format(culture, DocumentTexts.AppointmentInvoice_Detail,
            appointment.Date.ToString("dd.MM.yyyy", culture), window);
        if (memberNames.Count > 0)
        {
            detail += ", " + string.Join(", ", memberNames);
        }

        // Without an hourly rate, the line falls back to the default labour text, unit "Std",
        // price 0 and 19% VAT. The unit code is always HUR.
        lines.Add(new DocumentLine
        {
            Kind = LineKind.Normal,
            ItemType = LineItemType.Labor,
            CatalogItemId = hourlyRate?.Id,
            ShortText = hourlyRate?.ShortText ?? DocumentTexts.AppointmentInvoice_Labor,
            LongText = detail,
            Quantity = LaborHours(appointment),
            UnitName = hourlyRate?.Unit?.Name ?? "Std",
            UnitCode = "HUR",
            UnitPrice = hourlyRate?.SalesPrice ?? 0m,
            PurchasePrice = hourlyRate?.PurchasePrice,
            VatRate = hourlyRate?.VatRate ?? 19m,
        });

        for (var i = 0; i < lines.Count; i++)
        {
            lines[i].Position = i + 1;
        }

        return lines;
    }
}
