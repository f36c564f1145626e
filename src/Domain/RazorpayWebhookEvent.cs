/*
 * Pairs a parsed webhook event type with a payment link id that may be null.
 */
using Renrelia.Hostpanel.Plugins.Razorpay.Domain.Enums;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain;

internal sealed record RazorpayWebhookEvent(RazorpayWebhookEventType Type, string? PaymentLinkId);
