namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain;

/// <summary>
/// Normalises a stored customer phone into the E.164-ish form Razorpay validates against: a '+'
/// followed by digits only, within a bounded length. Rather than ship a number we already know will
/// be refused, an unusable phone is left off the request entirely: a missing phone is harmless, a bad
/// one turns a valid invoice into a Payment.Failed.
/// </summary>
internal static class RazorpayPhone
{
    // Bounds on the whole normalised value, the leading '+' included.
    private const int MinLength = 8;
    private const int MaxLength = 14;

    private static readonly char[] Separators = [' ', '-', '(', ')'];

    /// <summary>Strips the usual punctuation and spacing a phone is written with. Null when the result is not usable.</summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }

        // Only spaces, hyphens and brackets are removed; dots, letters or other marks stay and
        // then fail the digit check.
        var candidate = string.Concat(raw.Split(Separators));

        // A number without a leading '+' is rejected, not prefixed: "+91 98765-43210" becomes
        // "+919876543210" (13 characters, kept), "9876543210" gives null. The length counts the
        // leading '+', so the bounds allow 7 to 13 digits.
        var shaped = candidate.Length >= MinLength
                     && candidate.Length <= MaxLength
                     && candidate[0] == '+'
                     && candidate.Skip(1).All(char.IsAsciiDigit);

        return shaped ? candidate : null;
    }
}
