using System.Security.Cryptography;
using App.Core.Security;

namespace App.Desktop.Services;

/// <summary>
/// Schützt Geheimnisse mit DPAPI, gebunden an das angemeldete Windows-Benutzerkonto.
/// Der Entropie-Schlüssel macht getrennt gespeicherte Werte zusätzlich an die App gebunden.
/// Auf anderem Windows-Profil oder anderem Rechner sind die Werte unlesbar — getrennt
/// gesicherte Datenbanken bleiben so ohne die Secrets wertlos.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    /// <summary>
    /// Changing this text makes every previously stored value unreadable.
    /// </summary>
    private static readonly byte[] Entropy =
        System.Text.Encoding.UTF8.GetBytes("HandwerkerApp.Secrets.v1");

    public string Protect(string plainText)
    {
        var data = System.Text.Encoding.UTF8.GetBytes(plainText);
        // CurrentUser scope: only the same Windows account can decrypt.
        var protectedData = ProtectedData.Protect(data, Entropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedData);
    }

    public string? Unprotect(string protectedText)
    {
        try
        {
            // Malformed Base64 throws FormatException; a wrong user, machine or entropy throws
            // CryptographicException.
            var protectedData = Convert.FromBase64String(protectedText);
            var data = ProtectedData.Unprotect(protectedData, Entropy, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(data);
        }
        catch (Exception exception) when (exception is CryptographicException or FormatException)
        {
            // Unreadable values become null rather than an exception, so callers must treat null
            // as a missing secret.
            return null;
        }
    }
}
