using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain;

/// <summary>
/// Razorpay signs the raw body with HMAC-SHA256 keyed by the account's webhook secret and sends the
/// hex digest in X-Razorpay-Signature. Always computed over the exact bytes received — never a
/// re-serialised copy, which will not reproduce key order or escaping.
/// </summary>
internal static class RazorpayWebhookSignature
{
    public static bool IsValid(ReadOnlySpan<byte> body, string? header, string? secret)
    {
        // With no header or no secret there is nothing to compare, so the signature is treated as
        // invalid.
        if (string.IsNullOrWhiteSpace(header) || string.IsNullOrEmpty(secret))
        {
            return false;
        }

        byte[] claimed;
        try
        {
            // Surrounding whitespace is trimmed; either hex case parses, while odd-length or
            // non-hex input throws and fails.
            claimed = Convert.FromHexString(header.Trim());
        }
        catch (FormatException)
        {
            return false;
        }

        // The secret is used as UTF-8 bytes and the body is hashed exactly as received.
        var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), body);

        // FixedTimeEquals also guards the length comparison, so a truncated signature cannot short-circuit.
        return CryptographicOperations.FixedTimeEquals(claimed, expected);
    }
}
