using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace NorneVik.Core;

/// <summary>The app's HTTP clients, and one way of making them.</summary>
public sealed class NetSessions
{
    private static NetSessions _shared;

    /// <summary>The one set the app shares.</summary>
    public static NetSessions Shared => LazyInitializer.EnsureInitialized(ref _shared,
        () => new NetSessions(DefaultHandler, NetTrace.Shared));

    /// <summary>Where the attempts are narrated.</summary>
    public NetTrace Trace { get; }

    private readonly Func<HttpMessageHandler> _factory;
    private HttpClient _api, _slices;
    private readonly object _lock = new();

    public NetSessions(Func<HttpMessageHandler> factory, NetTrace trace = null)
    {
        _factory = factory;
        Trace = trace ?? new NetTrace(null, null);
        _api = Make();
        _slices = Make();
    }

    /// <summary>The pooled client for a lane.</summary>
    public HttpClient Pooled(NetLane lane)
    {
        // Read under the lock so a caller never sees a half-swapped pair during Reset.
        lock (_lock) return lane == NetLane.Slices ? _slices : _api;
    }

    /// <summary>A client of its own, for a stream that must never be reset because something else stalled.</summary>
    public HttpClient Fresh() => Make();

    /// <summary>
    /// Swaps both pooled clients for new ones, so the next request dials fresh.
    /// </summary>
    /// <remarks>
    /// The old clients are disposed after <see cref="RetireAfter"/> rather than
    /// now, so requests still in flight on them can finish.
    /// </remarks>
    public void Reset(string reason)
    {
        Trace.NoteReset(reason);
        Log.Notice("Net", "Resetting pooled connections (" + reason + ")");
        HttpClient oldApi, oldSlices;
        lock (_lock)
        {
            oldApi = _api; oldSlices = _slices;
            _api = Make(); _slices = Make();
        }
        // Disposed after a delay so requests still running on the old clients can finish; the swap
        // itself is immediate.
        Task.Delay(RetireAfter).ContinueWith(_ => { oldApi.Dispose(); oldSlices.Dispose(); }, TaskScheduler.Default);
    }

    /// <summary>Tells a request's trace when its response headers arrived.</summary>
    private sealed class TraceHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (request.Options.TryGetValue(NetTrace.RequestKey, out var trace)) trace.HeadersArrived(response);
            return response;
        }
    }

    public static readonly TimeSpan SliceTimeout = TimeSpan.FromSeconds(5);

    /// <summary>The handler every pool here is built on.</summary>
    internal static HttpMessageHandler DefaultHandler() => new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        ConnectCallback = ConnectAsync,
    };

    /// <summary>How long a retired client waits before its pool is disposed.</summary>
    public static readonly TimeSpan RetireAfter = TimeSpan.FromMinutes(2);

    private static async ValueTask<Stream> ConnectAsync(SocketsHttpConnectionContext context, CancellationToken cancel)
    {
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(context.DnsEndPoint, cancel).ConfigureAwait(false);
            // Runs only for a freshly dialled socket, so the trace learns a new connection was
            // opened rather than a pooled one reused.
            if (context.InitialRequestMessage.Options.TryGetValue(NetTrace.RequestKey, out var trace)) trace.NewConnection();
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch { socket.Dispose(); throw; }
    }

    /// <summary>Whether a request goes on a fresh client rather than the pooled one.</summary>
    public static bool UseFresh(bool streamedLeg, int attempt, bool streaming)
        => !streamedLeg && (attempt > 1 || streaming);

    private HttpClient Make() => new(new TraceHandler(_factory()), disposeHandler: true)
    {
        // No client timeout, so long streams are not cut off by the default limit; any timing out
        // has to come from the caller's cancellation.
        Timeout = Timeout.InfiniteTimeSpan,
    };
}
