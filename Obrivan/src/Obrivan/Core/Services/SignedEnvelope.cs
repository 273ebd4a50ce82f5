/*
 * Seal joins a base64url body and its ECDSA SHA-256 signature with a dot, and TryOpen reverses
 * this. TryOpen splits the text, decodes both parts, imports a PEM public key and verifies the
 * signature, reporting which step failed.
 */
using System.Security.Cryptography;

namespace ObriVan.Core.Services;

// Envelope format: base64url(body) "." base64url(ECDSA/SHA-256 signature over body)
public static class SignedEnvelope
{
    public enum OpenResult
    {
        Opened = 0,
        Malformed = 1,
        InvalidSignature = 2,
    }

    public static string Seal(byte[] body, ECDsa privateKey) =>
        Base64UrlEncode(body) + "." + Base64UrlEncode(privateKey.SignData(body, HashAlgorithmName.SHA256));

    public static OpenResult TryOpen(string? envelope, string publicKeyPem, out byte[] body)
    {
        body = Array.Empty<byte>();
        // A null envelope, or text with any number of dots other than one, is reported as
        // Malformed.
        var parts = envelope?.Trim().Split('.') ?? Array.Empty<string>();
        if (parts.Length != 2) return OpenResult.Malformed;

        byte[] signature;
        try
        {
            body = Base64UrlDecode(parts[0]);
            signature = Base64UrlDecode(parts[1]);
        }
        catch (FormatException)
        {
            return OpenResult.Malformed;
        }

        using var key = ECDsa.Create();
        try
        {
            key.ImportFromPem(publicKeyPem);
        }
        catch (ArgumentException)
        {
            // A PEM that cannot be imported is reported as InvalidSignature, so Malformed refers
            // only to the envelope text.
            return OpenResult.InvalidSignature;
        }

        return key.VerifyData(body, signature, HashAlgorithmName.SHA256)
            ? OpenResult.Opened
            : OpenResult.InvalidSignature;
    }

    private static string Base64UrlEncode(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // This restores the stripped padding: a 6-character value gets (4 - 6 % 4) % 4 = 2 '='
        // characters, and a multiple of 4 gets none.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        return Convert.FromBase64String(padded);
    }
}
