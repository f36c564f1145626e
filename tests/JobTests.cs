using System.Security.Cryptography;
using System.Text;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Tests;

/// <summary>One test a job, through the gateway as the host creates it.</summary>
public sealed class JobTests
{
    [Fact]
    public void CurrencySettingsNameTheCurrencyAndTheExtrasItAccepts()
    {
        var gateway = Plugin.Gateway(("currency", " usd "), ("extra_currencies", "EUR, INR"));
        Assert.Equal("840", gateway.CurrencyCode);
        Assert.True(gateway.AcceptsCurrency("978"));
        Assert.True(gateway.AcceptsCurrency("356"));
        Assert.False(gateway.AcceptsCurrency("826"));
        Assert.Equal("356", Plugin.Gateway().CurrencyCode);
        Assert.Throws<InvalidOperationException>(() => Plugin.Gateway(("extra_currencies", "EUR,XYZ")).AcceptsCurrency("978"));
    }

    [Fact]
    public async Task SignedWebhookAsksTheHostToReadTheLinkAndAWrongSignatureIsRefused()
    {
        var gateway = Plugin.Gateway(("webhook_secret", "whsec"));
        var body = """{"event":"payment_link.paid","payload":{"payment_link":{"entity":{"id":"plink_7"}}}}"""u8.ToArray();
        var host = new RecordingHost();

        var accepted = await gateway.HandleAsync(Plugin.Delivery(body, Sign(body, "whsec"), host), default);
        var refused = await gateway.HandleAsync(Plugin.Delivery(body, Sign(body, "other"), host), default);

        Assert.Equal(200, accepted.Status);
        Assert.Equal(403, refused.Status);
        Assert.Equal("webhook_refused", Encoding.UTF8.GetString(refused.Body));
        Assert.Equal(["plink_7"], host.Reads);
    }

    private static string Sign(byte[] body, string secret) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), body));
}
