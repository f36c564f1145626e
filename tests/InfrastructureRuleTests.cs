using System.Text.Json.Nodes;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Payment;
using Microsoft.Extensions.Logging.Abstractions;
using Renrelia.Hostpanel.Plugins.Razorpay.Domain;
using Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure;
using Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Configuration;
using Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Exceptions;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Tests;

/// <summary>How Razorpay's answers are read, what is sent to it, and what the gateway refuses.</summary>
public sealed class InfrastructureRuleTests
{
    /// <summary>
    /// A paid link with one captured payment, pay_1, of 500: the canned answer to a link read when
    /// a test needs a payment to refund.
    /// </summary>
    private const string PaidLink =
        """{"id":"plink_1","status":"paid","short_url":"https://rzp.io/rzp/plink_1","currency":"INR","payments":[{"payment_id":"pay_1","status":"captured","amount":500}]}""";

    private readonly Account _account = new();

    /// <summary>
    /// A 404 counts as an unknown id, and so does a 400 naming the id field; a 400 on any other
    /// field does not. A 200 whose body isn't a JSON object ("null" included) is a failure with
    /// HttpStatus 0.
    /// </summary>
    [Theory]
    [InlineData(404, "<html>not found</html>", 404, true)]
    [InlineData(400, """{"error":{"code":"BAD_REQUEST_ERROR","field":"id"}}""", 400, true)]
    [InlineData(400, """{"error":{"code":"BAD_REQUEST_ERROR","field":"amount"}}""", 400, false)]
    [InlineData(200, "not json", 0, false)]
    [InlineData(200, "null", 0, false)]
    public async Task FailedAnswersBecomeTypedFailuresAndOnlyAnUnknownIdIsMarkedSo(
        int status, string body, int httpStatus, bool unknownId)
    {
        var failure = await Assert.ThrowsAsync<RazorpayApiException>(
            () => Client(new AnsweringHandler(_ => (status, body))).GetPaymentLinkAsync("plink_1", default));

        Assert.Equal((httpStatus, unknownId), (failure.HttpStatus, failure.IsUnknownId));
    }

    [Fact]
    public async Task ATransferTheHostRefusesIsAFailureWithNoStatus()
    {
        // A thrown HttpRequestException is wrapped rather than passed on, with TransportFailure in
        // place of an HTTP status.
        var failure = await Assert.ThrowsAsync<RazorpayApiException>(() => Client(new AnsweringHandler(
            _ => throw new HttpRequestException("connection refused"))).GetPaymentLinkAsync("plink_1", default));

        Assert.Equal(RazorpayApiException.TransportFailure, failure.HttpStatus);
    }

    [Fact]
    public void PaymentLinkRequestsCutTheDescriptionAndLeaveOutUnusableCustomerFields()
    {
        // A 3000-character description, a blank value and 12345.
        var instruction = new PaymentInstruction(
            500, null, "order-1", "https://shop.example/return", new string('d', 3000), " ", "asha@example.in", "12345");

        var request = JsonNode.Parse(RazorpayRequests.CreatePaymentLink(
            instruction, RazorpayCurrencies.FromAlpha("INR")!, "order-1", DateTimeOffset.UnixEpoch))!;

        // The description is cut to 2048 characters rather than refused.
        Assert.Equal(2048, ((string)request["description"]!).Length);
        // Only the email survives: the blank value and 12345 are left out of customer rather than
        // sent.
        Assert.Equal("""{"email":"asha@example.in"}""", request["customer"]!.ToJsonString());
    }

    [Fact]
    public async Task ALinkWhoseShortUrlIsOffRazorpaysDomainsIsRefused()
    {
        // Apart from its short_url host, the answer is a valid paid link, so the host alone makes
        // the call fail.
        var gateway = _account.Gateway(new HttpClient(new AnsweringHandler(
            _ => (200, PaidLink.Replace("https://rzp.io", "https://pay.example")))));

        await Assert.ThrowsAsync<RazorpayApiException>(() => gateway.CreatePaymentAsync(Account.Instruction("order-1"), default));
    }

    [Theory]
    [InlineData("failed")]
    [InlineData("on_hold")]
    public async Task ARefundAnsweredFailedOrInAnUnknownStatusIsNeverReportedStarted(string status)
    {
        var refund = $$"""{"id":"rfnd_1","status":"{{status}}"}""";
        // Requests are routed by path. The link read gets PaidLink, and the refund list is empty,
        // so no earlier refund is found. Every other call, the refund itself or a read of it, gets
        // the refund in the given status.
        var gateway = _account.Gateway(new HttpClient(new AnsweringHandler(request => request.RequestUri!.AbsolutePath switch
        {
            "/v1/payment_links/plink_1" => (200, PaidLink),
            "/v1/payments/pay_1/refunds" => (200, """{"items":[]}"""),
            _ => (200, refund),
        })));
        var instruction = new RefundInstruction("plink_1", 500, "host-refund-1");

        // A refund that isn't processed is reported as started by neither entry point.
        await Assert.ThrowsAsync<RazorpayApiException>(() => gateway.RefundAsync("plink_1", 500, default));
        await Assert.ThrowsAsync<RazorpayApiException>(() => gateway.StartRefundAsync(instruction, default));
        // A state read maps failed to Failed, while a status the gateway doesn't know is an error
        // rather than a guessed state.
        if (status == "failed")
        {
            Assert.Equal(PaymentRefundState.Failed, (await gateway.GetRefundStateAsync(instruction, "rfnd_1", default)).State);
        }
        else
        {
            await Assert.ThrowsAsync<RazorpayApiException>(() => gateway.GetRefundStateAsync(instruction, "rfnd_1", default));
        }
    }

    [Fact]
    public async Task RefundsOfUnpaidLinksPaymentsInOtherCurrenciesAndCallsWithoutKeysAreRefused()
    {
        var gateway = _account.Gateway();
        var unpaid = (await gateway.CreatePaymentAsync(Account.Instruction("order-1"), default)).GatewayOrderId;

        // The unpaid link has no payment to refund.
        await Assert.ThrowsAsync<InvalidOperationException>(() => gateway.RefundAsync(unpaid, 500, default));
        // 826 is not among the default gateway's currencies, so it is refused as an argument
        // error.
        await Assert.ThrowsAsync<ArgumentException>(() => gateway.CreatePaymentAsync(Account.Instruction("order-2", currency: "826"), default));
        // A blank key_id makes calls fail with InvalidOperationException; here the call is a
        // status read.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _account.Gateway(("key_id", " ")).GetStatusAsync(unpaid, default));
    }

    /// <summary>
    /// Builds the API client alone, with fixed test credentials and no logging, so its error
    /// mapping is tested without the gateway.
    /// </summary>
    private static RazorpayApiClient Client(HttpMessageHandler handler) => new(
        new HttpClient(handler), new PluginHttp(TimeProvider.System), new RazorpayClientOptions("rzp_test_key", "key-secret"),
        NullLogger.Instance);
}
