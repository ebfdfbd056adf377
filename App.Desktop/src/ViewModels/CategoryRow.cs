/*
 * Holds one editable category: its name, two account fields, default VAT rate and active flag
 * raise change notifications through source-generated properties. The identifier and creation time
 * can be set only when the row is created.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Desktop.ViewModels;

/// <summary>
/// One row of the accounting-settings category table.
/// </summary>
public sealed partial class CategoryRow : ObservableObject
{
    public Guid Id { get; init; } = Guid.NewGuid();

    [ObservableProperty]
    public partial string Name { get; set; } = "";

    [ObservableProperty]
    public partial string? AccountSkr03 { get; set; }

    [ObservableProperty]
    public partial string? AccountSkr04 { get; set; }

    [ObservableProperty]
    public partial decimal DefaultVatRate { get; set; } = 19m;

    [ObservableProperty]
    public partial bool IsActive { get; set; } = true;

    public DateTime CreatedAt { get; init; }

    public override string ToString() => Name;
}
