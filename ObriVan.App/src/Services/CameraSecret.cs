using System.Security.Cryptography;
using System.Text;

namespace ObriVan.App.Services;

/// <summary>
/// A station camera's password as the station register keeps it: sealed for this Windows user on
/// this computer, so the register alone does not give it away.
/// </summary>
public static class CameraSecret
{
    public static string Protect(string password)
        => Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    /// <summary>The password, or null when none is kept or it was sealed by another user or computer.</summary>
    public static string? Unprotect(string? secret)
    {
        if (secret is null) return null;
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(secret), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception error) when (error is CryptographicException or FormatException)
        {
            return null;
        }
    }
}
