using System.Text.Json.Serialization;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Dtos;

/// <summary>
/// Razorpay's error body: <c>{"error":{"code":"BAD_REQUEST_ERROR","description":"…","reason":"…",
/// "field":null}}</c>.
///
/// Parsed only so a failed call can say WHY in its message and so the client can tell an unknown identifier
/// from other failures. The description is deliberately not a member, so it never reaches the host's log.
/// </summary>
internal sealed record RazorpayErrorWire([property: JsonPropertyName("error")] RazorpayErrorDetailWire? Error);

/// <summary>
/// Every member is nullable so a partial error body still reads. Field is what lets a 400 be told
/// apart as an unknown id.
/// </summary>
internal sealed record RazorpayErrorDetailWire(
    [property: JsonPropertyName("code")] string? Code,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("field")] string? Field);
