namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain;

/// <summary>Currencies Razorpay settles and ISO 4217 numbers for them.</summary>
internal static class RazorpayCurrencies
{
    /// <summary>
    /// Lookups return the first match, so each alpha and numeric code must appear once. Numeric
    /// codes match ordinally, so "36" does not find AUD and "036" does.
    /// </summary>
    private static readonly RazorpayCurrency[] Supported =
    [
        new("AED", "784"),
        new("AUD", "036"),
        new("CAD", "124"),
        new("CHF", "756"),
        new("EUR", "978"),
        new("GBP", "826"),
        new("HKD", "344"),
        new("INR", "356"),
        new("MYR", "458"),
        new("NZD", "554"),
        new("SGD", "702"),
        new("USD", "840"),
    ];

    /// <summary>The currency for an ISO 4217 numeric code, or <c>null</c> if unsupported.</summary>
    public static RazorpayCurrency? FromNumeric(string? numeric) =>
        Supported.FirstOrDefault(c => string.Equals(c.Numeric, numeric, StringComparison.Ordinal));

    /// <summary>
    /// Parses the account setting: comma-separated ISO 4217 alphabetic codes. Duplicates
    /// collapse. Throws <see cref="FormatException"/> on a code this plugin cannot map.
    /// </summary>
    public static IReadOnlyList<RazorpayCurrency> ParseList(string? list) =>
        (list ?? string.Empty).Split(ListSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(alpha => FromAlpha(alpha) ?? throw new FormatException(
            $"'{alpha}' is not a currency this plugin charges in."))
        .Distinct()
        .ToList();

    /// <summary>The currency for an ISO 4217 alphabetic code, or <c>null</c> if unsupported.</summary>
    public static RazorpayCurrency? FromAlpha(string? alpha) =>
        Supported.FirstOrDefault(c => string.Equals(c.Alpha, alpha, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// ParseList trims entries and drops empty ones, so null, "" or " , " give an empty list. Alpha
    /// matching ignores case, so "usd, USD ,eur" gives [USD, EUR].
    /// </summary>
    private const char ListSeparator = ',';
}
