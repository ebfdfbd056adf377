namespace App.Core.Domain;

/// <summary>
/// Kontenrahmen des Datenexports: SKR03 (Prozessgliederungsprinzip) oder SKR04
/// (Abschlussgliederungsprinzip).
/// </summary>
public enum ChartOfAccounts
{
    /// <summary>
    /// Selects which account numbers the data export uses.
    /// </summary>
    Skr03,
    Skr04
}
