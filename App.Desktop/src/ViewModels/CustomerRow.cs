/*
 * Wraps a customer list item for display, turning its type and locked flag into text.
 */
using App.Core.Domain;
using App.Data.Services;
using App.Desktop.Resources;
using System.ComponentModel;

namespace App.Desktop.ViewModels;

public sealed record CustomerRow(CustomerListItem Item)
{
    public string TypeText => Options.Label(Options.CustomerTypes, Item.Type);
    /// <summary>
    /// Unlocked customers get an empty string.
    /// </summary>
    public string StatusText => Item.IsLocked ? Strings.Customer_Locked : "";
    public override string ToString() => Item.DisplayName;
}
