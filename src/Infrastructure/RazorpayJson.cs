using System.Text.Json;

namespace Renrelia.Hostpanel.Plugins.Razorpay.Infrastructure;

/// <summary>
/// The serializer options every Razorpay response read uses.
///
/// Case-insensitive on read, so property names match regardless of the casing Razorpay sends.
/// </summary>
internal static class RazorpayJson
{
    /// <summary>
    /// One instance shared by every read. System.Text.Json locks options once they are used, so
    /// changes belong here.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNameCaseInsensitive = true,
    };
}
