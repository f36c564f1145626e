using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure;

/// <summary>
/// The JSON bodies the client sends.
///
/// Built as <see cref="JsonNode"/> and handed to the wrapper as a string, so no request DTO needs
/// reflection-based serialization.
/// </summary>
internal static class RazorpayRequests
{
    /// <summary>How Razorpay sends the payer back to the return URL.</summary>
    private const string CallbackMethod = "get";

    /// <summary>The refund speed requested from Razorpay.</summary>
    private const string NormalSpeed = "normal";

    /// <summary>Razorpay's own bound on a payment link description.</summary>
    private const int MaxDescriptionLength = 2048;

    /// <summary>
    /// One payment link at a chosen amount in one currency, with a finite expiry, no partial payment, no
    /// reminders, and a return URL.
    /// </summary>
    public static string CreatePaymentLink(
        PaymentInstruction instruction, RazorpayCurrency currency, string referenceId, DateTimeOffset expiresAt)
    {
        // The amount is sent in minor units as given, with no conversion. expire_by is whole Unix
        // seconds, and any fraction of a second is dropped.
        var request = new JsonObject
        {
            ["amount"] = instruction.AmountMinor,
            ["currency"] = currency.Alpha,
            ["accept_partial"] = false,
            ["reference_id"] = referenceId,
            ["expire_by"] = expiresAt.ToUnixTimeSeconds(),
            ["callback_url"] = instruction.ReturnUrl,
            ["callback_method"] = CallbackMethod,
            ["reminder_enable"] = false,
        };

        // A blank description is left out rather than sent empty.
        if (!string.IsNullOrWhiteSpace(instruction.Description))
        {
            // Text over 2048 characters keeps its first 2048. For example, 3000 characters become
            // 2048.
            request["description"] = Truncate(instruction.Description, MaxDescriptionLength);
        }

        var customer = Customer(instruction);
        // The customer object is sent only when at least one of name, email or contact is set. An
        // empty object is never sent.
        if (customer.Count > 0)
        {
            request["customer"] = customer;
        }

        return request.ToJsonString();
    }

    private static JsonObject Customer(PaymentInstruction instruction)
    {
        var customer = new JsonObject();
        if (!string.IsNullOrWhiteSpace(instruction.PayerName))
        {
            customer["name"] = instruction.PayerName;
        }

        if (!string.IsNullOrWhiteSpace(instruction.PayerEmail))
        {
            customer["email"] = instruction.PayerEmail;
        }

        // A null from Normalize leaves contact out.
        var phone = RazorpayPhone.Normalize(instruction.PayerPhone);
        if (phone is not null)
        {
            customer["contact"] = phone;
        }

        return customer;
    }

    /// <summary>
    /// A refund of the given amount at speed <c>normal</c>, recording the host refund id in Razorpay's notes.
    /// </summary>
    public static string Refund(long amountMinor, string hostRefundId) =>
        new JsonObject
        {
            ["amount"] = amountMinor,
            ["speed"] = NormalSpeed,
            ["notes"] = new JsonObject { [RazorpayReferences.RefundNoteKey] = hostRefundId },
        }.ToJsonString();

    /// <summary>
    /// Length counts UTF-16 chars. Text at or under max is returned as is.
    /// </summary>
    private static string Truncate(string text, int max)
        => text.Length <= max ? text : text[..max];
}
