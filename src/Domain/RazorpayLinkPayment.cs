/*
 * Holds one payment made against a payment link, with AmountMinor allowed to be null.
 */
namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain;

internal sealed record RazorpayLinkPayment(string Id, string Status, long? AmountMinor);
