using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Time.Testing;
using Razorpay.StandIn;
using Renrelia.Hostpanel.Plugins.Razorpay.Application;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Tests;

/// <summary>
/// One Razorpay account (the stand-in) on a fixed clock, and the gateway created over it with its settings
/// under the plug-in id, as the host hands them in.
/// </summary>
internal sealed class Account
{
    private const string KeyId = "rzp_test_key";
    private const string KeySecret = "key-secret";
    private const string WebhookSecret = "whsec";

    private readonly HttpClient _http;

    public Account()
    {
        Razorpay = new RazorpayStandIn(KeyId, KeySecret, WebhookSecret, Clock);
        _http = new HttpClient(Razorpay);
    }

    public FakeTimeProvider Clock { get; } = new(new DateTimeOffset(2026, 12, 15, 12, 0, 0, TimeSpan.Zero));

    public RazorpayStandIn Razorpay { get; }

    /// <summary>The gateway with the account's keys and webhook secret; later settings replace them.</summary>
    public RazorpayPaymentGateway Gateway(params (string Key, string Value)[] settings) => Gateway(_http, settings);

    public RazorpayPaymentGateway Gateway(HttpClient http, params (string Key, string Value)[] settings) => new(
        new ConfigurationBuilder()
            .AddInMemoryCollection(Settings(("key_id", KeyId), ("key_secret", KeySecret), ("webhook_secret", WebhookSecret)))
            .AddInMemoryCollection(Settings(settings))
            .Build(),
        NullLogger<RazorpayPaymentGateway>.Instance,
        http,
        Clock);

    private static IEnumerable<KeyValuePair<string, string?>> Settings(params (string Key, string Value)[] settings) =>
        settings.Select(s => KeyValuePair.Create("razorpay:" + s.Key, (string?)s.Value));

    public static PaymentInstruction Instruction(string order, long amountMinor = 50_000, string? currency = null) =>
        new(amountMinor, currency, order, "https://shop.example/return");

    /// <summary>A payment link made through the gateway and paid by the customer; answers its id.</summary>
    public async Task<string> PaidLinkAsync(RazorpayPaymentGateway gateway, string order)
    {
        var link = (await gateway.CreatePaymentAsync(Instruction(order), default)).GatewayOrderId;
        Razorpay.Pay(link);
        return link;
    }

    /// <summary>Reads an entity straight from the account, as Razorpay's dashboard would show it.</summary>
    public async Task<JsonObject> ReadAsync(string path)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.razorpay.com" + path);
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(KeyId + ":" + KeySecret)));
        using var response = await _http.SendAsync(request);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsObject();
    }

    public static PluginCall Delivery(byte[] body, string signature, object host) =>
        new(new Dictionary<string, string[]> { ["X-Razorpay-Signature"] = [signature] }, body, host);
}

/// <summary>The host's side of a webhook: it only records which links it was asked to read.</summary>
internal sealed class RecordingHost : IPluginHostPaymentApi
{
    public List<string> Reads { get; } = [];

    public Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct)
    {
        Reads.Add(gatewayOrderId);
        return Task.CompletedTask;
    }
}
