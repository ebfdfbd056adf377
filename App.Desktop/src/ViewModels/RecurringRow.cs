/*
 * Turns one recurring invoice into display text for name, interval, next date, gross amount and
 * state, where the state is paused, due or active.
 */
using System.Globalization;
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Desktop.ViewModels;

/// <summary>
/// Abo-Zeile als Record mit formatierten Anzeigefeldern.
/// </summary>
public sealed record RecurringRow(RecurringInvoiceRow Item)
{
    /// <summary>
    /// CurrentCulture is captured once, when the type is first used, and is shared by all rows.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Culture = System.Globalization.CultureInfo.CurrentCulture;
    public string Name => Item.Recurring.Name;
    /// <summary>
    /// The interval is shown through the label lookup in the RecurrenceIntervals options.
    /// </summary>
    public string IntervalText => Options.Label(Options.RecurrenceIntervals, Item.Recurring.Interval);
    public string NextText => Item.Recurring.NextDate.ToString("dd.MM.yyyy", Culture);
    public string AmountText => Item.GrossTotal.ToString("#,##0.00 €", Culture);

    /// <summary>
    /// A paused subscription always shows as paused, even when its date has passed; only active
    /// ones are checked for being due against today's date.
    /// </summary>
    public string StateText => Item.Recurring.IsActive
        ? Item.Recurring.IsDue(DateOnly.FromDateTime(DateTime.Today))
            ? Strings.Recurring_Due
            : Strings.Recurring_Active
        : Strings.Recurring_Paused;

    /// <summary>
    /// The text joins name, customer, interval, next date and state with spaces.
    /// </summary>
    public override string ToString() => $"{Name} {Item.CustomerName} {IntervalText} {NextText} {StateText}";
}
