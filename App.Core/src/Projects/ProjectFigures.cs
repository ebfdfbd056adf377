using System;
using System.Collections.Generic;
using System.Linq;
using App.Core.Domain;

namespace App.Core.Projects;

/// <summary>
/// Zahlenspiegel eines Projekts - die Schlussrechnung des Projektblatts.
/// Auftragswert und Erlös kommen aus den festgeschriebenen Dokumenten (NetTotal/CostNet
/// sind als Snapshot bei der Ausstellung gesetzt, PDFs also unveränderlich);
/// die Ist-Kosten kommen aus den Belegen.
/// </summary>
public sealed record ProjectFigures(
    decimal OrderNet,        // Auftragswert netto (letztes Angebot revisionsbereinigt)
    decimal PlannedCostNet,  // Nachkalkulation netto nach Angebot (Positions-EK)
    decimal RevenueNet,      // Erlös: netto aus Rechnungen und Gutschriften
    decimal CostNet,         // Ist-Kosten netto aus den Belegen
    decimal OpenGross)       // Offen brutto laut Rechnung
{
    /// <summary>Deckung nach Angebot - geplant.</summary>
    public decimal PlannedMarginNet => OrderNet - PlannedCostNet;

    /// <summary>Ist-Deckung - die Schlussrechnung des Projekts.</summary>
    public decimal MarginNet => RevenueNet - CostNet;

    /// <summary>
    /// Margin relative to revenue, one decimal; with no revenue there is no base, so null rather
    /// than a division by zero. Example: revenue 10000, cost 7550 → 24.5.
    /// </summary>
    public decimal? MarginPercent => RevenueNet == 0
        ? null
        : Math.Round(MarginNet / RevenueNet * 100, 1, MidpointRounding.AwayFromZero);

    /// <summary>Stand der Abrechnung in Prozent (für die Fortschrittsanzeige).</summary>
    public decimal? InvoicedPercent => OrderNet <= 0
        ? null
        : Math.Round(RevenueNet / OrderNet * 100, 0, MidpointRounding.AwayFromZero);
}

/// <summary>
/// Die reine Laufzeit-Maschinerie des Projekts (Auftrag → PDFs →
/// Zahlungseingänge). Keine Status-Spielerei: der Status ergibt sich aus dem,
/// was passiert ist, kein Mensch pflegt ihn.
/// Pure Funktionen, ohne I/O - testbar wie DocumentCalculator.
/// </summary>
public static class ProjectRules
{
    /// <summary>Von Hand setzbar: die Zustände, die kein Beleg kennt.</summary>
    public static readonly IReadOnlyList<ProjectStatus> ManualStatuses =
    [
        ProjectStatus.InProgress, ProjectStatus.Completed, ProjectStatus.Cancelled,
    ];

    /// <summary>
    /// Der aktuelle Stand des Projekts - aus den Dokumenten abgeleitet.
    /// Manuell gesetzt (Abgeschlossen/Abgebrochen) gewinnt.
    /// </summary>
    public static ProjectStatus StatusOf(ProjectStatus? manual, IEnumerable<ProjectDocument> documents)
    {
        // A manually set status always wins; the documents are not even enumerated then.
        if (manual is { } status) return status;

        // Materialised once because the sequence is walked several times below.
        var all = documents.ToList();
        // Only finalized, non-cancelled invoices count; drafts and cancelled ones fall back to
        // offer-based states.
        var invoices = all.Where(
            d => d.Type == DocumentType.Invoice && d.IsFinalized && d.Status != DocumentStatus.Cancelled).ToList();

        // Invoice states outrank every offer state: once an invoice is issued, offers no longer
        // decide the status.
        if (invoices.Count > 0)
        {
            // Order matters: dunning beats overdue, overdue beats paid. A reminder only counts
            // while something is still open.
            if (invoices.Any(i => i.Open > 0 && i.HasReminder)) return ProjectStatus.Dunning;
            if (invoices.Any(i => i.IsOverdue)) return ProjectStatus.Overdue;
            // Alle ausgestellten Rechnungen beglichen → von Hand auf
            // "Abgeschlossen" setzen; solange nicht abgeschlossen, zählt
            // nur, dass Geld fließt.
            if (invoices.All(i => i.Open <= 0)) return ProjectStatus.Paid;
            // At least one invoice still open but neither overdue nor reminded.
            return ProjectStatus.Invoiced;
        }

        // Only the latest revision per group is looked at, so an accepted older revision no longer
        // counts once a newer one exists.
        var currentOffers = CurrentOffers(all);
        if (currentOffers.Any(o => o.Status == DocumentStatus.Accepted) ||
            all.Any(d => d.Type == DocumentType.OrderConfirmation && d.IsFinalized))
            return ProjectStatus.OfferAccepted;
        // A current offer that is only a draft leaves the project at New.
        if (currentOffers.Any(o => o.IsFinalized)) return ProjectStatus.OfferCreated;
        return ProjectStatus.New;
    }

    /// <summary>Die Schlussrechnung des Projekts.</summary>
    public static ProjectFigures FiguresOf(IEnumerable<ProjectDocument> documents, decimal receiptsNet)
    {
        // Materialised once because it is filtered several times.
        var all = documents.ToList();
        // Gilt das Angebot noch? Nur die aktuelle, festgeschriebene Fassung
        // zählt; eine abgelehnte (Rejected) aktuelle Fassung fällt heraus.
        var offers = CurrentOffers(all)
            .Where(o => o.IsFinalized && o.Status != DocumentStatus.Rejected).ToList();

        // Angenommenes Angebot gewinnt über ein nur erstelltes:
        // der Auftragswert ist das, was der Kunde angenommen hat.
        var forOrder = offers.Where(o => o.Status == DocumentStatus.Accepted).ToList();
        // No accepted offer: all valid finalized offers together form the order value; none at all
        // gives 0 and a null invoiced share.
        if (forOrder.Count == 0) forOrder = offers;

        // Revenue includes credit notes; their NetTotal is added as stored, so the sign has to
        // come from the document. Cancelled invoices still count in revenue, but not in the open
        // amount. Overpaid invoices (negative Open) are clamped to 0 so they do not offset other
        // open amounts.
        return new ProjectFigures(
            OrderNet: forOrder.Sum(o => o.NetTotal),
            PlannedCostNet: forOrder.Sum(o => o.CostNet),
            RevenueNet: all.Where(d => d.Type is DocumentType.Invoice or DocumentType.Cancellation && d.IsFinalized)
                           .Sum(d => d.NetTotal),
            CostNet: receiptsNet,
            OpenGross: all.Where(d => d.Type == DocumentType.Invoice && d.IsFinalized
                                   && d.Status != DocumentStatus.Cancelled)
                          .Sum(d => Math.Max(d.Open, 0m)));
    }

    /// <summary>
    /// Das gültige Angebot jeder Revisionsgruppe - die höchste Revision,
    /// egal ob Entwurf, finalisiert, angenommen oder verworfen: gezählt wird
    /// immer die neueste Fassung.
    /// </summary>
    static IEnumerable<ProjectDocument> CurrentOffers(IEnumerable<ProjectDocument> documents) =>
        documents.Where(d => d.Type == DocumentType.Offer)
                 .GroupBy(d => d.RevisionGroup)
                 .Select(g => g.MaxBy(d => d.Revision)!);
}
