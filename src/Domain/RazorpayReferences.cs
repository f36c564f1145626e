using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain;

/// <summary>
/// Correlation values flowing through the Razorpay boundary. Razorpay doesn't return our reference in
/// the link response, so webhooks can only be tied back to a HostPanel record through data we put in
/// the payload ourselves: reference_id correlates the link with the invoice, and `notes` is echoed
/// back on the payment entity so a refund webhook can be matched to the payout it belongs to.
/// </summary>
internal static class RazorpayReferences
{
    /// <summary>
    /// The order number itself when it fits Razorpay's 40-char reference cap; otherwise the first 40
    /// characters of its lowercase SHA-256 hex digest.
    /// </summary>
    public static string ForOrder(string orderNumber)
    {
        // The hash is deterministic, so one order number always yields the same reference.
        const int maxReferenceLength = 40;
        return orderNumber.Length <= maxReferenceLength
            ? orderNumber
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(orderNumber))).Substring(0, maxReferenceLength).ToLowerInvariant();
    }

    /// <summary>
    /// Yields 32 lowercase hex characters with no hyphens, new on every call.
    /// </summary>
    public static string NewRefundId() => Guid.NewGuid().ToString("N");

    /// <summary>
    /// The same key must be used when stamping refund notes and when reading them back from
    /// webhooks.
    /// </summary>
    public const string RefundNoteKey = "hostpanelRefundId";
}
