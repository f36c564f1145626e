using System.Text.Json;
using Renrelia.Hostpanel.Plugins.Razorpay.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Dtos;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure;

/// <summary>
/// Turns a signature-verified webhook body into the reduced form; this only shapes bytes that were already
/// verified.
///
/// The payment-link id is the entity's own id. A body that is not valid JSON, or has no payment-link entity,
/// yields null.
/// </summary>
internal sealed class RazorpayWebhookParser : IRazorpayWebhookParser
{
    public RazorpayWebhookEvent? Parse(ReadOnlySpan<byte> body)
    {
        RazorpayWebhookWire? wire;
        try
        {
            // Malformed JSON yields null instead of an exception, so the caller only has to check
            // for null.
            wire = JsonSerializer.Deserialize<RazorpayWebhookWire>(body, RazorpayJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }

        // A missing level anywhere on the path gives null. A blank id also yields no event.
        var paymentLinkId = wire?.Payload?.PaymentLink?.Entity?.Id;
        // An event name that is not recognised still produces an event, typed Unknown with Unknown
        // as the fallback, as long as the link id is present.
        return string.IsNullOrWhiteSpace(paymentLinkId)
            ? null
            : new RazorpayWebhookEvent(RazorpayWire.Parse(wire!.Event, RazorpayWebhookEventType.Unknown), paymentLinkId);
    }
}
