namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure.Exceptions;

/// <summary>
/// A Razorpay call that did not succeed, reduced to what a person can act on.
///
/// The message carries the operation and the service's own reason, so a refused call in a log is
/// self-explanatory; it never carries the key, a header, or a response body.
/// </summary>
public sealed class RazorpayApiException : Exception
{
    /// <summary>The HTTP status a failure has no status for — the host could not send or complete the call.</summary>
    public const int TransportFailure = 0;

    /// <summary>
    /// The message is built only from these four values. No body or header ever reaches it.
    /// </summary>
    public RazorpayApiException(
        string operation,
        int httpStatus = TransportFailure,
        string? errorCode = null,
        string? reason = null,
        bool isUnknownId = false,
        Exception? innerException = null)
        : base(BuildMessage(operation, httpStatus, errorCode, reason), innerException)
    {
        Operation = operation;
        HttpStatus = httpStatus;
        ErrorCode = errorCode;
        Reason = reason;
        IsUnknownId = isUnknownId;
    }

    /// <summary>Which call failed — what a log line and a support ticket both need to say.</summary>
    public string Operation { get; }

    /// <summary>The HTTP status, or <see cref="TransportFailure"/> when no usable answer came back.</summary>
    public int HttpStatus { get; }

    /// <summary>Razorpay's own error code, when its body carried one.</summary>
    public string? ErrorCode { get; }

    /// <summary>Razorpay's own description, when its body carried one.</summary>
    public string? Reason { get; }

    /// <summary>
    /// True when Razorpay named the failure as "nothing exists under that id" — a payment link, refund or
    /// payment the account has no record of.
    /// </summary>
    public bool IsUnknownId { get; }

    private static string BuildMessage(string operation, int httpStatus, string? errorCode, string? reason)
    {
        // Status 0 reads "no usable response". For example, ("refund payment", 400,
        // "BAD_REQUEST_ERROR", "r") gives "Razorpay refund payment failed: HTTP 400
        // BAD_REQUEST_ERROR (r)."
        var status = httpStatus == TransportFailure ? "no usable response" : "HTTP " + httpStatus;
        // Missing code or reason drops its piece entirely, so the message has no stray spaces or
        // empty brackets.
        var error = string.IsNullOrEmpty(errorCode) ? string.Empty : " " + errorCode;
        var why = string.IsNullOrEmpty(reason) ? string.Empty : " (" + reason + ")";
        return $"Razorpay {operation} failed: {status}{error}{why}.";
    }
}
