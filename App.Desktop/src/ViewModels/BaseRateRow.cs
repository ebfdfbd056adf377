using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Desktop.ViewModels;

/// <summary>
/// Eine Zeile mit einem Basiszinssatz samt Gültigkeitsbeginn.
/// </summary>
public sealed partial class BaseRateRow : ObservableObject
{
    /// <summary>Basiszinssatz in Prozent.</summary>
    [ObservableProperty]
    private decimal percent;

    /// <summary>Gültig ab.</summary>
    [ObservableProperty]
    private DateOnly validFrom;

    /// <summary>
    /// Formats with the current culture, so the decimal separator follows the user's locale; "0.00"
    /// rounds to two places, e.g. 3.625 shows as "3.63 % ab 01.07.2024".
    /// </summary>
    public override string ToString() =>
        Percent.ToString("0.00", CultureInfo.CurrentCulture) + " % ab " +
        ValidFrom.ToString("dd.MM.yyyy", CultureInfo.CurrentCulture);
}
