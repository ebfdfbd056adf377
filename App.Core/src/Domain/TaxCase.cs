namespace App.Core.Domain;

/// <summary>
/// Steuerfall einer Rechnung. Entscheidet über Steuersatz, die
/// erforderlichen Textpassagen und den E-Rechnungs-Steuerkategoriecode.
/// </summary>
public enum TaxCase
{
    /// <summary>Inland, 19 %/7 %</summary>
    Standard,
    /// <summary>§ 19 UStG</summary>
    Kleinunternehmer,
    /// <summary>§ 13b UStG, Steuerschuldnerschaft des Leistungsempfängers → 0 %</summary>
    ReverseCharge,
    /// <summary>Ausfuhrlieferung und alle übrigen steuerfreien Fälle → 0 % mit Befreiungsgrund</summary>
    TaxFree
}

/// <summary>
/// Die Vorlagenbereiche – je Bereich mehrere Vorlage-Alternativen, zwischen denen
/// beim Erstellen eines Dokuments die passende gewählt wird.
/// </summary>
public enum TextTemplateArea
{
    /// <summary>Einleitung/Anrede vor den Positionen (Rechnung, Angebot, Auftragsbestätigung).</summary>
    Introduction,
    /// <summary>Schlusstext nach den Gesamtsummen (Rechnung, Angebot, Auftragsbestätigung).</summary>
    Closing,
    /// <summary>Text der Zahlungserinnerung.</summary>
    Reminder,
    /// <summary>E-Mail-Text (Rechnung, Erinnerung).</summary>
    Email,
    /// <summary>Einleitung der Angebots-PDF.</summary>
    OfferIntroduction,
    /// <summary>Schlusstext der Angebots-PDF.</summary>
    OfferClosing,
    /// <summary>E-Mail-Text zum Angebot.</summary>
    OfferEmail,
    /// <summary>E-Mail-Anschreiben zum Monatsabschluss an den Steuerberater.</summary>
    MonthClosingEmail
}
