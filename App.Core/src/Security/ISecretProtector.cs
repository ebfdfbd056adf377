namespace App.Core.Security;

/// <summary>
/// Schützt vertrauliche Werte für die Ablage und stellt sie wieder her.
/// </summary>
public interface ISecretProtector
{
    /// <summary>
    /// Unprotect reverses this; a null result signals tampered or invalid input.
    /// </summary>
    string Protect(string plainText);

    /// <returns>Null bei fehlerhaftem oder verändertem Wert.</returns>
    string? Unprotect(string? protectedText);
}
