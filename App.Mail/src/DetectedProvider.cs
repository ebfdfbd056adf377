namespace App.Mail;

/// <summary>
/// The result of an auto-detection check — the matching provider entry plus how it was found.
/// </summary>
public sealed record DetectedProvider(MailProviderPreset Preset, DetectionSource Source);
