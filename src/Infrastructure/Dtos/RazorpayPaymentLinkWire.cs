using System.Collections.Generic;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Dtos;

/// <summary>
/// A Razorpay payment link entity on the wire (REST and webhooks). Unknown fields are
/// deliberately not modelled.
/// </summary>
internal sealed record RazorpayPaymentLinkWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("short_url")] string ShortUrl,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("payments")] IReadOnlyList<RazorpayLinkPaymentWire>? Payments = null)
{
    /// <summary>
    /// A missing or null payments field maps to an empty list, so the domain link always gets a
    /// non-null payments collection.
    /// </summary>
    public RazorpayPaymentLink ToDomain() => new(
        Id,
        Status,
        ShortUrl,
        Currency,
        (Payments ?? [])
            .Select(static p => p.ToDomain())
            .ToList());
}
