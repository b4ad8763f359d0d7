/*
 * Holds two HttpClients over one shared message handler, differing only in timeout: five minutes
 * for Local and fifteen for Download.
 */
using System.Net.Http;

namespace RalteVex.Recordings.Infrastructure;

internal sealed class RecordingsHttpClients : IDisposable
{
    private readonly HttpMessageHandler _handler;

    public RecordingsHttpClients()
        : this(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
    {
    }

    internal RecordingsHttpClients(HttpMessageHandler handler)
    {
        // With disposeHandler false, disposing either client leaves the shared handler alive;
        // Dispose frees the handler only after both clients.
        Local = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromMinutes(5) };
        Download = new HttpClient(handler, disposeHandler: false) { Timeout = TimeSpan.FromMinutes(15) };
        _handler = handler;
    }

    public HttpClient Local { get; }

    public HttpClient Download { get; }

    public void Dispose()
    {
        Local.Dispose();
        Download.Dispose();
        _handler.Dispose();
    }
}
