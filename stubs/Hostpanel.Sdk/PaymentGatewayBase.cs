// Stand-in for the host's plug-in SDK, which no registry serves: only what the plug-in calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>The base of a payment plug-in: its settings live under its plug-in id.</summary>
public abstract class PaymentGatewayBase
{
    private readonly string _pluginId;
    private readonly IConfiguration _configuration;

    protected PaymentGatewayBase(string pluginId, IConfiguration configuration, ILogger logger)
    {
        _pluginId = pluginId;
        _configuration = configuration;
    }

    /// <summary>Reads <c>&lt;pluginId&gt;:&lt;key&gt;</c> at each call, so a changed setting takes hold at once.</summary>
    protected string? GetConfig(string key) => _configuration[_pluginId + ":" + key];
}
