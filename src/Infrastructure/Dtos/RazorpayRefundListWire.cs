using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Dtos;

/// <summary>A Razorpay collection response: <c>{entity, count, items}</c>.</summary>
internal sealed record RazorpayRefundListWire(
    [property: JsonPropertyName("items")] IReadOnlyList<RazorpayRefundWire> Items);
