namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain;

/// <summary>Small helpers for wire-level string → enum conversion.</summary>
internal static class RazorpayWire
{
    /// <summary>
    /// Parses a wire value into an enum. Razorpay sends lowercase dotted statuses ("payment.captured") or
    /// lowercase ("captured"); our enum names are PascalCase ("PaymentCaptured", "Captured"). Matching
    /// runs on a letter-only key, so the dots (or underscores) fall away and the case difference with it —
    /// "payment.captured" → "paymentcaptured" → PaymentCaptured, "captured" → Captured.
    /// Unrecognised input returns <paramref name="unknown"/> rather than throwing, so one novel wire
    /// value can never take a webhook (or a remote status check) down with an exception.
    /// </summary>
    public static TEnum Parse<TEnum>(string? raw, TEnum unknown) where TEnum : struct, Enum
    {
        if (string.IsNullOrEmpty(raw))
        {
            return unknown;
        }

        // Dots and underscores are dropped, so "payment_link.paid" becomes "paymentlinkpaid" and
        // matches PaymentLinkPaid.
        var key = raw.Replace("_", string.Empty, StringComparison.Ordinal).Replace(".", string.Empty, StringComparison.Ordinal);
        // This also blocks numeric strings like "3", which Enum.TryParse would otherwise accept as
        // an underlying value.
        if (key.Length == 0 || !key.All(char.IsAsciiLetter))
        {
            return unknown; // anything non-alphabetic can't match a pure-letter enum name
        }
        // IsDefined keeps the result limited to declared members; anything else falls back to
        // unknown.
        return Enum.TryParse<TEnum>(key, ignoreCase: true, out var value) && Enum.IsDefined(value) ? value : unknown;
    }
}
