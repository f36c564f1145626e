/*
 * Declares the asynchronous Razorpay calls the plugin makes: creating, cancelling and fetching
 * payment links, and listing, fetching and issuing refunds. Every call accepts a cancellation
 * token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Application.Interfaces;

internal interface IRazorpayApi
{
    Task<RazorpayPaymentLink> CreatePaymentLinkAsync(
        PaymentInstruction instruction,
        RazorpayCurrency currency,
        string referenceId,
        DateTimeOffset expiresAt,
        CancellationToken ct);

    Task<RazorpayPaymentLink> CancelPaymentLinkAsync(string paymentLinkId, CancellationToken ct);

    Task<RazorpayPaymentLink> GetPaymentLinkAsync(string paymentLinkId, CancellationToken ct);

    Task<IReadOnlyList<RazorpayRefund>> ListRefundsAsync(string paymentId, CancellationToken ct);

    Task<RazorpayRefund> GetRefundAsync(string refundId, CancellationToken ct);

    /// <summary>
    /// Issues a refund against a Razorpay payment id, taking the amount as a whole-number long and
    /// a separate host-side refund id.
    /// </summary>
    Task<RazorpayRefund> RefundPaymentAsync(
        string paymentId,
        long amountMinor,
        string hostRefundId,
        CancellationToken ct);
}
