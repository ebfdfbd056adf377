using App.Core.Domain;

namespace App.Core.Tax;

/// <summary>
/// Warnstufe zur Umsatzgrenze der Kleinunternehmerregelung (§ 19 UStG).
/// </summary>
public enum KleinunternehmerLevel { Ok, Warning80, Warning95, Exceeded }
