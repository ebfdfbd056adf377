using System.IO;
using System.Text.Json;
using App.Core.Security;

namespace App.Licensing;

/// Der aktuelle Lizenzzustand in einer Datei — verschlüsselt
/// über den `ISecretProtector`; der Testbeginn wird zusätzlich im Testmarker festgehalten.
public sealed class FileLicenseStore : ILicenseStore
{
    /// Pfad der Lizenzdatei.
    private string file;
    /// <summary>
    /// Unprotect returning null is treated as unreadable content, and the empty state is kept.
    /// </summary>
    private ISecretProtector protector;

    /// Der Testmarker außerhalb der Lizenzdatei; `null`, wenn es keinen gibt.
    private ITrialMarker? trialMarker;

    public FileLicenseStore(string file, ISecretProtector protector, ITrialMarker? trialMarker = null)
    {
        this.file = file;
        this.protector = protector;
        this.trialMarker = trialMarker;
    }

    public LicenseState Load()
    {
        // The empty state is the fallback for a missing, unreadable or undecryptable file and for
        // JSON that deserializes to null.
        var state = new LicenseState();
        try
        {
            if (File.Exists(file))
            {
                var plain = protector.Unprotect(File.ReadAllText(file));
                if (plain is not null)
                    state = JsonSerializer.Deserialize<LicenseState>(plain) ?? state;
            }
        }
        // Unlesbare Datei: weiter mit leerem Zustand.
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        { }

        // Kennt der Marker einen früheren Testbeginn als die Datei, gilt der Marker.
        if (trialMarker?.Read() is { } markedStart)
        {
            // The earlier date wins, so deleting or rewriting the licence file cannot restart the
            // trial while the marker survives.
            var better = state.TrialStart is null || markedStart < state.TrialStart.Value;
            state = state with { TrialStart = better ? markedStart : state.TrialStart };
        }
        return state;
    }

    public void Save(LicenseState state)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(file))!;
        Directory.CreateDirectory(dir);
        // The file is written to a temporary file first and then moved over the original, so a
        // crash mid-write leaves the old file intact.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, protector.Protect(JsonSerializer.Serialize(state)));
        // The marker is only updated after the file has been replaced; if writing fails, the
        // exception propagates and the marker stays unchanged.
        File.Move(tmp, file, overwrite: true);
        // Der Marker hält nur den frühesten Start fest.
        if (state.TrialStart is { } first && trialMarker is not null
            && (trialMarker.Read() is not { } marked || first < marked))
            trialMarker.Write(first);
    }
}
