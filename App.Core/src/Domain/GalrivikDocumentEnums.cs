namespace App.Core.Domain;

/// <summary>Art des Kunden; die öffentliche Hand ist eigens erfasst.</summary>
public enum CustomerType { Private, Business, PublicSector }

/// <summary>
/// Cancelled invoices are excluded from billed amounts in OrderBilling.
/// </summary>
public enum DocumentStatus
{
    /// <summary>
    /// Only non-finalized invoices count as drafts in OrderBilling.
    /// </summary>
    Draft,
    Finalized,
    Sent,
    Accepted,
    Rejected,
    PartiallyPaid,
    Paid,
    Cancelled
}

/// <summary>
/// Cancellation is its own document type, separate from the Cancelled status.
/// </summary>
public enum DocumentType { Offer, OrderConfirmation, Invoice, Cancellation, Reminder }

public enum InvoiceFormat { Pdf, Zugferd, XRechnung }

/// <summary>
/// Art einer Rechnung.
/// </summary>
public enum InvoiceKind
{
    /// <summary>Rechnung nach Einzelpositionsabrechnung</summary>
    Standard,
    /// <summary>Pauschalrechnung über den Gesamtauftrag</summary>
    Flat,
    /// <summary>Teilrechnung über einzelne Positionen oder Teilmengen</summary>
    Partial,
    /// <summary>Abschlagsrechnung: Anteil vom Auftragswert</summary>
    Progress,
    /// <summary>Schlussrechnung: fehlende Positionen + Restbeträge</summary>
    Final
}

public enum LineItemType { Labor, Material, Equipment, Travel, Subcontract, Other }

/// <summary>
/// OrderBilling takes Normal, Optional and Alternative as positions; only Normal lines of partial
/// invoices count as billed quantity.
/// </summary>
public enum LineKind { Normal, Optional, Alternative, Text, Title }

public enum NumberRangeType
{
    Customer,
    Offer,
    OrderConfirmation,
    Invoice,
    Reminder,
    Project
}
