using System.Globalization;
using App.Core;
using App.Licensing;
using Microsoft.Win32;

namespace App.Desktop.Services;

/// <summary>
/// Keeps the trial start in the user's registry as well, outside the data folder, so a new data
/// folder or a deleted licence file does not start the trial again.
/// </summary>
public sealed class RegistryTrialMarker : ITrialMarker
{
    private const string KeyPath = @"Software\" + AppInfo.ProductName;
    private const string ValueName = "TrialStart";

    public DateOnly? Read()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        return key?.GetValue(ValueName) is string text
            && DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
                ? start
                : null;
    }

    public void Write(DateOnly start)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue(ValueName, start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}
