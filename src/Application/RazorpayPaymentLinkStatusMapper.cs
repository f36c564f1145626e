using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Application;

/// <summary>
/// Reads a Razorpay payment link's live status. Split out of the facade so reading the state never
/// needs to construct the whole plugin and its HTTP pipeline.
/// </summary>
internal static class RazorpayPaymentLinkStatusMapper
{
    /// <summary>
    /// A status that is not recognised maps to Pending, so an unrecognised status never counts as
    /// paid or failed.
    /// </summary>
    public static GatewayPaymentStatus Map(RazorpayPaymentLink link, ILogger logger) =>
        RazorpayWire.Parse(link.Status, RazorpayPaymentLinkStatus.Unknown) switch
        {
            // A paid link with a payment that reports no amount or an unknown currency stays pending
            // rather than being applied at face value from a figure the plugin cannot read.
            RazorpayPaymentLinkStatus.Paid => MapPaid(link, logger),
            RazorpayPaymentLinkStatus.Expired or RazorpayPaymentLinkStatus.Cancelled =>
                new GatewayPaymentStatus(GatewayPaymentState.Failed, null, link.Status),
            // Every other status is reported as not done yet.
            _ => new GatewayPaymentStatus(GatewayPaymentState.Pending, null, link.Status),
        };

    /// <summary>
    /// The last captured payment on a link. With <paramref name="includeRefunded"/> a refunded one
    /// qualifies too, so the same payment is found when it is refunded a second time.
    /// </summary>
    public static RazorpayLinkPayment? FindRefundablePayment(RazorpayPaymentLink link, bool includeRefunded)
    {
        // The last matching payment in the link's list wins. With a failed payment followed by a
        // captured one, the captured one is returned.
        return link.Payments.LastOrDefault(p =>
        {
            var status = RazorpayWire.Parse(p.Status, RazorpayPaymentStatus.Unknown);
            return status == RazorpayPaymentStatus.Captured
                   || (includeRefunded && status == RazorpayPaymentStatus.Refunded);
        });
    }

    private static GatewayPaymentStatus MapPaid(RazorpayPaymentLink link, ILogger logger)
    {
        var payment = FindRefundablePayment(link, includeRefunded: false);
        if (payment is null)
        {
            // The suffix records why a paid link is still pending. Here no captured payment was
            // found.
            return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, link.Status + "/none");
        }

        // The currency comes from the link, since the payment carries none of its own. The amount
        // comes from the payment.
        var currency = RazorpayCurrencies.FromAlpha(link.Currency);
        // The amount must be present and above zero, and the currency one this plugin knows.
        if (payment.AmountMinor is not { } amountMinor || amountMinor <= 0 || currency is null)
        {
            logger.LogWarning(
                "Razorpay payment link {PaymentLinkId} is paid but reports no usable amount or currency, so it stays pending",
                link.Id);
            return new GatewayPaymentStatus(GatewayPaymentState.Pending, null, link.Status + "/unverified");
        }

        return new GatewayPaymentStatus(GatewayPaymentState.Paid, payment.Id, link.Status + "/" + payment.Status,
            amountMinor, currency.Numeric);
    }
}
