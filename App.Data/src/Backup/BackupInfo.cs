namespace App.Data.Backup;

/// <summary>A backup archive on disk with its manifest.</summary>
public sealed record BackupInfo(string FilePath, BackupManifest Manifest, long SizeBytes)
{
    public string FileName => Path.GetFileName(FilePath);
}

/// <summary>
/// Outcome of a backup: the archive, and the copy in the second folder or why that copy failed.
/// </summary>
public sealed record BackupResult(BackupInfo Backup, string? SecondaryCopyPath, string? SecondaryError);

/// <summary>The unencrypted description stored as manifest.json in every backup.</summary>
public sealed class BackupManifest
{
    public int FormatVersion { get; set; } = 1;
    public DateTime CreatedAtUtc { get; set; }
    public string AppVersion { get; set; } = "";
    public BackupKind Kind { get; set; }
    public bool Encrypted { get; set; }

    /// <summary>Last applied migration.</summary>
    public string? SchemaVersion { get; set; }
    public int CustomerCount { get; set; }
    public int CatalogItemCount { get; set; }

    /// <summary>Number of files besides the database.</summary>
    public int FileCount { get; set; }

    /// <summary>SHA-256 (hex) per archive entry.</summary>
    public Dictionary<string, string> Sha256 { get; set; } = new();
}

/// <summary>The archive is unreadable, damaged or not a backup of this program.</summary>
public sealed class BackupInvalidException(string message) : Exception(message);

/// <summary>The backup is encrypted and the password is missing or wrong.</summary>
public sealed class BackupPasswordException(bool passwordMissing)
    : Exception(passwordMissing ? "backup password required" : "backup password wrong")
{
    public bool PasswordMissing { get; } = passwordMissing;
}
