namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure;

/// <summary>
/// The Razorpay endpoints the client calls — every path in the plugin, in one place, so a route changes in
/// exactly one spot.
///
/// The plugin creates, reads and cancels a payment link, and issues and reads refunds.
/// </summary>
internal static class RazorpayEndpoints
{
    /// <summary>Where every call is sent — the plugin talks to Razorpay and nothing else.</summary>
    public const string BaseAddress = "https://api.razorpay.com";

    /// <summary>Creates a payment link.</summary>
    public const string PaymentLinks = "/v1/payment_links";

    /// <summary>The number of refunds read per payment in one list call.</summary>
    private const int MaxRefundsListed = 100;

    /// <summary>
    /// Ids are escaped, so a "/" or "?" inside one stays in its own path segment. For example,
    /// "a/b" becomes "a%2Fb".
    /// </summary>
    public static string PaymentLink(string paymentLinkId) =>
        PaymentLinks + "/" + Uri.EscapeDataString(paymentLinkId);

    /// <summary>
    /// Built on PaymentLink so the id gets the same escaping.
    /// </summary>
    public static string CancelPaymentLink(string paymentLinkId) =>
        PaymentLink(paymentLinkId) + "/cancel";

    /// <summary>
    /// Payment ids are escaped the same way as link ids.
    /// </summary>
    public static string RefundPayment(string paymentId) =>
        "/v1/payments/" + Uri.EscapeDataString(paymentId) + "/refund";

    public static string Refund(string refundId) =>
        "/v1/refunds/" + Uri.EscapeDataString(refundId);

    /// <summary>
    /// Every refund on a payment, on one page.
    ///
    /// The count is always sent rather than left to Razorpay's default, so the page size does not move with
    /// their API.
    /// </summary>
    public static string PaymentRefunds(string paymentId) =>
        "/v1/payments/" + Uri.EscapeDataString(paymentId) + "/refunds?count=" + MaxRefundsListed;
}
