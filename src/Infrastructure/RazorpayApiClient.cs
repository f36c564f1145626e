using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Razorpay.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;
using Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Dtos;
using Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Exceptions;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure;

/// <summary>
/// The real Razorpay wire.
///
/// Everything outbound rides the host's <see cref="PluginHttp"/> wrapper, which applies a timeout to the
/// send and bounds the response read.
/// </summary>
internal sealed class RazorpayApiClient : IRazorpayApi
{
    /// <summary>
    /// HTTP Basic credentials: the key id and secret joined by a colon, then base64-encoded as
    /// UTF-8.
    /// </summary>
    private const string BasicScheme = "Basic";

    /// <summary>Razorpay's word for an identifier it does not recognise.</summary>
    private const int NotFoundStatus = 404;

    /// <summary>Razorpay's word for "you sent the request wrong", rather than "the request was refused".</summary>
    private const int BadRequestStatus = 400;

    /// <summary>The error code Razorpay gives when an identifier is unknown.</summary>
    private const string BadRequestCode = "BAD_REQUEST_ERROR";

    /// <summary>The field name Razorpay reports for a malformed path segment.</summary>
    private const string IdField = "id";

    /// <summary>Bounds the response body the host is willing to buffer.</summary>
    private const int MaxResponseBytes = 1 << 20;

    /// <summary>
    /// The same span is passed twice: once for the send and once for the body read.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    private readonly HttpClient _http;
    private readonly PluginHttp _pluginHttp;
    private readonly AuthenticationHeaderValue _authorization;
    private readonly ILogger _logger;

    public RazorpayApiClient(HttpClient http, PluginHttp pluginHttp, RazorpayClientOptions options, ILogger logger)
    {
        _http = http;
        _pluginHttp = pluginHttp;
        _logger = logger;
        // Built once and shared by every request, so new keys need a new client instance.
        _authorization = new AuthenticationHeaderValue(
            BasicScheme,
            Convert.ToBase64String(Encoding.UTF8.GetBytes(options.KeyId + ":" + options.KeySecret)));
    }

    public async Task<RazorpayPaymentLink> CreatePaymentLinkAsync(
        PaymentInstruction instruction,
        RazorpayCurrency currency,
        string referenceId,
        DateTimeOffset expiresAt,
        CancellationToken ct)
    {
        var json = RazorpayRequests.CreatePaymentLink(instruction, currency, referenceId, expiresAt);
        var body = await SendAsync(HttpMethod.Post, RazorpayEndpoints.PaymentLinks, "create payment link", json, ct);
        return Read<RazorpayPaymentLinkWire>(body, "create payment link").ToDomain();
    }

    public async Task<RazorpayPaymentLink> CancelPaymentLinkAsync(string paymentLinkId, CancellationToken ct)
    {
        var body = await SendAsync(
            HttpMethod.Post, RazorpayEndpoints.CancelPaymentLink(paymentLinkId), "cancel payment link", null, ct);
        return Read<RazorpayPaymentLinkWire>(body, "cancel payment link").ToDomain();
    }

    public async Task<RazorpayPaymentLink> GetPaymentLinkAsync(string paymentLinkId, CancellationToken ct)
    {
        var body = await SendAsync(
            HttpMethod.Get, RazorpayEndpoints.PaymentLink(paymentLinkId), "fetch payment link", null, ct);
        return Read<RazorpayPaymentLinkWire>(body, "fetch payment link").ToDomain();
    }

    public async Task<IReadOnlyList<RazorpayRefund>> ListRefundsAsync(string paymentId, CancellationToken ct)
    {
        var body = await SendAsync(
            HttpMethod.Get, RazorpayEndpoints.PaymentRefunds(paymentId), "list refunds", null, ct);
        var page = Read<RazorpayRefundListWire>(body, "list refunds");
        // A page without an items array reads as no refunds, never as null.
        return (page.Items ?? Array.Empty<RazorpayRefundWire>()).Select(r => r.ToDomain()).ToList();
    }

    public async Task<RazorpayRefund> GetRefundAsync(string refundId, CancellationToken ct)
    {
        var body = await SendAsync(HttpMethod.Get, RazorpayEndpoints.Refund(refundId), "read refund", null, ct);
        return Read<RazorpayRefundWire>(body, "read refund").ToDomain();
    }

