/*
 * Lists payment link, payment and refund statuses and the handled webhook event types.
 */
namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain.Enums;

internal enum RazorpayPaymentLinkStatus
{
    Unknown = 1,

    Created = 2,

    PartiallyPaid = 3,

    Paid = 4,

    Expired = 5,

    Cancelled = 6,
}

internal enum RazorpayPaymentStatus
{
    Unknown = 1,

    Created = 2,

    Authorized = 3,

    Captured = 4,

    Refunded = 5,

    Failed = 6,
}

internal enum RazorpayRefundStatus
{
    Unknown = 1,

    Pending = 2,

    Processed = 3,

    Failed = 4,
}

internal enum RazorpayWebhookEventType
{
    /// <summary>
    /// This member is zero, so a default-initialised event type reads as Unknown, whereas the
    /// status enums start at one.
    /// </summary>
    Unknown = 0,

    PaymentLinkPaid = 1,

    PaymentLinkExpired = 2,

    PaymentLinkCancelled = 3,
}
