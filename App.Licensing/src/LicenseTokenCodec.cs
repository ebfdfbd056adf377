/*
 * Packs a license token into one string: base64url JSON payload, a dot, then a base64url ECDSA
 * SHA-256 signature in fixed-width IEEE P1363 form. Sign builds that string with a private key.
 * Verify checks the signature against an SPKI public key before it deserialises anything. The
 * base64url helpers drop padding when encoding and restore it when decoding.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace App.Licensing;

/// <summary>
/// Serialises license tokens and verifies them against a public key.
/// </summary>
public static class LicenseTokenCodec
{
    /// <summary>
    /// Verifies a signed token. Returns null when the token is malformed or the
    /// signature is invalid, so callers never have to reason about an unverified payload.
    /// </summary>
    public static LicenseToken? Verify(string token, byte[] publicKeySpki)
    {
        if (string.IsNullOrWhiteSpace(token) || publicKeySpki.Length == 0) return null;
        var parts = token.Trim().Split('.');
        // Exactly two parts are accepted: "a.b" passes, while "a.b.c" or a token with no dot
        // returns null.
        if (parts.Length != 2) return null;

        try
        {
            var payload = FromBase64Url(parts[0]);
            var signature = FromBase64Url(parts[1]);

            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKeySpki, out _);
            // The signature covers the raw payload bytes, so the JSON is parsed only after they
            // are proven signed.
            if (!ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return null;
            }
            // Sign serialises with default options and PascalCase names, and case-insensitive
            // matching lets either casing read back.
            return JsonSerializer.Deserialize<LicenseToken>(payload, Json);
        }
        catch (Exception exception) when (
            exception is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            // Bad base64, bad key bytes and bad JSON all become null; other exceptions propagate.
            return null;
        }
    }

    /// <summary>Signs a token.</summary>
    public static string Sign(LicenseToken token, ECDsa privateKey)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(token);
        var signature = privateKey.SignData(payload, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return ToBase64Url(payload) + "." + ToBase64Url(signature);
    }

    public static string ToBase64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] FromBase64Url(string text)
    {
        var padded = text.Replace('-', '+').Replace('_', '/');
        // For a 6-character string the remainder is 2, so two '=' are added to reach 8.
        var remainder = padded.Length % 4;
        if (remainder > 0) padded = padded.PadRight(padded.Length + (4 - remainder), '=');
        return Convert.FromBase64String(padded);
    }

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNameCaseInsensitive = true
    };
}
