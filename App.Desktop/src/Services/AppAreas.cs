using System.Windows.Media;
using App.Desktop.Resources;

namespace App.Desktop.Services;

/// <summary>
/// Which display name and accent colour belong to which module, kept in one place so the side
/// navigation can tint its icons per module.
/// </summary>
public static class AppAreas
{
    /// <summary>The display name of a sidebar group.</summary>
    public static string GroupName(AppArea area) => area switch
    {
        AppArea.Start => Strings.Area_Start,
        AppArea.Customers => Strings.Area_Customers,
        AppArea.Projects => Strings.Area_Projects,
        AppArea.Documents => Strings.Area_Documents,
        AppArea.Catalog => Strings.Area_Catalog,
        AppArea.Bookkeeping => Strings.Area_Bookkeeping,
        AppArea.Reports => Strings.Area_Reports,
        _ => Strings.Area_Settings,
    };

    /// <summary>Icons and small accents in a module.</summary>
    public static Brush Accent(AppArea area) => Find($"Brand.Area.{area}");

    /// <summary>Filled backgrounds behind a module's icons.</summary>
    public static Brush Tint(AppArea area) => Find($"Brand.Area.{area}.Tint");

    /// <summary>
    /// Falls back to SteelBlue when there is no running Application, the key is missing, or the
    /// resource is not a Brush. For example, Tint(AppArea.Customers) looks up
    /// "Brand.Area.Customers.Tint".
    /// </summary>
    static Brush Find(string key) => System.Windows.Application.Current?.TryFindResource(key) as Brush ?? Brushes.SteelBlue;
}
