// Example host: the host's part and no more. It builds configuration (environment, then command line),
// logging and the named HttpClient "razorpay" over the Razorpay stand-in (stubs/Razorpay), creates the
// gateway through its public constructor as the host does, and runs one command a line from standard input.
using System.Text;
using Hostpanel.Sdk.Plugins.Endpoints;
using Hostpanel.Sdk.Plugins.Host;
using Hostpanel.Sdk.Plugins.Payment;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Razorpay.StandIn;
using Renrelia.Hostpanel.Plugins.Razorpay.Application;

var configuration = new ConfigurationBuilder().AddEnvironmentVariables().AddCommandLine(args).Build();
var razorpay = new RazorpayStandIn(
    Setting("account:key_id"), Setting("account:key_secret"), Setting("account:webhook_secret"));
using var services = new ServiceCollection()
    .AddLogging(logging => logging.SetMinimumLevel(LogLevel.Warning)
        .AddConsole(console => console.LogToStandardErrorThreshold = LogLevel.Trace))
    .AddHttpClient(RazorpayPaymentGateway.PluginId).ConfigurePrimaryHttpMessageHandler(() => razorpay).Services
    .BuildServiceProvider();
var gateway = new RazorpayPaymentGateway(
    configuration,
    services.GetRequiredService<ILogger<RazorpayPaymentGateway>>(),
    services.GetRequiredService<IHttpClientFactory>());
var host = new ExampleHost(gateway);

while (Console.ReadLine() is { } line)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }
    try
    {
        Console.WriteLine(await RunAsync(words));
    }
    catch (Exception ex)
    {
        Console.WriteLine($"{ex.GetType().Name}: {ex.Message}");
    }
}

async Task<object> RunAsync(string[] words) => words switch
{
    ["currency", var numeric] =>
        $"CurrencyCode {gateway.CurrencyCode}; accepts {numeric}: {gateway.AcceptsCurrency(numeric)}",
    ["create", var amount, var currency, var order, var returnUrl, ..] => await gateway.CreatePaymentAsync(
        new PaymentInstruction(long.Parse(amount), currency == "-" ? null : currency, order, returnUrl,
            PayerEmail: words.ElementAtOrDefault(5), PayerPhone: words.ElementAtOrDefault(6)), default),
    ["status", var link] => await gateway.GetStatusAsync(link, default),
    ["pay", var link] => await PayAsync(link),
    ["cancel", var link] => await gateway.CancelPaymentAsync(link, default),
    ["refund", var link, var amount] => await gateway.RefundAsync(link, long.Parse(amount), default),
    ["refund", var link, var amount, var refundId] =>
        await gateway.RefundAsync(new RefundInstruction(link, long.Parse(amount), refundId), default),
    ["refund-start", var link, var amount, var refundId] =>
        await gateway.StartRefundAsync(new RefundInstruction(link, long.Parse(amount), refundId), default),
    ["refund-state", var link, var refundId, var razorpayRefundId] =>
        await gateway.GetRefundStateAsync(new RefundInstruction(link, 0, refundId), razorpayRefundId, default),
    _ => "Commands: currency NUMERIC | create AMOUNT CURRENCY|- ORDER RETURN_URL [EMAIL] [PHONE] | status LINK | " +
         "pay LINK | cancel LINK | refund LINK AMOUNT [REFUND_ID] | refund-start LINK AMOUNT REFUND_ID | " +
         "refund-state LINK REFUND_ID RAZORPAY_REFUND_ID",
};

// The customer pays on Razorpay's page; Razorpay's signed webhook then reaches the plug-in through the host.
async Task<string> PayAsync(string link)
{
    var (body, signature) = razorpay.Pay(link);
    var headers = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) { ["X-Razorpay-Signature"] = [signature] };
    var reply = await gateway.HandleAsync(new PluginCall(headers, body, host), default);
    return $"webhook answered {reply.Status} {Encoding.UTF8.GetString(reply.Body)}";
}

string Setting(string key) => configuration[key] ?? throw new InvalidOperationException($"Set {key} to start the example.");

/// <summary>The host's payment side: asked to read a link again, it reads it through the plug-in and prints the state.</summary>
internal sealed class ExampleHost(RazorpayPaymentGateway gateway) : IPluginHostPaymentApi
{
    public async Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct) =>
        Console.WriteLine($"host read {gatewayOrderId}: {await gateway.GetStatusAsync(gatewayOrderId, ct).ConfigureAwait(false)}");
}
