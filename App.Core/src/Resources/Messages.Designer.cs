namespace App.Core.Resources;
public static class Messages
{
    private static global::System.Resources.ResourceManager s_resourceManager;
    public static global::System.Resources.ResourceManager ResourceManager => s_resourceManager ??= new(typeof(Messages));
    public static global::System.Globalization.CultureInfo Culture { get; set; }
    [global::System.Runtime.CompilerServices.MethodImpl(global::System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    [return: global::System.Diagnostics.CodeAnalysis.NotNullIfNotNull("defaultValue")]
    internal static string GetResourceString(string resourceKey, string defaultValue = null) => ResourceManager.GetString(resourceKey, Culture) ?? defaultValue;
    /// <summary>Nummernformat darf nicht leer sein.</summary>
    public static string NumberFormat_Empty => GetResourceString("NumberFormat_Empty");
    /// <summary>Nummernformat ist zu lang.</summary>
    public static string NumberFormat_TooLong => GetResourceString("NumberFormat_TooLong");
    /// <summary>Nummernformat benötigt genau einen Zähler, z.B. {n}.</summary>
    public static string NumberFormat_NeedsOneCounter => GetResourceString("NumberFormat_NeedsOneCounter");
    /// <summary>Unbekannter Platzhalter im Nummernformat: {0}</summary>
    public static string NumberFormat_UnknownPlaceholder => GetResourceString("NumberFormat_UnknownPlaceholder");
    /// <summary>Nummernformat enthält ungültige Zeichen.</summary>
    public static string NumberFormat_InvalidCharacters => GetResourceString("NumberFormat_InvalidCharacters");
    /// <summary>Die Anfangsnummer muss 1 oder größer sein.</summary>
    public static string NumberRange_StartPositive => GetResourceString("NumberRange_StartPositive");
    /// <summary>Die nächste Nummer muss größer sein als die niedrigste Nummer, die schon verwendet wurde ({0}).</summary>
    public static string NumberRange_NotLower => GetResourceString("NumberRange_NotLower");
    /// <summary>IBAN fehlt.</summary>
    public static string Iban_Empty => GetResourceString("Iban_Empty");
    /// <summary>IBAN muss im Format Ländercode + 2 Kontrollziffern + Kontonummer vorliegen.</summary>
    public static string Iban_Format => GetResourceString("Iban_Format");
    /// <summary>Die IBAN muss genau 22 Zeichen lang sein.</summary>
    public static string Iban_Length => GetResourceString("Iban_Length");
    /// <summary>IBAN-Prüfsumme ungültig (Tippfehler?).</summary>
    public static string Iban_Checksum => GetResourceString("Iban_Checksum");
    /// <summary>BIC muss aus 8 oder 11 Zeichen bestehen (z.B. COBADEFFXXX).</summary>
    public static string Bic_Format => GetResourceString("Bic_Format");
    /// <summary>Deutsche USt-IdNr. muss mit DE + 9 Ziffern beginnen.</summary>
    public static string VatId_FormatDe => GetResourceString("VatId_FormatDe");
    /// <summary>USt-IdNr. mit ungültiger Prüfziffer (Tippfehler?).</summary>
    public static string VatId_Checksum => GetResourceString("VatId_Checksum");
    /// <summary>USt-IdNr. muss im EU-Format Ländercode + Kennung vorliegen.</summary>
    public static string VatId_Format => GetResourceString("VatId_Format");
    /// <summary>Steuernummer muss 10-13 Ziffern haben (Ziffern, Bindestrich, Schrägstrich, Leerzeichen zulässig).</summary>
    public static string TaxNumber_Format => GetResourceString("TaxNumber_Format");
    /// <summary>E-Mail-Adresse prüfen.</summary>
    public static string Email_Format => GetResourceString("Email_Format");
    /// <summary>Deutsche Postleitzahl muss 5-stellig sein.</summary>
    public static string PostalCode_FormatDe => GetResourceString("PostalCode_FormatDe");
    /// <summary>PLZ prüfen.</summary>
    public static string PostalCode_Format => GetResourceString("PostalCode_Format");
    /// <summary>Adresse prüfen: mindestens Straße und Ort.</summary>
    public static string Address_Incomplete => GetResourceString("Address_Incomplete");
    /// <summary>Wann der Kleinunternehmer-Status begann, muss angegeben werden.</summary>
    public static string Company_KleinunternehmerSinceRequired => GetResourceString("Company_KleinunternehmerSinceRequired");
    /// <summary>Zahlungsziel prüfen (0–365 Tage).</summary>
    public static string Company_PaymentTermRange => GetResourceString("Company_PaymentTermRange");
    /// <summary>Skontosatz prüfen (0–99,9 %).</summary>
    public static string Company_CashDiscountRange => GetResourceString("Company_CashDiscountRange");
    /// <summary>Skonto braucht Satz und Frist — oder beides leer für: kein Skonto.</summary>
    public static string Company_CashDiscountIncomplete => GetResourceString("Company_CashDiscountIncomplete");
    /// <summary>Kontonummern-Länge prüfen (4–9 Stellen).</summary>
    public static string Company_AccountLengthRange => GetResourceString("Company_AccountLengthRange");
    /// <summary>Wirtschaftsjahr-Beginn prüfen (1–12).</summary>
    public static string Company_FiscalYearStartRange => GetResourceString("Company_FiscalYearStartRange");
    /// <summary>Erinnerungs-Stichtag prüfen (1–28).</summary>
    public static string Company_ReminderDayRange => GetResourceString("Company_ReminderDayRange");
    /// <summary>Firmenname fehlt — Rechnungen gelten ohne diese Angaben nicht als ordentlich (§ 14 Abs. 4 UStG).</summary>
    public static string Missing_CompanyName => GetResourceString("Missing_CompanyName");
    /// <summary>Firmenadresse fehlt — Rechnungen gelten ohne diese Angaben nicht als ordentlich (§ 14 Abs. 4 UStG).</summary>
    public static string Missing_CompanyAddress => GetResourceString("Missing_CompanyAddress");
    /// <summary>Steuernummer oder USt-IdNr. fehlt — Rechnungen gelten ohne diese Angaben nicht als ordentlich (§ 14 Abs. 4 UStG).</summary>
    public static string Missing_TaxNumberOrVatId => GetResourceString("Missing_TaxNumberOrVatId");
    /// <summary>Name des Kunden ist Pflicht.</summary>
    public static string Customer_NameRequired => GetResourceString("Customer_NameRequired");
    /// <summary>Firmenname des Kunden ist Pflicht bei Firmenkunden.</summary>
    public static string Customer_CompanyNameRequired => GetResourceString("Customer_CompanyNameRequired");
    /// <summary>Bitte eine Standortbezeichnung eingeben (z.B. Zentrale, Filiale Mitte) — bei mehreren Standorten wird sie auf Rechnung und in der Liste gezeigt.</summary>
    public static string Customer_SiteLabelRequired => GetResourceString("Customer_SiteLabelRequired");
    /// <summary>Die Leitweg-ID ist für öffentliche Aufträge Pflicht: der Empfang der XRechnung ist ohne sie zurückzuweisen.</summary>
    public static string Customer_BuyerReferenceRequired => GetResourceString("Customer_BuyerReferenceRequired");
    /// <summary>Dieser Kunde kann nicht gelöscht werden — er hat bereits Rechnungen. Zum Schutz der Aufzeichnungen bitte deaktivieren.</summary>
    public static string Customer_DeleteNotAllowed => GetResourceString("Customer_DeleteNotAllowed");
    /// <summary>Kurztext ist Pflicht.</summary>
    public static string Catalog_ShortTextRequired => GetResourceString("Catalog_ShortTextRequired");
    /// <summary>Preis darf nicht negativ sein.</summary>
    public static string Catalog_PriceNegative => GetResourceString("Catalog_PriceNegative");
    /// <summary>USt-Satz muss gültig sein oder leer bleiben.</summary>
    public static string Catalog_VatRateInvalid => GetResourceString("Catalog_VatRateInvalid");
    /// <summary>Die Artikelnummer {0} wird bereits verwendet.</summary>
    public static string Catalog_NumberTaken => GetResourceString("Catalog_NumberTaken");
    /// <summary>Die Einheit „{0}“ gibt es schon.</summary>
    public static string Unit_NameTaken => GetResourceString("Unit_NameTaken");
    /// <summary>Diese Einheit wird noch in Positionen genutzt.</summary>
    public static string Unit_InUse => GetResourceString("Unit_InUse");
    /// <summary>Systemeinheiten können nicht verändert werden.</summary>
    public static string Unit_System => GetResourceString("Unit_System");
    /// <summary>Eigene Firmenstammdaten prüfen.</summary>
    public static string Doc_CompanyNameMissing => GetResourceString("Doc_CompanyNameMissing");
    /// <summary>Firmenadresse ist Pflicht.</summary>
    public static string Doc_CompanyAddressMissing => GetResourceString("Doc_CompanyAddressMissing");
    /// <summary>Steuernummer oder USt-IdNr. ist Pflicht (§ 14 Abs. 4 Nr. 2 UStG).</summary>
    public static string Doc_TaxNumberMissing => GetResourceString("Doc_TaxNumberMissing");
    /// <summary>Kundenauswahl ist Pflicht.</summary>
    public static string Doc_CustomerMissing => GetResourceString("Doc_CustomerMissing");
    /// <summary>Kundenname ist Pflicht (§ 14 Abs. 4 Nr. 1 UStG).</summary>
    public static string Doc_CustomerNameMissing => GetResourceString("Doc_CustomerNameMissing");
    /// <summary>Leistungsempfänger-Adresse ist Pflicht (§ 14 Abs. 4 Nr. 1 UStG).</summary>
    public static string Doc_CustomerAddressMissing => GetResourceString("Doc_CustomerAddressMissing");
    /// <summary>Mindestens eine sichtbare Position ist Pflicht.</summary>
    public static string Doc_NoLines => GetResourceString("Doc_NoLines");
    /// <summary>Position {0}: Kurztext oder Langtext ist Pflicht bei Positionsart Text.</summary>
    public static string Doc_LineEmptyText => GetResourceString("Doc_LineEmptyText");
    /// <summary>Position {0}: Kurztext ist Pflicht.</summary>
    public static string Doc_LineTextMissing => GetResourceString("Doc_LineTextMissing");
    /// <summary>Position {0}: Menge darf nicht 0 sein.</summary>
    public static string Doc_LineQuantityZero => GetResourceString("Doc_LineQuantityZero");
    /// <summary>Position {0}: Einheit ist Pflicht.</summary>
    public static string Doc_LineUnitMissing => GetResourceString("Doc_LineUnitMissing");
    /// <summary>Position {0}: Rabatt muss zwischen 0 und 100% liegen.</summary>
    public static string Doc_LineDiscountRange => GetResourceString("Doc_LineDiscountRange");
    /// <summary>Position {0}: USt-Satz {1:0.##}% ist zum Datum nicht vorhanden.</summary>
    public static string Doc_LineVatInvalid => GetResourceString("Doc_LineVatInvalid");
    /// <summary>Position {0}: Pauschaler Arbeitslohn ist Pflicht (§ 35a Abs. 1 Satz 3 EStG).</summary>
    public static string Doc_LumpSumLaborMissing => GetResourceString("Doc_LumpSumLaborMissing");
    /// <summary>Position {0}: Arbeitslohn darf nicht höher als der Positionsbetrag sein.</summary>
    public static string Doc_LumpSumLaborTooHigh => GetResourceString("Doc_LumpSumLaborTooHigh");
    /// <summary>Leistungsdatum ist Pflicht (§ 14 Abs. 4 Nr. 6 UStG).</summary>
    public static string Doc_ServiceDateMissing => GetResourceString("Doc_ServiceDateMissing");
    /// <summary>Leistungszeitraum von muss früher oder gleich bis sein.</summary>
    public static string Doc_ServicePeriodOrder => GetResourceString("Doc_ServicePeriodOrder");
    /// <summary>Kleinunternehmer-Status der Firma ist nicht gepflegt.</summary>
    public static string Doc_KleinunternehmerNotSet => GetResourceString("Doc_KleinunternehmerNotSet");
    /// <summary>Kleinunternehmer-Regelung gilt bei dieser Firma nicht.</summary>
    public static string Doc_StandardButKleinunternehmer => GetResourceString("Doc_StandardButKleinunternehmer");
    /// <summary>Reverse Charge gilt bei Privatkunden nicht.</summary>
    public static string Doc_ReverseChargePrivate => GetResourceString("Doc_ReverseChargePrivate");
    /// <summary>Ergebnis ist negativ — für Gutschriften „Gutschriften erstellen“ verwenden.</summary>
    public static string Doc_TotalNegative => GetResourceString("Doc_TotalNegative");
    /// <summary>Für Storno „Stornieren“ verwenden.</summary>
    public static string Doc_CancellationPositive => GetResourceString("Doc_CancellationPositive");
    /// <summary>Rabatt Prozent muss zwischen 0 und 100 liegen.</summary>
    public static string Doc_DiscountRange => GetResourceString("Doc_DiscountRange");
    /// <summary>Angebotsdatum ist nach „Gültig bis“.</summary>
    public static string Doc_ValidUntilBeforeDate => GetResourceString("Doc_ValidUntilBeforeDate");
    /// <summary>Dokument ist schon final.</summary>
    public static string Doc_AlreadyFinalized => GetResourceString("Doc_AlreadyFinalized");
    /// <summary>Nur finalisierte Rechnungen können storniert werden.</summary>
    public static string Doc_OnlyInvoicesCancellable => GetResourceString("Doc_OnlyInvoicesCancellable");
    /// <summary>Rechnung ist schon storniert.</summary>
    public static string Doc_AlreadyCancelled => GetResourceString("Doc_AlreadyCancelled");
    /// <summary>Systemzeit liegt vor der letzten festgeschriebenen Aktion — GoBD § 146 AO (Festschreibung) verlangt eine korrekte Systemzeit. Bitte die Systemzeit prüfen.</summary>
    public static string Doc_ClockBehind => GetResourceString("Doc_ClockBehind");
    /// <summary>Der Kleinunternehmer-Zeitraum dieser Firma ist abgelaufen. Bitte mit dem Steuerfachmann klären, bevor Rechnungen ohne USt gestellt werden.</summary>
    public static string Doc_KleinunternehmerExceeded => GetResourceString("Doc_KleinunternehmerExceeded");
    /// <summary>Nur finalisierte Rechnungen (GoBD § 146 AO) mit positivem Restbetrag (§ 22 UStG) können Zahlungen erhalten.</summary>
    public static string Payment_NotPayable => GetResourceString("Payment_NotPayable");
    /// <summary>Zahlungsbetrag ist Pflicht.</summary>
    public static string Payment_AmountRequired => GetResourceString("Payment_AmountRequired");
    /// <summary>Zahlungsbetrag darf nicht negativ sein.</summary>
    public static string Payment_Negative => GetResourceString("Payment_Negative");
    /// <summary>Zahlungsdatum darf nicht in der Zukunft liegen.</summary>
    public static string Payment_DateInFuture => GetResourceString("Payment_DateInFuture");
    /// <summary>Zahlungsdatum darf nicht vor dem Rechnungsdatum liegen — es ging ein Geldbetrag zu, der zum Satz der Rechnung besteuert ist (§ 22 UStG).</summary>
    public static string Payment_DateBeforeInvoice => GetResourceString("Payment_DateBeforeInvoice");
    /// <summary>Abschlagsrechnung braucht ein Auftragsdokument als Quelle.</summary>
    public static string Progress_SourceInvalid => GetResourceString("Progress_SourceInvalid");
    /// <summary>Abschlag Prozent muss zwischen 0 und 100 liegen.</summary>
    public static string Progress_PercentInvalid => GetResourceString("Progress_PercentInvalid");
    /// <summary>Abschlagsbetrag netto ist Pflicht.</summary>
    public static string Progress_AmountInvalid => GetResourceString("Progress_AmountInvalid");
    /// <summary>Summe der Abschläge darf den Auftrag netto nicht übersteigen ({0}).</summary>
    public static string Progress_ExceedsOrder => GetResourceString("Progress_ExceedsOrder");
    /// <summary>Zu diesem Dokument gibt es bereits eine Endrechnung.</summary>
    public static string Final_AlreadyExists => GetResourceString("Final_AlreadyExists");
    /// <summary>Abschlagsrechnung ist storniert.</summary>
    public static string Final_DeductionCancelled => GetResourceString("Final_DeductionCancelled");
    /// <summary>Vorlage fehlt oder ist nicht final.</summary>
    public static string Recurring_TemplateInvalid => GetResourceString("Recurring_TemplateInvalid");
    /// <summary>Bitte einen Namen für die Wiederholung angeben.</summary>
    public static string Recurring_NameMissing => GetResourceString("Recurring_NameMissing");
    /// <summary>Mahnung ist noch nicht fällig.</summary>
    public static string Reminder_NotDue => GetResourceString("Reminder_NotDue");
    /// <summary>Zu dieser Rechnung gibt es schon einen Mahnungsentwurf.</summary>
    public static string Reminder_OpenDraftExists => GetResourceString("Reminder_OpenDraftExists");
    /// <summary>Ausgaben-Kategorie fehlt.</summary>
    public static string Datev_CategoryMissing => GetResourceString("Datev_CategoryMissing");
    /// <summary>Ausgaben-Kategorie hat kein Sachkonto.</summary>
    public static string Datev_CategoryAccountMissing => GetResourceString("Datev_CategoryAccountMissing");
    /// <summary>Lieferant hat keine Personenkontonummer.</summary>
    public static string Datev_CreditorMissing => GetResourceString("Datev_CreditorMissing");
    /// <summary>USt-Satz hat keinen BU-Schlüssel.</summary>
    public static string Datev_TaxKeyMissing => GetResourceString("Datev_TaxKeyMissing");
    /// <summary>Zahlung fehlt.</summary>
    public static string Datev_MoneyAccountMissing => GetResourceString("Datev_MoneyAccountMissing");
    /// <summary>Debitoren-Nr. 10–99999 prüfen.</summary>
    public static string Datev_DebtorInvalid => GetResourceString("Datev_DebtorInvalid");
    /// <summary>Sammeldebitoren-Konto prüfen.</summary>
    public static string Datev_CollectiveDebtorMissing => GetResourceString("Datev_CollectiveDebtorMissing");
    /// <summary>Erlöskonto prüfen.</summary>
    public static string Datev_RevenueAccountMissing => GetResourceString("Datev_RevenueAccountMissing");
    /// <summary>19 % USt</summary>
    public static string Datev_Case_Rate => GetResourceString("Datev_Case_Rate");
    /// <summary>0 % USt</summary>
    public static string Datev_Case_Standard0 => GetResourceString("Datev_Case_Standard0");
    /// <summary>Kleinunternehmer</summary>
    public static string Datev_Case_Kleinunternehmer => GetResourceString("Datev_Case_Kleinunternehmer");
    /// <summary>Reverse Charge</summary>
    public static string Datev_Case_ReverseCharge => GetResourceString("Datev_Case_ReverseCharge");
    /// <summary>Steuerfrei</summary>
    public static string Datev_Case_TaxFree => GetResourceString("Datev_Case_TaxFree");
    /// <summary>Lieferant ist Pflicht.</summary>
    public static string Expense_SupplierMissing => GetResourceString("Expense_SupplierMissing");
    /// <summary>Datum ist Pflicht.</summary>
    public static string Expense_DateMissing => GetResourceString("Expense_DateMissing");
    /// <summary>Datum darf nicht in der Zukunft liegen.</summary>
    public static string Expense_DateInFuture => GetResourceString("Expense_DateInFuture");
    /// <summary>Betrag wird benötigt.</summary>
    public static string Expense_AmountMissing => GetResourceString("Expense_AmountMissing");
    /// <summary>USt-Satz ist nicht gültig.</summary>
    public static string Expense_RateInvalid => GetResourceString("Expense_RateInvalid");
    /// <summary>USt-Betrag braucht einen USt-Satz.</summary>
    public static string Expense_TaxWithoutRate => GetResourceString("Expense_TaxWithoutRate");
    /// <summary>Zahldatum liegt in der Zukunft.</summary>
    public static string Expense_PaidInFuture => GetResourceString("Expense_PaidInFuture");
    /// <summary>Festgeschrieben (§ 146 AO) — nur mit neuer Bemerkung und Stornierung korrigierbar.</summary>
    public static string Expense_Locked => GetResourceString("Expense_Locked");
    /// <summary>Kein Beleg angehängt.</summary>
    public static string Expense_FileMissing => GetResourceString("Expense_FileMissing");
    /// <summary>Nur PDF, JPEG, PNG oder XML (E-Rechnung).</summary>
    public static string Expense_FileTypeInvalid => GetResourceString("Expense_FileTypeInvalid");
    /// <summary>Bezeichnung ist Pflicht.</summary>
    public static string Category_NameMissing => GetResourceString("Category_NameMissing");
    /// <summary>Kategorie wird verwendet und kann nicht gelöscht werden.</summary>
    public static string Category_InUse => GetResourceString("Category_InUse");
    /// <summary>Das Konto {0} ist kein Erlös- oder Aufwandskonto.</summary>
    public static string Category_AccountInvalid => GetResourceString("Category_AccountInvalid");
    /// <summary>{0} entwurf(e) nicht final (GoBD § 146 AO).</summary>
    public static string Closing_Drafts => GetResourceString("Closing_Drafts");
    /// <summary>{0} ausgabe(n) fehlt der Beleg (GoBD).</summary>
    public static string Closing_ExpensesWithoutFile => GetResourceString("Closing_ExpensesWithoutFile");
    /// <summary>Rechnung {0} mit fehlendem oder falschem Hash.</summary>
    public static string Closing_IntegrityDocument => GetResourceString("Closing_IntegrityDocument");
    /// <summary>Ausgabe {0} mit fehlender Belegdatei oder falschem Hash.</summary>
    public static string Closing_IntegrityExpense => GetResourceString("Closing_IntegrityExpense");
    /// <summary>Audit-Kette reißt bei #{0}.</summary>
    public static string Closing_IntegrityAudit => GetResourceString("Closing_IntegrityAudit");
    /// <summary>Alle Aufzeichnungen unverändert.</summary>
    public static string Closing_IntegrityOk => GetResourceString("Closing_IntegrityOk");
    /// <summary>Es ist noch keine E-Mail-Adresse des Steuerberaters hinterlegt — bitte in den Firmendaten eintragen, sonst geht nichts raus.</summary>
    public static string Closing_AdvisorEmailMissing => GetResourceString("Closing_AdvisorEmailMissing");
    /// <summary>Der Steuerberater verbucht die Beträge an seinem Ende — er braucht deine Berater- und Mandantennummer (das 10-stellige Feld im Export). Bitte unter Dienstleister-Profil hinterlegen.</summary>
    public static string Closing_DatevNumbersMissing => GetResourceString("Closing_DatevNumbersMissing");
    /// <summary>Der Monat {0} ist noch nicht geschlossen. Ein Übergabepapier für ihn erstellen? (Jeder Monat wird einzeln erfasst und versiegelt.)</summary>
    public static string Closing_PreviousOpen => GetResourceString("Closing_PreviousOpen");
    /// <summary>Am {0} ging schon ein Übergabepapier an {1}. Trotzdem noch ein weiteres erstellen?</summary>
    public static string Closing_AlreadyTransmitted => GetResourceString("Closing_AlreadyTransmitted");
    /// <summary>Seit der letzten Übergabe sind Belege nachgekommen. Bitte den Übergabemonat aktualisieren, hier sind noch {0} nachzureichen.</summary>
    public static string Closing_LateItems => GetResourceString("Closing_LateItems");
    /// <summary>Keine Daten im Zeitraum.</summary>
    public static string Closing_Empty => GetResourceString("Closing_Empty");
    /// <summary>Übergabepapier bereit: {0} Rechnungen, {1} Belege.</summary>
    public static string Closing_Summary => GetResourceString("Closing_Summary");
    /// <summary>Es ist noch nicht abgeschlossen.</summary>
    public static string Closing_FutureMonth => GetResourceString("Closing_FutureMonth");
    /// <summary>Der BU-Schlüssel {0} darf nur aus bis zu vier Ziffern bestehen — oder leer bleiben.</summary>
    public static string Datev_TaxKeyInvalid => GetResourceString("Datev_TaxKeyInvalid");
    /// <summary>Zum kumulativen Abschnitt gibt es schon eine Abschlagsrechnung — bitte die vorhandene verwenden.</summary>
    public static string Progress_CumulativeDraftExists => GetResourceString("Progress_CumulativeDraftExists");
    /// <summary>Die kumulative Abschnittsrechnung deckt weniger als den bereits abgerechneten Stand ab (offene Abschlagsrechnungen).</summary>
    public static string Progress_CumulativeBelowBilled => GetResourceString("Progress_CumulativeBelowBilled");
    /// <summary>Die Zuordnung der Zahlung von {0} vom {1} ergibt nicht den gebuchten Betrag — bitte eine andere Rechnung wählen oder die Zahlung ignorieren.</summary>
    public static string Bank_SplitMismatch => GetResourceString("Bank_SplitMismatch");
    /// <summary>Bitte einen Titel eingeben.</summary>
    public static string Appointment_TitleRequired => GetResourceString("Appointment_TitleRequired");
    /// <summary>Bitte einen Namen eingeben.</summary>
    public static string TeamMember_NameRequired => GetResourceString("TeamMember_NameRequired");
    /// <summary>Das Ende liegt vor dem Beginn.</summary>
    public static string Appointment_EndBeforeStart => GetResourceString("Appointment_EndBeforeStart");
    /// <summary>Bitte zuerst eine Zeile anklicken.</summary>
    public static string Partial_NothingChosen => GetResourceString("Partial_NothingChosen");
    /// <summary>Bitte einen Projektnamen eingeben.</summary>
    public static string Project_NameRequired => GetResourceString("Project_NameRequired");
    /// <summary>Der Abschluss liegt vor dem Beginn.</summary>
    public static string Project_EndBeforeStart => GetResourceString("Project_EndBeforeStart");
    /// <summary>Dieses Projekt kann nicht gelöscht werden — es hat bereits Rechnungen. Zum Schutz der Aufzeichnungen bitte abschließen oder archivieren.</summary>
    public static string Project_DeleteNotAllowed => GetResourceString("Project_DeleteNotAllowed");
    /// <summary>Für Stornos „Stornieren“ verwenden.</summary>
    public static string Doc_OnlyInvoicesCorrectable => GetResourceString("Doc_OnlyInvoicesCorrectable");
    /// <summary>Diese Rechnung ist schon mit {0} korrigiert.</summary>
    public static string Doc_CorrectionDeducted => GetResourceString("Doc_CorrectionDeducted");
}
