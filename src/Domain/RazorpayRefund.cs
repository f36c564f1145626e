namespace Renrelia.Hostpanel.Plugins.Razorpay.Domain;

/// <summary>
/// A refund as Razorpay reports it. HostRefundId is the <c>notes</c> entry we stamp onto the creating
/// request: anything HostPanel starts itself is already tracked and must not be recorded a second
/// time, so the webhook handler matches on this entry before doing anything.
/// </summary>
internal sealed record RazorpayRefund(string Id, string Status, string? HostRefundId);