    public async Task<RazorpayRefund> RefundPaymentAsync(
        string paymentId, long amountMinor, string hostRefundId, CancellationToken ct)
    {
        var json = RazorpayRequests.Refund(amountMinor, hostRefundId);
        var body = await SendAsync(
            HttpMethod.Post, RazorpayEndpoints.RefundPayment(paymentId), "refund payment", json, ct);
        return Read<RazorpayRefundWire>(body, "refund payment").ToDomain();
    }

    /// <summary>
    /// Sends one request through the host wrapper and returns the body, or turns the failure into the one
    /// typed exception the caller catches.
    ///
    /// The whole outbound call is wrapped, because the wrapper reports a refused or failed transfer as
    /// <see cref="PluginHttpException"/>, whether it happens on the send or on the body read.
    /// </summary>
    private async Task<string> SendAsync(HttpMethod method, string path, string operation, string? jsonBody,
        CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(RazorpayEndpoints.BaseAddress + path));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Authorization = _authorization;
        // Only calls with a body get content. A cancel is a POST with no body at all.
        if (jsonBody is not null)
        {
            request.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
        }

        try
        {
            using var response = await _pluginHttp.SendAsync(_http, request, RequestTimeout, ct);
            // This check runs on the response before any of its body is read.
            PluginHttp.EnsureFinalHost(response, request.RequestUri);

            // The body is read on failure too, so Failure can parse Razorpay's error. The read is
            // capped at 1 << 20 = 1,048,576 bytes.
            var bytes = await _pluginHttp.ReadBoundedAsync(response, MaxResponseBytes, RequestTimeout, ct);
            var text = Encoding.UTF8.GetString(bytes);
            if (response.IsSuccessStatusCode)
            {
                return text;
            }

            // RazorpayApiException does not derive from PluginHttpException, so this throw passes
            // the catch below untouched.
            throw Failure(operation, (int)response.StatusCode, text);
        }
        catch (PluginHttpException ex)
        {
            throw Transport(operation, ex);
        }
    }

    /// <summary>A request the host's wrapper refused — no address, a wrong one, or a transfer it aborted.</summary>
    private RazorpayApiException Transport(string operation, PluginHttpException ex)
    {
        _logger.LogWarning(
            "Razorpay {Operation} failed in transport: {Fault}", operation, ex.Fault);
        // Status 0 with no code or reason marks a call that got no answer to interpret.
        return new RazorpayApiException(operation, RazorpayApiException.TransportFailure, null, null);
    }

    /// <summary>An HTTP answer that was not a usable one.</summary>
    private RazorpayApiException Failure(string operation, int httpStatus, string text)
    {
        string? errorCode = null;
        string? reason = null;
        // A 404 counts as an unknown id even when its body cannot be parsed.
        var isUnknownId = httpStatus == NotFoundStatus;
        try
        {
            var error = JsonSerializer.Deserialize<RazorpayErrorWire>(text, RazorpayJson.Options)?.Error;
            errorCode = error?.Code;
            reason = error?.Reason;
            // A 400 is an unknown id only when the code is BAD_REQUEST_ERROR and the field is
            // "id". Both are compared case-sensitively. Any other 400 stays an ordinary failure.
            isUnknownId = isUnknownId
                || (httpStatus == BadRequestStatus
                    && string.Equals(error?.Code, BadRequestCode, StringComparison.Ordinal)
                    && string.Equals(error?.Field, IdField, StringComparison.Ordinal));
        }
        catch (JsonException)
        {
            // A body that is not Razorpay's error shape still yields a typed exception; the status code
            // carries the meaning.
        }

        // Only the status, code and reason are logged, never the response body.
        _logger.LogWarning(
            "Razorpay {Operation} answered HTTP {Status} {ErrorCode} ({Reason})",
            operation, httpStatus, errorCode, reason);
        return new RazorpayApiException(operation, httpStatus, errorCode, reason, isUnknownId);
    }

    /// <summary>
    /// Deserialises a success body, and turns one that does not fit the shape into the typed failure — the
    /// same exception the rest of the plugin catches, rather than a <c>JsonException</c> leaking out.
    /// </summary>
    private static T Read<T>(string text, string operation) where T : class
    {
        try
        {
            // A body of JSON null deserialises to null and becomes the same status-0 failure as
            // malformed JSON, even after a success status.
            return JsonSerializer.Deserialize<T>(text, RazorpayJson.Options)
                ?? throw new RazorpayApiException(operation, RazorpayApiException.TransportFailure, null, null);
        }
        catch (JsonException ex)
        {
            throw new RazorpayApiException(
                operation, RazorpayApiException.TransportFailure, null, null, innerException: ex);
        }
    }
}
