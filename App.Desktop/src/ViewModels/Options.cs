/*
 * Builds the fixed value/label lists that the desktop view models bind to combo boxes. There is
 * one static read-only list per domain enum, plus a few literal lists such as VAT rates, charts of
 * accounts and German month names. Each entry pairs a value with a label, taken either from the
 * Strings resources or written literally. The lookup helpers map a stored value back to its entry
 * or label, falling back to the value's own text when nothing matches. Further helpers pick a
 * status chip colour for a project status and compose a document's display title, where invoices
 * get a kind-specific title and progress invoices may carry a sequence number.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using App.Core.Calculation;
using App.Core.Documents;
using App.Core.Domain;
using App.Desktop.Resources;
using App.Desktop.Views.Controls;
using App.Mail;

namespace App.Desktop.ViewModels;

/// <summary>A row for a combo box: the value plus its localized label.</summary>
public sealed record Option<T>(T Value, string Label)
{
    /// <summary>
    /// Returning only the label means any control that renders items through ToString shows the
    /// localized text rather than the enum name. Record equality still compares both Value and
    /// Label.
    /// </summary>
    public override string ToString() => Label;
}

/// <summary>Factory lists: enums → combo options, labelled via the string resources.</summary>
public static class Options
{
    /// <summary>
    /// The order of entries in each list is the order the combo box shows. The labels are read from
    /// Strings once, when the static fields are initialized, so later changes to what Strings
    /// returns do not reach these lists.
    /// </summary>
    public static readonly IReadOnlyList<Option<CustomerType>> CustomerTypes = new[]
    {
        new Option<CustomerType>(CustomerType.Private, Strings.CustomerType_Private), new(CustomerType.Business, Strings.CustomerType_Business),
        new(CustomerType.PublicSector, Strings.CustomerType_PublicSector),
    };

    /// <summary>
    /// Listed as StartTls, SslOnConnect and None. Label falls back to the enum name for any
    /// MailSecurity value not in this list, and Find returns null for it.
    /// </summary>
    public static readonly IReadOnlyList<Option<MailSecurity>> MailSecurities = new[]
    {
        new Option<MailSecurity>(MailSecurity.StartTls, Strings.Mail_Security_StartTls),
        new(MailSecurity.SslOnConnect, Strings.Mail_Security_Ssl),
        new(MailSecurity.None, Strings.Mail_Security_None),
    };

    /// <summary>
    /// The three invoice formats offered for selection, each labelled from the resources.
    /// </summary>
    public static readonly IReadOnlyList<Option<InvoiceFormat>> InvoiceFormats = new[]
    {
        new Option<InvoiceFormat>(InvoiceFormat.Pdf, Strings.InvoiceFormat_Pdf), new(InvoiceFormat.Zugferd, Strings.InvoiceFormat_Zugferd),
        new(InvoiceFormat.XRechnung, Strings.InvoiceFormat_XRechnung),
    };

    /// <summary>
    /// Six line item types. Label and Find search the list from the start, so if a value appeared
    /// twice, the first entry's label would win.
    /// </summary>
    public static readonly IReadOnlyList<Option<LineItemType>> LineItemTypes = new[]
    {
        new Option<LineItemType>(LineItemType.Labor, Strings.ItemType_Labor), new(LineItemType.Material, Strings.ItemType_Material),
        new(LineItemType.Equipment, Strings.ItemType_Equipment), new(LineItemType.Travel, Strings.ItemType_Travel),
        new(LineItemType.Subcontract, Strings.ItemType_Subcontract), new(LineItemType.Other, Strings.ItemType_Other),
    };

    /// <summary>
    /// Three cost kinds, with labels separate from the line item labels even where the names
    /// overlap.
    /// </summary>
    public static readonly IReadOnlyList<Option<CostKind>> CostKinds = new[]
    {
        new Option<CostKind>(CostKind.Labor, Strings.CostKind_Labor), new(CostKind.Material, Strings.CostKind_Material),
        new(CostKind.Other, Strings.CostKind_Other),
    };

    /// <summary>
    /// Ten project statuses in display order. ProjectStatusKind colours these for the chip, with
    /// New and Cancelled falling through to Neutral.
    /// </summary>
    public static readonly IReadOnlyList<Option<ProjectStatus>> ProjectStatuses = new[]
    {
        new Option<ProjectStatus>(ProjectStatus.New, Strings.ProjectStatus_New), new(ProjectStatus.OfferCreated, Strings.ProjectStatus_OfferCreated),
        new(ProjectStatus.OfferAccepted, Strings.ProjectStatus_OfferAccepted), new(ProjectStatus.InProgress, Strings.ProjectStatus_InProgress),
        new(ProjectStatus.Invoiced, Strings.ProjectStatus_Invoiced), new(ProjectStatus.Overdue, Strings.ProjectStatus_Overdue),
        new(ProjectStatus.Dunning, Strings.ProjectStatus_Dunning), new(ProjectStatus.Paid, Strings.ProjectStatus_Paid),
        new(ProjectStatus.Completed, Strings.ProjectStatus_Completed), new(ProjectStatus.Cancelled, Strings.ProjectStatus_Cancelled),
    };

    /// <summary>
    /// Appointment types, each mapped to its resource label.
    /// </summary>
    public static readonly IReadOnlyList<Option<AppointmentType>> AppointmentTypes = new[]
    {
        new Option<AppointmentType>(AppointmentType.Visit, Strings.AppointmentType_Visit),
        new(AppointmentType.Work, Strings.AppointmentType_Work),
        new(AppointmentType.Consultation, Strings.AppointmentType_Consultation),
        new(AppointmentType.Maintenance, Strings.AppointmentType_Maintenance), new(AppointmentType.Other, Strings.AppointmentType_Other),
    };

    /// <summary>
    /// Three appointment statuses: Planned, Done and Cancelled.
    /// </summary>
    public static readonly IReadOnlyList<Option<AppointmentStatus>> AppointmentStatuses = new[]
    {
        new Option<AppointmentStatus>(AppointmentStatus.Planned, Strings.AppointmentStatus_Planned),
        new(AppointmentStatus.Done, Strings.AppointmentStatus_Done), new(AppointmentStatus.Cancelled, Strings.AppointmentStatus_Cancelled),
    };

    /// <summary>
    /// Unlike RecurrenceIntervals below, this list includes None, so an appointment can be set to
    /// not repeat. Both lists reuse the same Recurrence_ strings.
    /// </summary>
    public static readonly IReadOnlyList<Option<AppointmentRecurrence>> AppointmentRecurrences = new[]
    {
        new Option<AppointmentRecurrence>(AppointmentRecurrence.None, Strings.Recurrence_None),
        new(AppointmentRecurrence.Weekly, Strings.Recurrence_Weekly), new(AppointmentRecurrence.Monthly, Strings.Recurrence_Monthly),
        new(AppointmentRecurrence.Quarterly, Strings.Recurrence_Quarterly), new(AppointmentRecurrence.HalfYearly, Strings.Recurrence_HalfYearly),
        new(AppointmentRecurrence.Yearly, Strings.Recurrence_Yearly),
    };

    /// <summary>
    /// Values are plain decimal percentages with literal labels that do not come from the
    /// resources. Decimal equality ignores scale, so Label(VatRates, 19.00m) still finds "19 %". An
    /// unlisted rate such as 16m falls back to its ToString text.
    /// </summary>
    public static readonly IReadOnlyList<Option<decimal>> VatRates = new[]
    {
        new Option<decimal>(19m, "19 %"), new(7m, "7 %"), new(0m, "0 %"),
    };

    /// <summary>
    /// The labels are the fixed codes SKR03 and SKR04 and are not localized.
    /// </summary>
    public static readonly IReadOnlyList<Option<ChartOfAccounts>> ChartsOfAccounts = new[]
    {
        new Option<ChartOfAccounts>(ChartOfAccounts.Skr03, "SKR03"), new(ChartOfAccounts.Skr04, "SKR04"),
    };

    /// <summary>
    /// Two taxation methods: Accrual and Cash.
    /// </summary>
    public static readonly IReadOnlyList<Option<TaxationMethod>> TaxationMethods = new[]
    {
        new Option<TaxationMethod>(TaxationMethod.Accrual, Strings.Taxation_Accrual),
        new(TaxationMethod.Cash, Strings.Taxation_Cash),
    };

    /// <summary>
    /// Eight text template areas. The offer-specific and month-closing variants are separate
    /// values, not modifiers of Introduction, Closing or Email.
    /// </summary>
    public static readonly IReadOnlyList<Option<TextTemplateArea>> TextTemplateAreas = new[]
    {
        new Option<TextTemplateArea>(TextTemplateArea.Introduction, Strings.TemplateArea_Introduction),
        new(TextTemplateArea.Closing, Strings.TemplateArea_Closing), new(TextTemplateArea.OfferIntroduction, Strings.TemplateArea_OfferIntroduction),
        new(TextTemplateArea.OfferClosing, Strings.TemplateArea_OfferClosing), new(TextTemplateArea.Reminder, Strings.TemplateArea_Reminder),
        new(TextTemplateArea.Email, Strings.TemplateArea_Email), new(TextTemplateArea.OfferEmail, Strings.TemplateArea_OfferEmail),
        new(TextTemplateArea.MonthClosingEmail, Strings.TemplateArea_MonthClosingEmail),
    };

    /// <summary>
    /// Four tax cases, each with its own resource label.
    /// </summary>
    public static readonly IReadOnlyList<Option<TaxCase>> TaxCases = new[]
    {
        new Option<TaxCase>(TaxCase.Standard, Strings.TaxCase_Standard), new(TaxCase.Kleinunternehmer, Strings.TaxCase_Kleinunternehmer),
        new(TaxCase.ReverseCharge, Strings.TaxCase_ReverseCharge), new(TaxCase.TaxFree, Strings.TaxCase_TaxFree),
    };

    /// <summary>
    /// Five line kinds, including Text and Title alongside the priced kinds.
    /// </summary>
    public static readonly IReadOnlyList<Option<LineKind>> LineKinds = new[]
    {
        new Option<LineKind>(LineKind.Normal, Strings.LineKind_Normal), new(LineKind.Optional, Strings.LineKind_Optional),
        new(LineKind.Alternative, Strings.LineKind_Alternative), new(LineKind.Text, Strings.LineKind_Text),
        new(LineKind.Title, Strings.LineKind_Title),
    };

    /// <summary>
    /// DocumentTitle uses this list through Label only for types other than Invoice and Reminder.
    /// Those two get their titles from KindLabel and the document subject instead.
    /// </summary>
    public static readonly IReadOnlyList<Option<DocumentType>> DocumentTypes = new[]
    {
        new Option<DocumentType>(DocumentType.Offer, Strings.DocType_Offer), new(DocumentType.OrderConfirmation, Strings.DocType_OrderConfirmation),
        new(DocumentType.Invoice, Strings.DocType_Invoice), new(DocumentType.Cancellation, Strings.DocType_Cancellation),
        new(DocumentType.Reminder, Strings.DocType_Reminder),
    };

    /// <summary>
    /// Eight document statuses in display order.
    /// </summary>
    public static readonly IReadOnlyList<Option<DocumentStatus>> DocumentStatuses = new[]
    {
        new Option<DocumentStatus>(DocumentStatus.Draft, Strings.DocStatus_Draft), new(DocumentStatus.Finalized, Strings.DocStatus_Finalized),
        new(DocumentStatus.Sent, Strings.DocStatus_Sent), new(DocumentStatus.Accepted, Strings.DocStatus_Accepted),
        new(DocumentStatus.Rejected, Strings.DocStatus_Rejected), new(DocumentStatus.PartiallyPaid, Strings.DocStatus_PartiallyPaid),
        new(DocumentStatus.Paid, Strings.DocStatus_Paid), new(DocumentStatus.Cancelled, Strings.DocStatus_Cancelled),
    };

    /// <summary>
    /// These values are strings from DocumentLayout constants, so matching uses
    /// EqualityComparer&lt;string&gt;.Default, which is ordinal and case-sensitive. A stored layout
    /// name that differs only in case finds no entry, and Label then returns the raw string.
    /// </summary>
    public static readonly IReadOnlyList<Option<string>> LayoutTemplates = new[]
    {
        new Option<string>(DocumentLayout.Classic, Strings.Layout_Classic), new(DocumentLayout.Modern, Strings.Layout_Modern),
        new(DocumentLayout.Compact, Strings.Layout_Compact), new(DocumentLayout.Elegant, Strings.Layout_Elegant),
        new(DocumentLayout.Bold, Strings.Layout_Bold), new(DocumentLayout.Minimal, Strings.Layout_Minimal),
    };

    /// <summary>
    /// Two logo positions, with Right listed first.
    /// </summary>
    public static readonly IReadOnlyList<Option<LogoPosition>> LogoPositions = new[]
    {
        new Option<LogoPosition>(LogoPosition.Right, Strings.Layout_LogoRight), new(LogoPosition.Left, Strings.Layout_LogoLeft),
    };

    /// <summary>The twelve months for the monthly close — German display names.</summary>
    public static readonly IReadOnlyList<Option<int>> Months = Enumerable.Range(1, 12)
        .Select(m => new Option<int>(m, CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.GetMonthName(m)))
        .ToList();

    /// <summary>
    /// Five payment methods, with Other as the catch-all entry.
    /// </summary>
    public static readonly IReadOnlyList<Option<PaymentMethod>> PaymentMethods = new[]
    {
        new Option<PaymentMethod>(PaymentMethod.Transfer, Strings.PaymentMethod_Transfer), new(PaymentMethod.Cash, Strings.PaymentMethod_Cash),
        new(PaymentMethod.Card, Strings.PaymentMethod_Card), new(PaymentMethod.PayPal, Strings.PaymentMethod_PayPal),
        new(PaymentMethod.Other, Strings.PaymentMethod_Other),
    };

    /// <summary>
    /// Only actual repeat intervals, so there is no None entry here. Monthly through Yearly share
    /// their labels with AppointmentRecurrences.
    /// </summary>
    public static readonly IReadOnlyList<Option<RecurrenceInterval>> RecurrenceIntervals = new[]
    {
        new Option<RecurrenceInterval>(RecurrenceInterval.Monthly, Strings.Recurrence_Monthly),
        new(RecurrenceInterval.Quarterly, Strings.Recurrence_Quarterly), new(RecurrenceInterval.HalfYearly, Strings.Recurrence_HalfYearly),
        new(RecurrenceInterval.Yearly, Strings.Recurrence_Yearly),
    };

    /// <summary>The <see cref="StatusKind"/> colour for a project's status chip.</summary>
    public static StatusKind ProjectStatusKind(ProjectStatus status) => status switch
    {
        ProjectStatus.OfferAccepted or ProjectStatus.Paid or ProjectStatus.Completed => StatusKind.Success,
        ProjectStatus.Overdue or ProjectStatus.Dunning => StatusKind.Danger,
        ProjectStatus.OfferCreated or ProjectStatus.Invoiced or ProjectStatus.InProgress => StatusKind.Info,
        _ => StatusKind.Neutral,
    };

    /// <summary>
    /// Display title for a document. Invoices show their kind-specific title —
    /// a progress invoice carries its 1-based sequence number;
    /// reminders show their subject.
    /// </summary>
    public static string DocumentTitle(App.Core.Domain.Document d) => d.Type switch
    {
        App.Core.Domain.DocumentType.Invoice => KindLabel(d.Kind, d.Sequence),
        App.Core.Domain.DocumentType.Reminder => string.IsNullOrWhiteSpace(d.Subject) ? Strings.DocType_Reminder : d.Subject,
        _ => Label(DocumentTypes, d.Type),
    };

    /// <summary>
    /// The display name of an invoice kind. Progress invoices carry their 1-based
    /// sequence number when one is given.
    /// </summary>
    public static string KindLabel(App.Core.Domain.InvoiceKind kind, int? sequence = null) => kind switch
    {
        App.Core.Domain.InvoiceKind.Flat => Strings.DocType_FlatInvoice,
        App.Core.Domain.InvoiceKind.Progress => sequence is { } n ? string.Format(Strings.DocType_ProgressInvoiceNumbered, n) : Strings.DocType_ProgressInvoice,
        App.Core.Domain.InvoiceKind.Partial => Strings.DocType_PartialInvoice,
        App.Core.Domain.InvoiceKind.Final => Strings.DocType_FinalInvoice,
        _ => Strings.DocType_Invoice,
    };

    /// <summary>
    /// Scans for the first entry whose Value equals the argument and returns its label. With no
    /// match it returns value.ToString(), or "" when the value is null. Because T is unconstrained,
    /// T? only allows null for reference types such as string; an enum argument is never null.
    /// Example: Label(CustomerTypes, CustomerType.Business) yields Strings.CustomerType_Business,
    /// while an enum value missing from the list yields its name.
    /// </summary>
    public static string Label<T>(IReadOnlyList<Option<T>> options, T? value)
        => options.FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Value, value))?.Label ?? value?.ToString() ?? "";

    /// <summary>
    /// Uses the same first-match search as Label but returns the Option itself, for example to set
    /// a combo box's selected item. It returns null when nothing matches, with no text fallback.
    /// </summary>
    public static Option<T>? Find<T>(IReadOnlyList<Option<T>> options, T? value)
        => options.FirstOrDefault(o => EqualityComparer<T>.Default.Equals(o.Value, value));
}
