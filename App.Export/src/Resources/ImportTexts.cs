namespace App.Export.Resources;

/// <summary>Texts of the import, the bank statement reader and the catalogue export.</summary>
public static class ImportTexts
{
    private static global::System.Resources.ResourceManager? s_resourceManager;
    public static global::System.Resources.ResourceManager ResourceManager => s_resourceManager ??= new(typeof(ImportTexts));
    public static global::System.Globalization.CultureInfo? Culture { get; set; }
    internal static string GetResourceString(string resourceKey) => ResourceManager.GetString(resourceKey, Culture) ?? resourceKey;
    /// <summary>Der Kontoauszug konnte nicht gelesen werden.</summary>
    public static string Bank_Unreadable => GetResourceString("Bank_Unreadable");
    /// <summary>Die XML-Datei ist kein CAMT-Kontoauszug.</summary>
    public static string Bank_NotCamt => GetResourceString("Bank_NotCamt");
    /// <summary>Die ZIP-Datei enthält keinen CAMT-Kontoauszug (XML).</summary>
    public static string Bank_ZipWithoutCamt => GetResourceString("Bank_ZipWithoutCamt");
    /// <summary>In der CSV-Datei wurden keine Spalten für Datum und Betrag gefunden.</summary>
    public static string Bank_NoColumns => GetResourceString("Bank_NoColumns");
    /// <summary>Die Nummer {0} gibt es im Katalog schon.</summary>
    public static string Error_NumberExists => GetResourceString("Error_NumberExists");
    /// <summary>Die Nummer {0} steht schon in Zeile {1} der Datei.</summary>
    public static string Error_NumberDuplicateInFile => GetResourceString("Error_NumberDuplicateInFile");
    /// <summary>Preis „{0}“ ist keine Zahl.</summary>
    public static string Error_PriceUnreadable => GetResourceString("Error_PriceUnreadable");
    /// <summary>Steuersatz „{0}“ ist keine Zahl.</summary>
    public static string Error_VatUnreadable => GetResourceString("Error_VatUnreadable");
    /// <summary>Name fehlt: weder Firma noch Vor- oder Nachname.</summary>
    public static string Error_NameMissing => GetResourceString("Error_NameMissing");
    /// <summary>Kein Preis angegeben.</summary>
    public static string Warning_NoPrice => GetResourceString("Warning_NoPrice");
    /// <summary>Einheit „{0}“ ist unbekannt und bleibt leer.</summary>
    public static string Warning_UnknownUnit => GetResourceString("Warning_UnknownUnit");
    /// <summary>Kunde {0} mit dieser PLZ gibt es schon.</summary>
    public static string Warning_CustomerExists => GetResourceString("Warning_CustomerExists");
    /// <summary>Kunde {0} mit dieser PLZ steht schon in Zeile {1} der Datei.</summary>
    public static string Warning_CustomerDuplicateInFile => GetResourceString("Warning_CustomerDuplicateInFile");
    /// <summary>Leistungskatalog</summary>
    public static string Export_CatalogSheet => GetResourceString("Export_CatalogSheet");
    /// <summary>Nummer</summary>
    public static string Export_Number => GetResourceString("Export_Number");
    /// <summary>Kurztext</summary>
    public static string Export_ShortText => GetResourceString("Export_ShortText");
    /// <summary>Langtext</summary>
    public static string Export_LongText => GetResourceString("Export_LongText");
    /// <summary>Einheit</summary>
    public static string Export_Unit => GetResourceString("Export_Unit");
    /// <summary>Verkaufspreis</summary>
    public static string Export_SalesPrice => GetResourceString("Export_SalesPrice");
    /// <summary>Einkaufspreis</summary>
    public static string Export_PurchasePrice => GetResourceString("Export_PurchasePrice");
    /// <summary>MwSt-Satz</summary>
    public static string Export_VatRate => GetResourceString("Export_VatRate");
    /// <summary>Leistungsart</summary>
    public static string Export_ItemType => GetResourceString("Export_ItemType");
    /// <summary>Kategorie</summary>
    public static string Export_Category => GetResourceString("Export_Category");
    /// <summary>Lohn</summary>
    public static string ItemType_Labor => GetResourceString("ItemType_Labor");
    /// <summary>Material</summary>
    public static string ItemType_Material => GetResourceString("ItemType_Material");
    /// <summary>Gerät</summary>
    public static string ItemType_Equipment => GetResourceString("ItemType_Equipment");
    /// <summary>Fahrtkosten</summary>
    public static string ItemType_Travel => GetResourceString("ItemType_Travel");
    /// <summary>Fremdleistung</summary>
    public static string ItemType_Subcontract => GetResourceString("ItemType_Subcontract");
    /// <summary>Sonstiges</summary>
    public static string ItemType_Other => GetResourceString("ItemType_Other");
    /// <summary>Bisherige Kundennummer: {0}</summary>
    public static string Note_OldNumber => GetResourceString("Note_OldNumber");
}
