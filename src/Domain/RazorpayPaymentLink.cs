/*
 * Holds a payment link's id, status, short URL, currency and the payments recorded against it.
 */
namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain;

internal sealed record RazorpayPaymentLink(
    string Id,
    string Status,
    string ShortUrl,
    string Currency,
    IReadOnlyList<RazorpayLinkPayment> Payments);
