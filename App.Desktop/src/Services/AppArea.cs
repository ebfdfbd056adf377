using System;
using System.Runtime.CompilerServices;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace App.Desktop.Services
{
    /// <summary>
    /// Haupt-Arbeitsbereiche der Anwendung.
    /// </summary>
    public enum AppArea
    {
        /// <summary>
        /// Values follow declaration order, so Start is zero and the default for any unset AppArea.
        /// </summary>
        Start,      // Dashboard / Übersicht
        Customers,  // Kunden
        Projects,   // Projekte
        Documents,  // Dokumente
        Catalog,    // Stammdaten
        Bookkeeping,// Buchhaltung
        Reports,    // Berichte
        Settings    // Einstellungen
    }
}

namespace App.Desktop.ViewModels
{
    /// <summary>Auswahl der Rechnungsart beim Anlegen.</summary>
    public enum BillingMode { Full, Progress, Partial, Final }
    /// <summary>Zeitraum im Beleg-Tab.</summary>
    public enum ExpensePeriod { ThisMonth, LastMonth, ThisYear, All }
    /// <summary>
    /// An unset ImportKind equals Customers, because that member is zero.
    /// </summary>
    public enum ImportKind { Customers, Catalog }
    public enum CalendarMode { Day, Week, Month }
}
