/*
 * Builds the display line for one payment in a list, appending optional extras only when they
 * carry a value.
 */
using System.Globalization;
using App.Core.Domain;
using App.Desktop.Resources;

namespace App.Desktop.ViewModels;

/// <summary>Zeilen-Wrapper mit lokalisiertem Anzeigetext für die Zahlungs-Liste.</summary>
public sealed record PaymentRow(Payment Payment)
{
    /// <summary>
    /// Captured once when the type is first used, so later culture changes don't affect formatting.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.CurrentCulture;

    public string Text
    {
        get
        {
            var text = $"{Payment.Date.ToString("dd.MM.yyyy", Culture)}: {Payment.Amount.ToString("#,##0.00 €", Culture)} ({Options.Label(Options.PaymentMethods, Payment.Method)})";

            // Each extra is appended with a " · " separator only if positive; a zero discount adds
            // nothing.
            if (Payment.CashDiscount > 0m)
                text += " · " + string.Format(Culture, Strings.Payment_RowCashDiscount, Payment.CashDiscount.ToString("#,##0.00 €", Culture));
            if (Payment.RetainedConstructionTax > 0m)
                text += " · " + string.Format(Culture, Strings.Payment_RowRetained, Payment.RetainedConstructionTax.ToString("#,##0.00 €", Culture));
            if (!string.IsNullOrWhiteSpace(Payment.Note))
                text += " · " + Payment.Note;

            return text;
        }
    }

    /// <summary>
    /// Anything formatting the row via ToString shows the same text.
    /// </summary>
    public override string ToString() => Text;
}
