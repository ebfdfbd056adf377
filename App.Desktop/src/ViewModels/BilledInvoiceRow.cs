/*
 * Immutable row holding preformatted invoice text plus a StatusKind value.
 */
using App.Core.Billing;
using App.Core.Calculation;
using App.Core.Documents;
using App.Core.Domain;
using App.Desktop.Services;
using App.Desktop.Views.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using Wpf.Ui.Appearance;

namespace App.Desktop.ViewModels;

public sealed record BilledInvoiceRow(string Title, string Detail, string Amount, string StatusText, StatusKind StatusKind)
{
    /// <summary>
    /// Joins Title, Amount and StatusText with spaces; Detail and StatusKind are left out.
    /// </summary>
    public override string ToString() => $"{Title} {Amount} {StatusText}";
}
