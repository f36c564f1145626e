using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Host;
using Renrelia.Hostpanel.Plugins.Razorpay.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain.Enums;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Application;

/// <summary>
/// Confirms a Razorpay webhook for Hostpanel: verifies its signature and turns the body into the one
/// fact Hostpanel acts on, <i>something changed for this payment link, read it again</i>.
/// </summary>
/// <remarks>
/// The event itself is not applied. Hostpanel reads the link's current state on its own and applies
/// that state rather than the event.
/// </remarks>
internal sealed class RazorpayWebhookEndpoint
{
    /// <summary>The header Razorpay signs the delivery under.</summary>
    private const string SignatureHeader = "X-Razorpay-Signature";

    /// <summary>The one problem code a webhook can be turned away with.</summary>
    private const string RefusedCode = "webhook_refused";

    private const int ForbiddenStatus = 403;
    private const int OkStatus = 200;
    private const string PlainText = "text/plain";

    /// <summary>Razorpay reads only the status, so the body says nothing.</summary>
    private static readonly byte[] Acknowledgement = "ok"u8.ToArray();

    private readonly IRazorpayWebhookParser _parser;
    private readonly ILogger _logger;

    public RazorpayWebhookEndpoint(IRazorpayWebhookParser parser, ILogger logger)
    {
        _parser = parser;
        _logger = logger;
    }

    public async Task<PluginReply> HandleAsync(PluginCall call, string? secret, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(call);
        // Only the first value of the signature header is checked.
        var signature = call.Headers.TryGetValue(SignatureHeader, out var values) ? values.FirstOrDefault() : null;
        // With no secret set, every delivery is refused. Both refusals give the same 403 and code.
        if (string.IsNullOrEmpty(secret) || !RazorpayWebhookSignature.IsValid(call.Body.Span, signature, secret))
        {
            _logger.LogWarning("A Razorpay webhook was refused: no webhook secret is set or the signature is wrong");
            return PluginReply.Problem(ForbiddenStatus, RefusedCode);
        }

        // The body is parsed only after its signature has been verified.
        var webhookEvent = _parser.Parse(call.Body.Span);
        // A verified event of an unrecognised type, or from a host without the payment API, is
        // still acknowledged with 200.
        if (webhookEvent is { Type: not RazorpayWebhookEventType.Unknown } &&
            call.Host is IPluginHostPaymentApi paymentApi)
        {
            // Only the link id is passed on. The host reads the link's state itself.
            await paymentApi.RequestOrderReadAsync(webhookEvent.PaymentLinkId, ct).ConfigureAwait(false);
        }
        return PluginReply.Raw(OkStatus, Acknowledgement, PlainText);
    }
}
