namespace App.Core.Domain;

/// <summary>Wiederholungsintervall in Monaten.</summary>
public enum RecurrenceInterval { Monthly = 1, Quarterly = 3, HalfYearly = 6, Yearly = 12 }

/// <summary>
/// Besteuerungsart (§ 20 UStG). <see cref="Accrual"/> versteuert nach vereinbarten
/// Entgelten, <see cref="Cash"/> nach vereinnahmten Entgelten.
/// </summary>
public enum TaxationMethod { Accrual, Cash }
