// Stand-in for the host's plug-in SDK, which no registry serves: only what the plug-in calls.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Payment;

/// <summary>What the host asks of every payment plug-in.</summary>
public interface IPaymentPlugin
{
    /// <summary>The ISO 4217 numeric code of the plug-in's own currency.</summary>
    string CurrencyCode { get; }

    bool AcceptsCurrency(string currencyNumeric);

    Task<PaymentSession> CreatePaymentAsync(PaymentInstruction instruction, CancellationToken ct);

    Task<GatewayPaymentStatus> GetStatusAsync(string gatewayOrderId, CancellationToken ct);

    /// <summary>Answers the gateway's refund id.</summary>
    Task<string> RefundAsync(string gatewayOrderId, long amountMinor, CancellationToken ct);

    Task<string> RefundAsync(RefundInstruction instruction, CancellationToken ct);
}

public interface IPaymentCancelPlugin
{
    Task<PaymentCancelResult> CancelPaymentAsync(string gatewayOrderId, CancellationToken ct);
}

public interface IPaymentRefundStatePlugin
{
    Task<PaymentRefundResult> StartRefundAsync(RefundInstruction instruction, CancellationToken ct);

    Task<PaymentRefundResult> GetRefundStateAsync(
        RefundInstruction instruction, string gatewayReference, CancellationToken ct);
}

/// <summary>A payment the host wants taken. A null currency means the plug-in's own.</summary>
public sealed record PaymentInstruction(
    long AmountMinor,
    string? Currency,
    string OrderNumber,
    string ReturnUrl,
    string? Description = null,
    string? PayerName = null,
    string? PayerEmail = null,
    string? PayerPhone = null);

/// <summary>Where the host sends the payer, and the id it asks about later.</summary>
public sealed record PaymentSession(string GatewayOrderId, string RedirectUrl);

/// <summary>Amount and currency are set only for a paid payment.</summary>
public sealed record GatewayPaymentStatus(
    GatewayPaymentState State,
    string? TransactionId,
    string? Detail,
    long? AmountMinor = null,
    string? CurrencyNumeric = null);

public sealed record PaymentCancelResult(PaymentCancelOutcome Outcome, string GatewayOrderId);

/// <summary>A refund the host tracks under its own <see cref="RefundId"/>.</summary>
public sealed record RefundInstruction(
    string GatewayOrderId, long AmountMinor, string RefundId, string? TransactionId = null);

/// <summary>A refund's state, with the gateway's reference for it.</summary>
public sealed record PaymentRefundResult(PaymentRefundState State, string Reference)
{
    public static PaymentRefundResult Completed(string reference) => new(PaymentRefundState.Completed, reference);

    public static PaymentRefundResult Pending(string reference) => new(PaymentRefundState.Pending, reference);

    public static PaymentRefundResult Failed(string reference) => new(PaymentRefundState.Failed, reference);
}
