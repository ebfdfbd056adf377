using System.Windows;
using App.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>
/// A single reorderable, optionally hideable dashboard block.
/// </summary>
public sealed partial class DashboardSettingItem : ObservableObject
{
    private readonly Action<DashboardSettingItem, int> _move;
    private readonly Action _changed;

    public DashboardSettingItem(
        DashboardWidget widget, bool visible,
        Action<DashboardSettingItem, int> move, Action changed)
    {
        _move = move;
        _changed = changed;
        Widget = widget;
        // Writes the backing field rather than IsVisible, so building the item does not fire
        // OnIsVisibleChanged and report a change.
        _isVisible = visible;
    }

    public DashboardWidget Widget { get; }
    public string Title => DashboardLayout.Title(Widget);

    [ObservableProperty]
    private bool _isVisible;

    /// <summary>
    /// The owner's move callback gets the step as a signed offset: -1 for up, +1 for down.
    /// </summary>
    [RelayCommand]
    private void MoveUp() => _move(this, -1);

    [RelayCommand]
    private void MoveDown() => _move(this, 1);

    /// <summary>
    /// Reports the change the moment the checkbox flips.
    /// </summary>
    partial void OnIsVisibleChanged(bool value) => _changed();
}

/// <summary>
/// One account-mapping row for the import wizard.
/// </summary>
public sealed partial class AccountRow : ObservableObject
{
    public AccountRow(string key, string label, string? hint = null)
    {
        Key = key;
        Label = label;
        Hint = hint;
    }

    /// <summary>DATEV account number.</summary>
    public string Key { get; }

    /// <summary>DATEV text.</summary>
    public string Label { get; }

    /// <summary>Example beneath the text, e.g. the typical accounts.</summary>
    public string? Hint { get; }

    /// <summary>Our own account; empty = "don't import as an account".</summary>
    [ObservableProperty]
    public partial string? Skr03 { get; set; }

    [ObservableProperty]
    public partial string? Skr04 { get; set; }

    /// <summary>
    /// Lets a control bound without a template show the DATEV text.
    /// </summary>
    public override string ToString() => Label;
}
