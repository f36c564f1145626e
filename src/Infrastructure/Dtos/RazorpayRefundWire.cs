using System.Text.Json;
using System.Text.Json.Serialization;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Dtos;

/// <summary>
/// A Razorpay refund entity on the wire. Refund notes are free-form, so the notes stay
/// raw and only the plugin's own <c>hostpanelRefundId</c> marker is read.
/// </summary>
internal sealed record RazorpayRefundWire(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("notes")] JsonElement? Notes = null)
{
    public RazorpayRefund ToDomain()
    {
        string? tag = null;
        // The tag stays null unless notes is a JSON object whose hostpanelRefundId is a string. An
        // absent, null or numeric marker gives no tag instead of throwing.
        if (Notes is { ValueKind: JsonValueKind.Object } notes &&
            notes.TryGetProperty(RazorpayReferences.RefundNoteKey, out var idElement) &&
            idElement.ValueKind == JsonValueKind.String)
        {
            tag = idElement.GetString();
        }
        return new RazorpayRefund(Id, Status, tag);
    }
}
