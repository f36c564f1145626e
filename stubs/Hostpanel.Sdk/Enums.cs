// Stand-in for the host's plug-in SDK, which no registry serves: only what the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Enums;

public enum GatewayPaymentState
{
    Pending,
    Paid,
    Failed,
}

public enum PaymentCancelOutcome
{
    Cancelled,
    AlreadyPaid,
    AlreadyClosed,
}

public enum PaymentRefundState
{
    Pending,
    Completed,
    Failed,
}
