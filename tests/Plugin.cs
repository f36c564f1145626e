using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Host;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Razorpay.Application;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Tests;

/// <summary>Creates the gateway as the host does, with its settings under the plug-in id.</summary>
internal static class Plugin
{
    public static RazorpayPaymentGateway Gateway(params (string Key, string Value)[] settings) => new(
        new ConfigurationBuilder()
            .AddInMemoryCollection(settings.Select(s => KeyValuePair.Create("razorpay:" + s.Key, (string?)s.Value)))
            .Build(),
        NullLogger<RazorpayPaymentGateway>.Instance,
        new HttpClient());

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
