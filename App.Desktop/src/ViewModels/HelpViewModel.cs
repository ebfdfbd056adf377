using System.Diagnostics;
using App.Core;
using App.Data;
using App.Documents;
using CommunityToolkit.Mvvm.Input;

namespace App.Desktop.ViewModels;

/// <summary>The help page: version, data folder and the handbook.</summary>
public sealed partial class HelpViewModel(DataPaths paths)
{
    public string Version => AppInfo.Version;

    public string DataFolder => paths.Root;

    public IReadOnlyList<MarkdownBlock>? Handbook { get; } = HelpContent.Handbook();

    public bool IsHandbookMissing => Handbook is null;

    [RelayCommand]
    private void OpenDataFolder()
    {
        // Quoted, so a folder with spaces reaches explorer as one argument.
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{paths.Root}\"") { UseShellExecute = true });
    }
}
