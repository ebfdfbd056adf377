/*
 * Names every audit log action as a string constant whose value is exactly the member name. The
 * chosen value is stored in AuditLogEntry.Action and becomes part of the text that
 * AuditChain.ComputeHash hashes for that entry. Entries that were already written keep their
 * stored string, so renaming a value later would leave older entries under the old action name.
 */
namespace App.Core.Audit;

/// <summary>
/// Zentrale Namen der Prüfprotokoll-Aktionen. Alle Stellen, die einen Eintrag
/// schreiben, verwenden genau diese Konstanten, damit kein Aktionsname
/// auseinanderläuft.
/// </summary>
public static class AuditActions
{
    /// <summary>
    /// Keep each value identical to its member name so that the stored action text matches the
    /// constant it came from.
    /// </summary>
    public const string CompanyTaxSettingsChanged = "CompanyTaxSettingsChanged";
    public const string NumberRangeChanged = "NumberRangeChanged";
    public const string CustomerLocked = "CustomerLocked";
    public const string CustomerUnlocked = "CustomerUnlocked";
    public const string CustomerDeleted = "CustomerDeleted";
    public const string ProjectCreated = "ProjectCreated";
    public const string BackupRestored = "BackupRestored";
    public const string DataImported = "DataImported";
    public const string DocumentFinalized = "DocumentFinalized";
    public const string DocumentCancelled = "DocumentCancelled";
    public const string DocumentCorrected = "DocumentCorrected";
    public const string PaymentMoved = "PaymentMoved";
    public const string OfferFollowedUp = "OfferFollowedUp";
    public const string DocumentStatusChanged = "DocumentStatusChanged";
    public const string DocumentSent = "DocumentSent";
    public const string FinalInvoiceCreated = "FinalInvoiceCreated";
    public const string PaymentRecorded = "PaymentRecorded";
    public const string PaymentRemoved = "PaymentRemoved";
    public const string KleinunternehmerEnded = "KleinunternehmerEnded";
    public const string ExpenseAdded = "ExpenseAdded";
    public const string ExpenseChanged = "ExpenseChanged";
    public const string ExpenseDeleted = "ExpenseDeleted";
    public const string MonthTransmitted = "MonthTransmitted";
    public const string DatevSettingsChanged = "DatevSettingsChanged";
    public const string DatabaseUpdated = "DatabaseUpdated";
    public const string DataExported = "DataExported";
}
