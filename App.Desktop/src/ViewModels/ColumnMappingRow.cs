using CommunityToolkit.Mvvm.ComponentModel;

namespace App.Desktop.ViewModels;

/// <summary>
/// One column of the import file in the mapping step: its header, a few sample values and the
/// field it is assigned to (the import field enum as int, 0 = not assigned).
/// </summary>
public sealed partial class ColumnMappingRow : ObservableObject
{
    public string Header { get; init; } = "";
    public string Samples { get; init; } = "";
    public IReadOnlyList<Option<int>> FieldOptions { get; init; } = [];

    [ObservableProperty]
    public partial int Field { get; set; }
}
