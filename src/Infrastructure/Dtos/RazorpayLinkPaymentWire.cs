using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Dtos;

/// <summary>
/// One payment made against a payment link, in Razorpay's own words.
///
/// Member names follow Razorpay's wire names through <c>[JsonPropertyName]</c>, and the domain sees only
/// the reduced form.
/// </summary>
internal sealed record RazorpayLinkPaymentWire(
    [property: JsonPropertyName("payment_id")] string? PaymentId,
    [property: JsonPropertyName("status")] string? Status,
    [property: JsonPropertyName("amount")] long? Amount)
{
    /// <summary>
    /// Fields pass through as read, nulls included. What a missing status or amount means is
    /// decided past this point.
    /// </summary>
    public RazorpayLinkPayment ToDomain() => new(PaymentId, Status, Amount);
}
