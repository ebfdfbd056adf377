using App.Core.Bookkeeping;
using App.Desktop.Resources;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Globalization;

namespace App.Desktop.ViewModels;

/// <summary>
/// One editable VAT row of the expense.
///
/// The user books what was paid, so the row holds the gross amount and the
/// tax: editing the gross recomputes the tax, and the net is what remains.
/// <see cref="Tax"/> is the value that is actually booked – it is displayed,
/// not a remainder that silently changes when the net is restated.
/// </summary>
public sealed partial class ExpenseAmountRow : ObservableObject
{
    /// <summary>
    /// This flag stops a gross change from recomputing the tax while Load restores stored values or
    /// while the tax is being derived.
    /// </summary>
    private bool _calculating;

    public ExpenseAmountRow(decimal rate)
    {
        Rate = rate;
    }

    /// <summary>VAT rate of this row. Fixed – restating the net never changes it.</summary>
    public decimal Rate { get; }

    public string RateText => Rate.ToString("0.##", CultureInfo.CurrentCulture) + " %";
    public bool HasTax => Rate != 0m;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Net))]
    private decimal _gross;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Net))]
    private decimal _tax;

    public decimal Net => Gross - Tax;

    public event EventHandler? Changed;

    /// <summary>
    /// The gross is set first under the flag, so the stored tax is kept even when it differs from
    /// the rate-derived value.
    /// </summary>
    public void Load(decimal net, decimal tax)
    {
        _calculating = true;
        Gross = net + tax;
        Tax = tax;
        _calculating = false;
    }

    partial void OnGrossChanged(decimal value)
    {
        if (!_calculating)
        {
            _calculating = true;
            // The tax is whatever remains after NetFromGross, so Net equals that method's result
            // exactly.
            Tax = value - ExpenseRules.NetFromGross(value, Rate);
            _calculating = false;
        }

        // This is raised for loads as well as user edits.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    partial void OnTaxChanged(decimal value) => Changed?.Invoke(this, EventArgs.Empty);

    public override string ToString() => RateText;
}
