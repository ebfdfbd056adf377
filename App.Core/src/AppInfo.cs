namespace App.Core;

/// <summary>The program's name, version and the name of its data folder.</summary>
public static class AppInfo
{
    public const string ProductName = "Norbemex";

    public const string DataFolderName = "Norbemex";

    public static string Version { get; } = typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
}
