// Stand-in for the host's plug-in SDK, which no registry serves: only what the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Host;

/// <summary>The host's payment side, as a plug-in sees it.</summary>
public interface IPluginHostPaymentApi
{
    /// <summary>Asks the host to read the payment's state again through the plug-in.</summary>
    Task RequestOrderReadAsync(string gatewayOrderId, CancellationToken ct);
}
