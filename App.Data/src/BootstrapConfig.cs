using System.Text.Json;

namespace App.Data;

/// <summary>
/// Welche Datenablage die App verwenden soll, bevor die SQLite-Datei existiert.
/// Das ist der einzige Dateizugriff, der nicht über die Datenbank geht: ohne diese
/// Datei wüsste die App nicht, wo ihre Datenbank liegt.
/// </summary>
/// <param name="DataFolder">Gewählter Ordner; null/leer = Standard.</param>
public sealed record BootstrapConfig(string? DataFolder)
{
    /// <summary>Datei der Einstellung: liegt immer am Standard-Ort.</summary>
    public static string DefaultFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        Core.AppInfo.DataFolderName,
        "bootstrap.json");

    /// <summary>Der wirksame Ordner: Standard, falls keiner gewählt oder leer ist.</summary>
    public string ResolveDataFolder() =>
        string.IsNullOrWhiteSpace(DataFolder) ? DataPaths.DefaultRoot : DataFolder!;

    /// <summary>Fehlende oder beschädigte Datei = Standard, nie ein Absturz.</summary>
    public static BootstrapConfig Load(string file)
    {
        // A missing file is the normal case before any folder has been chosen, so it falls back to
        // the default folder.
        if (!File.Exists(file))
        {
            return new BootstrapConfig(DataFolder: null);
        }

        try
        {
            // The file may contain the JSON literal null, which deserializes to null; that case
            // also falls back to the default. Only JSON errors are caught here, so I/O errors such
            // as a locked file still propagate.
            return JsonSerializer.Deserialize<BootstrapConfig>(File.ReadAllText(file), JsonOptions)
                   ?? new BootstrapConfig(DataFolder: null);
        }
        catch (JsonException)
        {
            return new BootstrapConfig(DataFolder: null);
        }
    }

    public void Save(string file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // The value is written to a temporary file and then moved over the target. A crash during
        // the write therefore leaves the previous bootstrap.json intact, and Load never sees a
        // half-written file.
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(temp, file, overwrite: true);
    }

    /// <summary>
    /// Names use the default case-sensitive property naming, so the file holds a "DataFolder" key.
    /// Renaming that parameter would make existing files load as the default folder.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
    };
}
