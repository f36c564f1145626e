namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain;

/// <summary>
/// Host safety for URLs Razorpay returns: a link URL must be an HTTPS URL on
/// Razorpay's own domain.
/// </summary>
internal static class RazorpayHosts
{
    private const string Domain = "razorpay.com";
    private const string ShortLinkDomain = "rzp.io";

    /// <summary>True if <paramref name="url"/> is an https URL in <c>razorpay.com</c> or <c>rzp.io</c>.</summary>
    public static bool IsRazorpayHttpsUrl(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        (IsOn(uri.Host, Domain) || IsOn(uri.Host, ShortLinkDomain));

    /// <summary>
    /// The host must equal the domain or end with a dot plus the domain. So pay.razorpay.com passes
    /// but notrazorpay.com does not.
    /// </summary>
    private static bool IsOn(string host, string domain) =>
        host.Equals(domain, StringComparison.OrdinalIgnoreCase) ||
        host.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase);
}
