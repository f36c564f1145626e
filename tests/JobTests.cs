using System.Security.Cryptography;
using System.Text;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Payment;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Tests;

/// <summary>One test a job, through the gateway as the host creates it, against the Razorpay stand-in.</summary>
public sealed class JobTests
{
    private readonly Account _account = new();

    [Fact]
    public void CurrencySettingsNameTheCurrencyAndTheExtrasItAccepts()
    {
        // The currency setting is trimmed and read without regard to case, and the gateway reports
        // currencies by ISO numeric code: 840 for USD, 978 for EUR, 356 for INR.
        var gateway = _account.Gateway(("currency", " usd "), ("extra_currencies", "EUR, INR"));
        Assert.Equal("840", gateway.CurrencyCode);
        Assert.True(gateway.AcceptsCurrency("978"));
        Assert.True(gateway.AcceptsCurrency("356"));
        Assert.False(gateway.AcceptsCurrency("826"));
        // With no currency setting, INR (356) is used.
        Assert.Equal("356", _account.Gateway().CurrencyCode);
        // A bad extra currency doesn't stop the gateway being built; the failure comes only when
        // currencies are checked.
        Assert.Throws<InvalidOperationException>(() => _account.Gateway(("extra_currencies", "EUR,XYZ")).AcceptsCurrency("978"));
    }

    [Fact]
    public async Task TakingAPaymentMakesALinkForTheAmountAndOrderThatExpiresInSevenDays()
    {
        // USD is added as an extra so that an instruction in 840 is accepted alongside the default
        // INR.
        var gateway = _account.Gateway(("extra_currencies", "USD"));

        var session = await gateway.CreatePaymentAsync(Account.Instruction("order-1001", 2_500, "840"), default);
        var link = await _account.ReadAsync("/v1/payment_links/" + session.GatewayOrderId);

        Assert.StartsWith("https://rzp.io/", session.RedirectUrl);
        Assert.Equal(2_500, (long)link["amount"]!);
        Assert.Equal("USD", (string?)link["currency"]);
        Assert.Equal("order-1001", (string?)link["reference_id"]);
        Assert.Equal((_account.Clock.GetUtcNow() + TimeSpan.FromDays(7)).ToUnixTimeSeconds(), (long)link["expire_by"]!);
        // A plain http return URL is refused as an argument error.
        await Assert.ThrowsAsync<ArgumentException>(() => gateway.CreatePaymentAsync(
            Account.Instruction("order-1002") with { ReturnUrl = "http://shop.example/return" }, default));
    }

    [Fact]
    public async Task StatusIsPendingThenPaidWithAmountAndCurrencyOrFailedOnceExpired()
    {
        var gateway = _account.Gateway();
        var paid = (await gateway.CreatePaymentAsync(Account.Instruction("order-1"), default)).GatewayOrderId;
        var unpaid = (await gateway.CreatePaymentAsync(Account.Instruction("order-2"), default)).GatewayOrderId;

        Assert.Equal(GatewayPaymentState.Pending, (await gateway.GetStatusAsync(paid, default)).State);
        // The payment is made before the clock moves, so this link ends paid rather than expired.
        _account.Razorpay.Pay(paid);
        var status = await gateway.GetStatusAsync(paid, default);
        _account.Clock.Advance(TimeSpan.FromDays(7));

        // The paid amount is the link's own: 50_000 in INR (356), as created from
        // Account.Instruction with its defaults.
        Assert.Equal((GatewayPaymentState.Paid, 50_000L, "356"), (status.State, status.AmountMinor, status.CurrencyNumeric));
        Assert.NotNull(status.TransactionId);
        Assert.Equal(GatewayPaymentState.Failed, (await gateway.GetStatusAsync(unpaid, default)).State);
    }

