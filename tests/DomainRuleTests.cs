using System.Security.Cryptography;
using System.Text;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Tests;

/// <summary>The rules the jobs rest on: phones, currencies, wire names, hosts, references and webhooks.</summary>
public sealed class DomainRuleTests
{
    /// <summary>
    /// Spaces, parentheses and hyphens are dropped but a dot is not, a leading plus is required,
    /// and 7 to 13 digits pass: +123456 has 6 and +12345678901234 has 14, so both give null.
    /// </summary>
    [Theory]
    [InlineData("+91 (98765) 43-210", "+919876543210")]
    [InlineData("+1234567", "+1234567")]
    [InlineData("+1234567890123", "+1234567890123")]
    [InlineData("+123456", null)]
    [InlineData("+12345678901234", null)]
    [InlineData("919876543210", null)]
    [InlineData("+91987654321a", null)]
    [InlineData("+91.9876543210", null)]
    public void PhonesAreStrippedOfSeparatorsAndKeptOnlyInPlusDigitsForm(string raw, string? expected) =>
        Assert.Equal(expected, RazorpayPhone.Normalize(raw));

    [Fact]
    public void CurrencyListsTrimIgnoreCaseAndDuplicatesAndRefuseUnknownCodes()
    {
        // Blank entries are skipped and a repeat in another case is dropped, so the first-seen
        // order is kept.
        Assert.Equal(["USD", "EUR"], RazorpayCurrencies.ParseList(" usd, ,USD ,eur,").Select(c => c.Alpha));
        Assert.Empty(RazorpayCurrencies.ParseList(null));
        // One unknown code fails the whole list rather than being skipped.
        Assert.Throws<FormatException>(() => RazorpayCurrencies.ParseList("USD,XYZ"));
        Assert.Equal("AUD", RazorpayCurrencies.FromNumeric("036")?.Alpha);
        // Numeric codes must have all three digits; 36 without its leading zero matches nothing.
        Assert.Null(RazorpayCurrencies.FromNumeric("36"));
    }

    /// <summary>
    /// Matching ignores case, dots and underscores. A number such as 1 is not taken as a member's
    /// value, and a real event the enum has no member for, payment.captured, falls back to Unknown
    /// too.
    /// </summary>
    [Theory]
    [InlineData("payment_link.paid", "PaymentLinkPaid")]
    [InlineData("PAYMENT_LINK.CANCELLED", "PaymentLinkCancelled")]
    [InlineData("1", "Unknown")]
    [InlineData("payment.captured", "Unknown")]
    [InlineData(null, "Unknown")]
    public void WireNamesMatchMembersWithoutDotsOrUnderscoresAndAnythingElseFallsBack(string? raw, string expected) =>
        Assert.Equal(expected, RazorpayWire.Parse(raw, RazorpayWebhookEventType.Unknown).ToString());

    [Theory]
    [InlineData("https://rzp.io/rzp/abc", true)]
    [InlineData("https://pay.razorpay.com/abc", true)]
    [InlineData("http://rzp.io/rzp/abc", false)]
    [InlineData("https://notrazorpay.com/abc", false)]
    [InlineData("https://razorpay.com.example/abc", false)]
    public void OnlyHttpsUrlsOnRazorpaysDomainsPass(string url, bool expected) =>
        Assert.Equal(expected, RazorpayHosts.IsRazorpayHttpsUrl(url));

    [Fact]
    public void OrderReferencesUpToFortyCharactersStayAndLongerOnesAreHashedTheSameEachTime()
    {
        var fits = new string('a', 40);
        // One character over forty gives a 40-character lowercase hex form. It is the same for the
        // same input and different for another input, while exactly forty characters are kept as
        // they are.
        var reference = RazorpayReferences.ForOrder(fits + "b");

        Assert.Equal(fits, RazorpayReferences.ForOrder(fits));
        Assert.Matches("^[0-9a-f]{40}$", reference);
        Assert.Equal(reference, RazorpayReferences.ForOrder(fits + "b"));
        Assert.NotEqual(reference, RazorpayReferences.ForOrder(fits + "c"));
    }

    [Fact]
    public void WebhookSignaturesHoldOnlyForTheExactBodyAndSecret()
    {
        var body = "{\"event\":\"payment_link.paid\"}"u8.ToArray();
        var signature = Convert.ToHexString(HMACSHA256.HashData("whsec"u8, body));

        Assert.True(RazorpayWebhookSignature.IsValid(body, " " + signature + " ", "whsec"));
        // One added space in the body breaks the signature, so it is computed over the exact bytes
        // received.
        Assert.False(RazorpayWebhookSignature.IsValid("{\"event\":\"payment_link.paid\" }"u8, signature, "whsec"));
        Assert.False(RazorpayWebhookSignature.IsValid(body, "zz" + signature[2..], "whsec"));
        // With no secret, every signature is refused.
        Assert.False(RazorpayWebhookSignature.IsValid(body, signature, null));
    }

    /// <summary>
    /// An event the plugin doesn't know still parses as Unknown when it names a link; a body with
    /// no link id, or broken JSON, gives null.
    /// </summary>
    [Theory]
    [InlineData("{\"event\":\"payment_link.expired\",\"payload\":{\"payment_link\":{\"entity\":{\"id\":\"plink_1\"}}}}", "PaymentLinkExpired")]
    [InlineData("{\"event\":\"order.paid\",\"payload\":{\"payment_link\":{\"entity\":{\"id\":\"plink_1\"}}}}", "Unknown")]
    [InlineData("{\"event\":\"payment_link.paid\",\"payload\":{\"payment\":{}}}", null)]
    [InlineData("{\"event\":", null)]
    public void WebhookBodiesNameTheirLinkOrGiveNoEvent(string body, string? type)
    {
        var parsed = new RazorpayWebhookParser().Parse(Encoding.UTF8.GetBytes(body));

        Assert.Equal(type, parsed?.Type.ToString());
        Assert.Equal(type is null ? null : "plink_1", parsed?.PaymentLinkId);
    }
}
