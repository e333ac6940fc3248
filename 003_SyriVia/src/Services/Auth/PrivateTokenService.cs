/*
 * Creates prefixed random private tokens and checks a presented token against a stored SHA-256
 * hash. ComputeHash feeds both the stored value and Matches.
 */
using System.Security.Cryptography;
using System.Text;
namespace SyriVia.Services.Auth;

public static class PrivateTokenService
{
    public const string Prefix = "pt_syncnfe_";

    public static string Generate()
    {
        var secret = RandomNumberGenerator.GetBytes(32);
        // 32 bytes give 43 URL-safe Base64 characters once the single '=' pad is trimmed.
        var rendered = Convert.ToBase64String(secret).TrimEnd('=').Replace('+','-').Replace('/','_');
        return Prefix + rendered;
    }

    /// <summary>
    /// Trims before hashing, so surrounding whitespace does not change the hash. Null or blank
    /// input gives null, which Matches treats as no match.
    /// </summary>
    public static byte[]? ComputeHash(string? privateToken)
        => string.IsNullOrWhiteSpace(privateToken)
            ? null
            : SHA256.HashData(Encoding.UTF8.GetBytes(privateToken.Trim()));

    public static bool Matches(string? privateToken, byte[]? expectedHash)
    {
        if (expectedHash == null || expectedHash.Length != 32) return false;
        var actualHash = ComputeHash(privateToken);
        return actualHash != null && actualHash.Length == expectedHash.Length
            && CryptographicOperations.FixedTimeEquals(actualHash, expectedHash);
    }
}
