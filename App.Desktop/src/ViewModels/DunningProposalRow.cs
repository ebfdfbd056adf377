/*
 * Turns one dunning proposal (an open item plus its proposed level) into the text fields for a
 * proposal list, showing a dash instead of a fee when there is none.
 */
using System.Globalization;
using App.Core.Domain;
using App.Core.Dunning;
using App.Data.Services;
using App.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Desktop.ViewModels;

/// <summary>Ein Mahnvorschlag als Zeile.</summary>
public sealed record DunningProposalRow(OpenItemRow Row, DunningProposal Proposal)
{
    /// <summary>
    /// The culture is captured once, when the type is first used.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;

    public string Number => Row.Invoice.Number ?? "";
    public string LevelText => Proposal.Level.Name;
    public string OpenText => Row.State.Open.ToString("#,##0.00 €", Culture);
    public string DueText => Row.State.DueDate.ToString("dd.MM.yyyy", Culture);

    /// <summary>Mahngebühr als Text; ohne Gebühr kein Euro-Zeichen, sondern Strich.</summary>
    public string FeeText => Proposal.Level.Fee > 0
        ? Proposal.Level.Fee.ToString("#,##0.00 €", Culture)
        : "–";

    /// <summary>
    /// The text joins number, customer, level name and open amount with spaces.
    /// </summary>
    public override string ToString() => $"{Number} {Row.CustomerName} {LevelText} {OpenText}";
}
