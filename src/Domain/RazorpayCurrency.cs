namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain;

/// <summary>
/// A currency Razorpay settles, with its ISO 4217 alphabetic and numeric codes.
/// </summary>
internal sealed record RazorpayCurrency(string Alpha, string Numeric);
