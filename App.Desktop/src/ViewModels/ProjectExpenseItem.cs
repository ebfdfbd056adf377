/*
 * Wraps an expense list entry for display, turning its date and its net and gross amounts into
 * text through ProjectTexts' shared culture and money formatting.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using App.Data.Services;
using App.Desktop.Services;
using App.Export;
using App.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using IconElement = Wpf.Ui.Controls.IconElement;
using Microsoft.Win32;
using System.Net.Http;
using System.Windows.Threading;
using Serilog;
using App.Mail;

namespace App.Desktop.ViewModels;

public sealed record ProjectExpenseItem(ExpenseListItem Item)
{
    /// <summary>
    /// The fixed pattern yields a dot-separated two-digit day and month and a four-digit year,
    /// whatever the culture's own short-date pattern is.
    /// </summary>
    public string DateText => Item.Date.ToString("dd.MM.yyyy", ProjectTexts.Culture);
    public string NetText => ProjectTexts.Money(Item.Net);
    public string GrossText => ProjectTexts.Money(Item.Gross);
    /// <summary>
    /// Joins the supplier with the formatted net amount, separated by one space.
    /// </summary>
    public override string ToString() => Item.Supplier + " " + NetText;
}
