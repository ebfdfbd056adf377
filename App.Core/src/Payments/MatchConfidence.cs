namespace App.Core.Payments;

/// <summary>
/// Wie sicher ein Zahlungseingang einer Rechnung zugeordnet werden kann.
/// </summary>
public enum MatchConfidence { None, Possible, Likely, Sure }
