using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using App.Desktop.Views.Controls;

namespace App.Desktop.ViewModels;

/// <summary>Eine Zeile der Unterlagenliste im Projekt – Art, Nummer, Datum, Betrag, Offen,
/// Status.</summary>
public sealed record ProjectDocumentItem(ProjectDocumentRow Row)
{
    /// <summary>
    /// Invoice rows are labelled by their kind rather than the generic document type.
    /// </summary>
    public string TypeText => Row.Type == DocumentType.Invoice
        ? Options.KindLabel(Row.Kind)
        : Options.Label(Options.DocumentTypes, Row.Type);

    /// <summary>
    /// A document without a number is still a draft and shows the draft label.
    /// </summary>
    public string NumberText => Row.Number ?? Strings.DocStatus_Draft;

    public string DateText => Row.Date.ToString("dd.MM.yyyy", ProjectTexts.Culture);

    /// <summary>Die volle Endsumme des Dokuments.</summary>
    public string AmountText => ProjectTexts.Money(Row.GrossTotal);

    /// <summary>Noch ausstehender Betrag; leer, wenn nichts offen ist.</summary>
    public string OpenText => Row.Open > 0 ? ProjectTexts.Money(Row.Open) : "";

    /// <summary>Bei überfälligen Dokumenten steht das über dem gespeicherten Status.</summary>
    public string StatusText => Row.IsOverdue
        ? Strings.DocStatus_Overdue
        : Options.Label(Options.DocumentStatuses, Row.Status);

    /// <summary>
    /// Overdue takes priority over the stored status and always shows as danger, matching the
    /// status text.
    /// </summary>
    public StatusKind StatusKind => Row.IsOverdue ? StatusKind.Danger
        : Row.Status switch
        {
            DocumentStatus.Paid or DocumentStatus.Accepted => StatusKind.Success,
            DocumentStatus.PartiallyPaid => StatusKind.Warning,
            DocumentStatus.Finalized or DocumentStatus.Sent => StatusKind.Info,
            _ => StatusKind.Neutral,
        };

    public override string ToString() => $"{TypeText} {NumberText} {AmountText}";
}
