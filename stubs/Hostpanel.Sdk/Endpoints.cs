// Stand-in for the host's plug-in SDK, which no registry serves: only what the plug-in calls.
using System.Text;

namespace Hostpanel.Sdk.Plugins.Endpoints;

/// <summary>A plug-in that takes HTTP calls the host routes to it.</summary>
public interface IPluginEndpoints
{
    Task<PluginReply> HandleAsync(PluginCall call, CancellationToken ct);
}

/// <summary>
/// One inbound call: its headers (looked up as the host stores them), the exact body bytes, and the host,
/// which a plug-in may ask for more through the host interfaces it implements.
/// </summary>
public sealed record PluginCall(IReadOnlyDictionary<string, string[]> Headers, ReadOnlyMemory<byte> Body, object? Host);

/// <summary>The answer the host sends back for a <see cref="PluginCall"/>.</summary>
public sealed record PluginReply(int Status, byte[] Body, string ContentType)
{
    /// <summary>A refusal that says no more than its code.</summary>
    public static PluginReply Problem(int status, string code) => new(status, Encoding.UTF8.GetBytes(code), "text/plain");

    public static PluginReply Raw(int status, byte[] body, string contentType) => new(status, body, contentType);
}
