// Stand-in for the host's plug-in SDK, which no registry serves: only what the plug-in calls.
namespace Hostpanel.Sdk.Plugins.Http;

/// <summary>
/// The host's guard on a plug-in's outbound HTTP: each step runs under its own timeout on the host's clock,
/// and every way the call can go wrong comes out as one <see cref="PluginHttpException"/>.
/// </summary>
public sealed class PluginHttp
{
    private readonly TimeProvider _time;

    public PluginHttp(TimeProvider time) => _time = time;

    /// <summary>Sends the request and answers once the headers are in; the body is read separately.</summary>
    public Task<HttpResponseMessage> SendAsync(
        HttpClient http, HttpRequestMessage request, TimeSpan timeout, CancellationToken ct) =>
        GuardAsync(timeout, ct, token => http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token));

    /// <summary>Refuses an answer that came from another scheme, host or port than the one asked.</summary>
    public static void EnsureFinalHost(HttpResponseMessage response, Uri? requestedUri)
    {
        var final = response.RequestMessage?.RequestUri;
        if (final is null || requestedUri is null || Uri.Compare(final, requestedUri, UriComponents.SchemeAndServer,
                UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) != 0)
        {
            throw new PluginHttpException(PluginHttpFault.WrongHost);
        }
    }

    /// <summary>Reads the whole body, refusing it as soon as it grows past <paramref name="maxBytes"/>.</summary>
    public Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, int maxBytes, TimeSpan timeout, CancellationToken ct) =>
        GuardAsync(timeout, ct, async token =>
        {
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var body = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, token).ConfigureAwait(false)) > 0)
            {
                if (body.Length + read > maxBytes)
                {
                    throw new PluginHttpException(PluginHttpFault.TooLarge);
                }
                body.Write(chunk, 0, read);
            }
            return body.ToArray();
        });

    /// <summary>The caller's own cancellation passes through; a timeout or a failed transfer does not.</summary>
    private async Task<T> GuardAsync<T>(TimeSpan timeout, CancellationToken ct, Func<CancellationToken, Task<T>> work)
    {
        using var timer = new CancellationTokenSource(timeout, _time);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, timer.Token);
        try
        {
            return await work(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new PluginHttpException(PluginHttpFault.Timeout, ex);
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException)
        {
            throw new PluginHttpException(PluginHttpFault.TransferFailed, ex);
        }
    }
}

/// <summary>Why the host's wrapper gave up on a call.</summary>
public enum PluginHttpFault
{
    Timeout,
    TransferFailed,
    WrongHost,
    TooLarge,
}

public sealed class PluginHttpException : Exception
{
    public PluginHttpException(PluginHttpFault fault, Exception? innerException = null)
        : base($"The host refused the plug-in's HTTP call: {fault}.", innerException) => Fault = fault;

    public PluginHttpFault Fault { get; }
}