    [Fact]
    public async Task CancelClosesAnOpenLinkOnceAndLeavesAPaidOneAlone()
    {
        var gateway = _account.Gateway();
        var open = (await gateway.CreatePaymentAsync(Account.Instruction("order-1"), default)).GatewayOrderId;
        var paid = await _account.PaidLinkAsync(gateway, "order-2");

        Assert.Equal(PaymentCancelOutcome.Cancelled, (await gateway.CancelPaymentAsync(open, default)).Outcome);
        Assert.Equal(PaymentCancelOutcome.AlreadyClosed, (await gateway.CancelPaymentAsync(open, default)).Outcome);
        Assert.Equal(PaymentCancelOutcome.AlreadyPaid, (await gateway.CancelPaymentAsync(paid, default)).Outcome);
    }

    [Fact]
    public async Task PlainRefundsAreNewEachTimeAndTheSameInstructionIsRefundedOnce()
    {
        var gateway = _account.Gateway();
        var link = await _account.PaidLinkAsync(gateway, "order-1");
        var instruction = new RefundInstruction(link, 5_000, "host-refund-1");

        // Plain refunds carry no instruction, so two calls for 1_000 make two separate refunds.
        var first = await gateway.RefundAsync(link, 1_000, default);
        var second = await gateway.RefundAsync(link, 1_000, default);
        // The same RefundInstruction gives one refund through either method: again and started
        // reuse once's reference.
        var once = await gateway.RefundAsync(instruction, default);
        var again = await gateway.RefundAsync(instruction, default);
        var started = await gateway.StartRefundAsync(instruction, default);

        var payment = (await gateway.GetStatusAsync(link, default)).TransactionId;
        var refunds = await _account.ReadAsync($"/v1/payments/{payment}/refunds");
        Assert.NotEqual(first, second);
        Assert.Equal(once, again);
        Assert.Equal(once, started.Reference);
        // first, second and once make 3 refunds, 7_000 in all, out of the 50_000 paid.
        Assert.Equal(3, refunds["items"]!.AsArray().Count);
    }

    [Fact]
    public async Task ARefundStartedEarlierReadsAsCompleted()
    {
        var gateway = _account.Gateway();
        var instruction = new RefundInstruction(await _account.PaidLinkAsync(gateway, "order-1"), 50_000, "host-refund-1");
        var started = await gateway.StartRefundAsync(instruction, default);

        var state = await gateway.GetRefundStateAsync(instruction, started.Reference, default);

        Assert.Equal(PaymentRefundResult.Completed(started.Reference), state);
    }

    [Fact]
    public async Task SignedWebhookAsksTheHostToReadTheLinkAWrongSignatureIsRefusedAndAnotherEventOnlyAcknowledged()
    {
        var gateway = _account.Gateway();
        var link = (await gateway.CreatePaymentAsync(Account.Instruction("order-1"), default)).GatewayOrderId;
        var (body, signature) = _account.Razorpay.Pay(link);
        var host = new RecordingHost();

        var accepted = await gateway.HandleAsync(Account.Delivery(body, signature, host), default);
        var another = _account.Gateway(("webhook_secret", "another"));
        // The same bytes checked against the secret another fail, which gives 403 and the body
        // webhook_refused.
        var refused = await another.HandleAsync(Account.Delivery(body, signature, host), default);
        var other = Encoding.UTF8.GetBytes("{\"event\":\"order.paid\",\"payload\":{\"payment_link\":{\"entity\":{\"id\":\"plink_9\"}}}}");
        // Signed with another in uppercase hex, so the signature holds, but order.paid is only
        // acknowledged with 200.
        var otherSignature = Convert.ToHexString(HMACSHA256.HashData("another"u8, other));
        var unknown = await another.HandleAsync(Account.Delivery(other, otherSignature, host), default);

        Assert.Equal(200, accepted.Status);
        Assert.Equal(403, refused.Status);
        Assert.Equal(200, unknown.Status);
        Assert.Equal("webhook_refused", Encoding.UTF8.GetString(refused.Body));
        // Only the paid link was read: neither the refused delivery nor plink_9 led to a read.
        Assert.Equal([link], host.Reads);
    }
}
