/*
 * Builds a request authentication token as the SHA-512 hex hash of body, whitespace-stripped
 * secret and timestamp, prefixed with the trimmed merchant id and a colon, then Base64-encoded as
 * UTF-8. Timestamp formats a UTC time for the timestamp argument, and MaskSecret gives a shortened
 * view of the secret.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace MelveVo.Plugin.Payments.SveaCheckout.Helpers;

public static class SveaAuthHelper
{
    public static string Timestamp(DateTime utc)
    {
        return utc.ToString(SveaCheckoutDefaults.TimestampFormat, CultureInfo.InvariantCulture);
    }

    public static string NormalizeSecret(string secret)
    {
        if (string.IsNullOrEmpty(secret))
        {
            return "";
        }
        StringBuilder sb = new StringBuilder(secret.Length);
        foreach (char c in secret)
        {
            // All whitespace is removed, including inside the value, so a secret pasted with
            // spaces or line breaks hashes the same.
            if (!char.IsWhiteSpace(c))
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    public static string ComputeHash(string body, string secret, string timestamp)
    {
        string prehash = body + NormalizeSecret(secret) + timestamp;
        byte[] bytes = Encoding.UTF8.GetBytes(prehash);
        string hash = Convert.ToHexString(SHA512.HashData(bytes));
        // Convert.ToHexString yields upper case, so the result is lower case unless
        // UseUpperCaseHex is set.
        if (!SveaCheckoutDefaults.UseUpperCaseHex)
        {
            return hash.ToLowerInvariant();
        }
        return hash;
    }

    public static string CreateToken(string merchantId, string secret, string body, string timestamp)
    {
        string raw = (merchantId ?? "").Trim() + ":" + ComputeHash(body, secret, timestamp);
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(raw));
    }

    public static string AuthorizationHeader(string token)
    {
        return "Snap-Authentication: " + token;
    }

    public static string MaskSecret(string secret)
    {
        if (string.IsNullOrWhiteSpace(secret))
        {
            return "(empty)";
        }
        secret = NormalizeSecret(secret);
        // Secrets shorter than eight characters reveal nothing; longer ones show only their first
        // and last two characters around an ellipsis.
        if (secret.Length < 8)
        {
            return "(set)";
        }
        return secret.Substring(0, 2) + "…" + secret.Substring(secret.Length - 2);
    }
}
