using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Dtos;

/// <summary>
/// A Razorpay webhook envelope. Razorpay's shape is
/// <c>{event, payload: {payment_link: {entity}}}</c> with a long tail of fields we do
/// not model.
/// </summary>
internal sealed record RazorpayWebhookWire(
    [property: JsonPropertyName("event")] string Event,
    [property: JsonPropertyName("payload")] RazorpayWebhookPayloadWire Payload);

/// <summary>Inner <c>payload</c> of a Razorpay webhook envelope.</summary>
internal sealed record RazorpayWebhookPayloadWire(
    [property: JsonPropertyName("payment_link")] RazorpayWebhookPaymentLinkWire PaymentLink);

/// <summary>Inner <c>payment_link</c> of a Razorpay webhook payload.</summary>
internal sealed record RazorpayWebhookPaymentLinkWire(
    [property: JsonPropertyName("entity")] RazorpayPaymentLinkWire Entity);
