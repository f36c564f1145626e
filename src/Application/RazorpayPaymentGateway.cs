using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Renrelia.Hostpanel.Plugins.Razorpay.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure;
using Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Exceptions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Application;

/// <summary>
/// Takes payments for Hostpanel through Razorpay payment links. The customer opens the link and
/// pays on Razorpay's page. Hostpanel never sees the card.
/// </summary>
public sealed class RazorpayPaymentGateway : PaymentGatewayBase,
    IPaymentPlugin, IPaymentCancelPlugin, IPaymentRefundStatePlugin, IPluginEndpoints
{
    public const string PluginId = "razorpay";

    /// <summary>
    /// A link expires a fixed time after it is made: one created at 12:00 UTC closes 7 × 24 = 168
    /// hours later, at 12:00 UTC seven days on.
    /// </summary>
    public static readonly TimeSpan LinkLifetime = TimeSpan.FromDays(7);

    private const string DefaultCurrency = "INR";

    private readonly ILogger<RazorpayPaymentGateway> _logger;
    private readonly HttpClient _http;
    private readonly TimeProvider _time;
    private readonly RazorpayWebhookEndpoint _webhook;

    /// <summary>The host's HTTP wrapper (send timeout, bounded read), built once and shared by every request.</summary>
    private readonly PluginHttp _pluginHttp = new(TimeProvider.System);

    /// <summary>
    /// The API client the current settings describe. Built the first time it is used and kept for as
    /// long as the settings do not change, so its rate limit is one limit rather than one per request.
    /// </summary>
    private readonly object _clientGate = new();
    /// <summary>
    /// These two fields are read and written only together under _clientGate, so a client is never
    /// paired with options it was not built from.
    /// </summary>
    private RazorpayClientOptions? _clientOptions;
    private IRazorpayApi? _client;

    /// <summary>
    /// Loaded from configuration. The <see cref="IHttpClientFactory"/> overload is for the host.
    /// </summary>
    public RazorpayPaymentGateway(
        IConfiguration configuration,
        ILogger<RazorpayPaymentGateway> logger,
        IHttpClientFactory httpClientFactory)
        : this(configuration, logger, httpClientFactory.CreateClient(PluginId))
    {
    }

    internal RazorpayPaymentGateway(
        IConfiguration configuration,
        ILogger<RazorpayPaymentGateway> logger,
        HttpClient httpClient,
        TimeProvider? timeProvider = null)
        : base(PluginId, configuration, logger)
    {
        _logger = logger;
        _http = httpClient;
        // With no time provider given, the system clock sets link expiry. A caller can pass its
        // own clock to fix that time.
        _time = timeProvider ?? TimeProvider.System;
        _webhook = new RazorpayWebhookEndpoint(new RazorpayWebhookParser(), logger);
    }

    /// <summary>The currency the settings name: the amounts are read and moved in it.</summary>
    public string CurrencyCode => ConfiguredCurrency().Numeric;

    /// <summary>Whether this plugin is set up to charge in the given numeric ISO 4217 currency.</summary>
    public bool AcceptsCurrency(string currencyNumeric) =>
        ChargeableCurrencies().Any(c => string.Equals(c.Numeric, currencyNumeric, StringComparison.Ordinal));

    public async Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // The return URL is checked before any request, so a bad URL never leaves a link open at
        // Razorpay.
        if (!Uri.TryCreate(instruction.ReturnUrl, UriKind.Absolute, out var returnUrl) ||
            returnUrl.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("The return URL must be an absolute https address.", nameof(instruction));

        var link = await CurrentClient().CreatePaymentLinkAsync(
            instruction, CurrencyOf(instruction), RazorpayReferences.ForOrder(instruction.OrderNumber),
            _time.GetUtcNow() + LinkLifetime, ct).ConfigureAwait(false);
        // The link is refused when it has no id or its short URL is not a Razorpay https address,
        // so a customer is only ever sent to Razorpay's page.
        if (string.IsNullOrEmpty(link.Id) || !RazorpayHosts.IsRazorpayHttpsUrl(link.ShortUrl))
            throw new RazorpayApiException("create payment link");
        return new PaymentSession(link.Id, link.ShortUrl);
    }

    /// <summary>
    /// Reads Razorpay's webhook. The secret is loaded at the moment of the call, not captured when the
    /// plugin is wired up, so a change takes hold at once.
    /// </summary>
    public async Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct) =>
        await _webhook.HandleAsync(call, GetConfig(RazorpayConfigKeys.WebhookSecret), ct).ConfigureAwait(false);

    public async Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);
        try
        {
            var link = await CurrentClient().GetPaymentLinkAsync(gatewayOrderId, ct).ConfigureAwait(false);
            return RazorpayPaymentLinkStatusMapper.Map(link, _logger);
        }
        catch (RazorpayApiException ex) when (ex.IsUnknownId)
        {
            // A link Razorpay does not know is answered as Failed, carrying Razorpay's error code.
            // Other API errors still throw.
            return new GatewayPaymentStatus(GatewayPaymentState.Failed, null, ex.ErrorCode);
        }
    }

    public async Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);
        var client = CurrentClient();

        // A link that is no longer open is answered from the server, not treated as a failure, so
        // the caller learns it is too late instead of assuming the request did not reach Razorpay.
        var link = await client.GetPaymentLinkAsync(gatewayOrderId, ct).ConfigureAwait(false);
        // Any status other than Created, Expired or Cancelled, including one not recognised, is
        // answered as AlreadyPaid.
        var status = RazorpayWire.Parse(link.Status, RazorpayPaymentLinkStatus.Unknown);
        if (status != RazorpayPaymentLinkStatus.Created)
        {
            return status is RazorpayPaymentLinkStatus.Expired or RazorpayPaymentLinkStatus.Cancelled
                ? new PaymentCancelResult(PaymentCancelOutcome.AlreadyClosed, link.Id)
                : new PaymentCancelResult(PaymentCancelOutcome.AlreadyPaid, link.Id);
        }

        // The read and the cancel are two requests, and the link can change between them. That is
        // why the cancel's own answer is checked again below.
        var cancelled = await client.CancelPaymentLinkAsync(gatewayOrderId, ct).ConfigureAwait(false);
        if (RazorpayWire.Parse(cancelled.Status, RazorpayPaymentLinkStatus.Unknown)
            is not RazorpayPaymentLinkStatus.Cancelled)
        {
            // Razorpay answered the cancel without reporting the link as cancelled, so it is not
            // reported as success.
            _logger.LogWarning(
                "Razorpay payment link {PaymentLinkId} answered status {Status} to a cancel",
                gatewayOrderId, cancelled.Status);
            throw new RazorpayApiException("cancel payment link");
        }
        return new PaymentCancelResult(PaymentCancelOutcome.Cancelled, cancelled.Id);
    }

    public async Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct)
    {
        // Each call makes a new refund id and skips the lookup of earlier refunds, so every call
        // asks Razorpay for a new refund.
        var refund = await RefundCoreAsync(
            gatewayOrderId, amountMinor, RazorpayReferences.NewRefundId(),
            transactionId: null, isRetryable: false, ct).ConfigureAwait(false);
        return refund.Id ?? throw new RazorpayApiException("refund payment");
    }

    public async Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        // The instruction's own refund id is used, so repeating the same instruction finds the
        // refund already made instead of making another.
        var refund = await RefundCoreAsync(
            instruction.GatewayOrderId, instruction.AmountMinor, instruction.RefundId, instruction.TransactionId,
            isRetryable: true, ct).ConfigureAwait(false);
        return refund.Id ?? throw new RazorpayApiException("refund payment");
    }

    /// <summary>
    /// Answers a refund with the settlement state Razorpay reports for it, creating it when asked.
    /// Re-answering the same instruction finds the refund already made under the same refund id,
    /// so the amount is not refunded twice.
    /// </summary>
    public async Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        var refund = await RefundCoreAsync(
            instruction.GatewayOrderId, instruction.AmountMinor, instruction.RefundId, instruction.TransactionId,
            isRetryable: true, ct).ConfigureAwait(false);
        var result = ToRefundResult(refund);
        // A refund Razorpay reports as failed is thrown here. GetRefundStateAsync returns the same
        // state as a result instead.
        if (result.State == PaymentRefundState.Failed)
        {
            throw new RazorpayApiException("refund payment", RazorpayApiException.TransportFailure, refund.Status);
        }
        return result;
    }

    /// <summary>
    /// Reads the settlement state of a refund started in an earlier call.
    /// </summary>
    public async Task<PaymentRefundResult> GetRefundStateAsync(
        RefundInstruction instruction, string gatewayReference, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(instruction);
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayReference);

        // This reads the refund by Razorpay's refund id, not by the host refund id.
        var refund = await CurrentClient().GetRefundAsync(gatewayReference, ct).ConfigureAwait(false);
        return ToRefundResult(refund);
    }

    private static PaymentRefundResult ToRefundResult(RazorpayRefund refund)
    {
        // A refund without an id, or with a status outside processed, pending and failed, throws
        // rather than being given a guessed state.
        if (string.IsNullOrEmpty(refund.Id))
        {
            throw new RazorpayApiException("read refund", RazorpayApiException.TransportFailure, refund.Status);
        }
        return RazorpayWire.Parse(refund.Status, RazorpayRefundStatus.Unknown) switch
        {
            RazorpayRefundStatus.Processed => PaymentRefundResult.Completed(refund.Id),
            RazorpayRefundStatus.Pending => PaymentRefundResult.Pending(refund.Id),
            RazorpayRefundStatus.Failed => PaymentRefundResult.Failed(refund.Id),
            _ => throw new RazorpayApiException("read refund", RazorpayApiException.TransportFailure, refund.Status),
        };
    }

    private async Task<RazorpayRefund> RefundCoreAsync(
        string gatewayOrderId, long amountMinor, string hostRefundId, string? transactionId,
        bool isRetryable, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gatewayOrderId);
        // Zero and negative amounts are refused before any request. The amount is in minor units,
        // so 150.00 INR is 15000.
        if (amountMinor <= 0)
            throw new ArgumentOutOfRangeException(nameof(amountMinor), amountMinor, "A refund amount must be positive.");

        var client = CurrentClient();
        // A repeated call may find the payment already marked refunded by the first attempt.
        // isRetryable therefore also admits refunded payments, so the earlier refund can still be
        // found.
        var paymentId = await ResolvePaymentIdAsync(client, gatewayOrderId, transactionId, isRetryable, ct)
            .ConfigureAwait(false);

        if (isRetryable)
        {
            // Matching is by host refund id. A failed earlier refund is skipped, so a retry asks
            // again under the same host id.
            var existing = (await client.ListRefundsAsync(paymentId, ct).ConfigureAwait(false))
                .FirstOrDefault(r => r.Id is not null
                                     && string.Equals(r.HostRefundId, hostRefundId, StringComparison.Ordinal)
                                     && RazorpayWire.Parse(r.Status, RazorpayRefundStatus.Unknown) != RazorpayRefundStatus.Failed);
            if (existing?.Id is not null)
            {
                return existing;
            }
        }

        var refund = await client.RefundPaymentAsync(paymentId, amountMinor, hostRefundId, ct).ConfigureAwait(false);
        var state = RazorpayWire.Parse(refund.Status, RazorpayRefundStatus.Unknown);
        // A refund with no id, or with a status that is unknown or failed, is logged and thrown,
        // never returned as started.
        if (string.IsNullOrEmpty(refund.Id) || state is RazorpayRefundStatus.Unknown or RazorpayRefundStatus.Failed)
        {
            _logger.LogWarning(
                "Razorpay refund of payment link {PaymentLinkId} ended with status {Status}",
                gatewayOrderId, refund.Status);
            throw new RazorpayApiException("refund payment", RazorpayApiException.TransportFailure, refund.Status);
        }
        return refund;
    }

    /// <summary>
    /// An explicit id from the caller is used as it stands. Without one, the payment is found on the
    /// link itself.
    /// </summary>
    private static async Task<string> ResolvePaymentIdAsync(
        IRazorpayApi client, string gatewayOrderId, string? transactionId, bool includeRefunded, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(transactionId))
        {
            // An explicit transaction id is trimmed and then used without checking it against the
            // link.
            return transactionId.Trim();
        }

        var link = await client.GetPaymentLinkAsync(gatewayOrderId, ct).ConfigureAwait(false);
        return RazorpayPaymentLinkStatusMapper.FindRefundablePayment(link, includeRefunded)?.Id
               ?? throw new InvalidOperationException(
                   "Razorpay: the payment link has no captured payment that can be refunded.");
    }

    /// <summary>Returns the client the current settings describe, rebuilding it when they change.</summary>
    private IRazorpayApi CurrentClient()
    {
        // Settings are read on every call and outside the lock. A missing key throws before the
        // shared client is touched.
        var options = new RazorpayClientOptions(Require(RazorpayConfigKeys.KeyId), Require(RazorpayConfigKeys.KeySecret));
        lock (_clientGate)
        {
            // A client is rebuilt only when the keys change. Calls with the same keys share one
            // client and therefore one rate limit.
            if (_client is null || _clientOptions is null || !_clientOptions.SameAs(options))
            {
                _client = new RazorpayApiClient(_http, _pluginHttp, options, _logger);
                _clientOptions = options;
            }
            return _client;
        }
    }

    /// <summary>The instruction's ISO 4217 currency, or the configured one when it sends none.</summary>
    private RazorpayCurrency CurrencyOf(PaymentInstruction instruction)
    {
        if (instruction.Currency is null)
        {
            // Only a null currency falls back to the configured one. Any other value must match a
            // chargeable currency's numeric code exactly.
            return ConfiguredCurrency();
        }
        return ChargeableCurrencies()
                   .FirstOrDefault(c => string.Equals(c.Numeric, instruction.Currency, StringComparison.Ordinal))
               ?? throw new ArgumentException(
                   "The payment currency is not one this plugin is set up to charge in.", nameof(instruction));
    }

    /// <summary>
    /// Every currency this plugin is set up to charge in: the configured one, then every extra that is
    /// not already listed.
    /// </summary>
    private IReadOnlyList<RazorpayCurrency> ChargeableCurrencies()
    {
        IReadOnlyList<RazorpayCurrency> extras;
        try
        {
            extras = RazorpayCurrencies.ParseList(GetConfig(RazorpayConfigKeys.ExtraCurrencies));
        }
        catch (FormatException ex)
        {
            // A malformed extra list is reported as a configuration error and keeps the parser's
            // message.
            throw new InvalidOperationException($"Razorpay: the 'extra_currencies' setting is invalid. {ex.Message}", ex);
        }
        var currencies = new List<RazorpayCurrency> { ConfiguredCurrency() };
        // The configured currency stays first and duplicates are dropped. With USD configured and
        // extras INR and USD, the list is USD, INR.
        currencies.AddRange(extras.Where(c => !currencies.Contains(c)));
        return currencies;
    }

    private RazorpayCurrency ConfiguredCurrency()
    {
        var alpha = GetConfig(RazorpayConfigKeys.Currency);
        // A blank setting means INR. Surrounding whitespace is trimmed before the lookup.
        var name = string.IsNullOrWhiteSpace(alpha) ? DefaultCurrency : alpha.Trim();
        return RazorpayCurrencies.FromAlpha(name)
               ?? throw new InvalidOperationException($"Razorpay: '{name}' is not a currency this plugin charges in.");
    }

    /// <summary>
    /// Read at the moment of the call, never captured when the plugin is constructed.
    /// </summary>
    private string Require(string key)
    {
        var value = GetConfig(key);
        return string.IsNullOrWhiteSpace(value)
            ? throw new InvalidOperationException($"Razorpay: '{key}' setting is required.")
            : value;
    }

}
