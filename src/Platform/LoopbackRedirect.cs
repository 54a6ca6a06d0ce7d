using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace NorneVik.Platform;

/// <summary>
/// A single-use listener on <c>127.0.0.1:&lt;ephemeral&gt;</c> that receives the browser half of
/// Sign in with Google.  The port is bound *before* the sign-in page is opened, so the redirect
/// cannot arrive at a port we are not listening on.
///
/// Only <c>GET /?state=S&amp;code=C</c> (or <c>error=</c>) with the expected <c>S</c> is accepted:
/// its query goes to <see cref="AwaitCallbackAsync"/> and its socket is held until
/// <see cref="RespondAsync"/> answers it.  Anything else is answered right away and nothing is held.
/// </summary>
internal sealed class LoopbackRedirect
{
    /// <summary>What the completion tab says.</summary>
    public enum Page { SignedIn, DidNotComplete, NotFound }

    /// <summary>The status line and HTML document for a page; texts come from the l10n catalog
    /// (keys signIn.browserPage.*).</summary>
    internal static (string status, string body) Render(Page page)
    {
        string title, detail, action = "";
        switch (page)
        {
            case Page.SignedIn:
                title = L.T("signIn.browserPage.signedIn.title");
                detail = L.T("signIn.browserPage.signedIn.detail");
                // The page text comes from the catalog unencoded; only the button label is
                // HTML-encoded here.
                action = $"<a class=\"open\" href=\"{AppleSignIn.CallbackScheme}://open\">{WebUtility.HtmlEncode(L.T("signIn.browserPage.open %@", Env.DisplayName))}</a>";
                break;
            case Page.DidNotComplete:
                title = L.T("signIn.browserPage.failed.title");
                detail = L.T("signIn.browserPage.failed.detail");
                break;
            default:
                // NotFound sends an empty body, so the response has Content-Length 0.
                return ("404 Not Found", "");
        }

        string body =
$@"<!doctype html>
<html lang=""{L.Language}"">
<head>
<meta charset=""utf-8"">
<meta name=""viewport"" content=""width=device-width, initial-scale=1"">
<title>NorneVik</title>
<style>
  :root {{ color-scheme: light; }}
  body {{
    margin: 0; min-height: 100vh; display: flex; align-items: center; justify-content: center;
    background: #faf9f2; color: #1f2f24;
    font-family: ui-sans-serif, system-ui, -apple-system, ""Segoe UI"", sans-serif;
  }}
  .card {{ max-width: 26rem; padding: 2rem 1.5rem; text-align: center; }}
  h1 {{
    margin: 0 0 .75rem; font-size: 1.4rem; font-weight: 500;
    font-family: ""Charter"", ""Iowan Old Style"", Georgia, ui-serif, serif;
  }}
  p {{ margin: 0; font-size: .95rem; line-height: 1.6; color: rgba(31,47,36,.66); }}
  .mark {{ width: 44px; height: 44px; border-radius: 10px; background: #1f2f24; color: #fff;
    display: inline-flex; align-items: center; justify-content: center; margin-bottom: 1rem;
    font: 26px ""Charter"", Georgia, serif; }}
  .open {{ display: inline-block; margin-top: 1.25rem; padding: .6rem 1.2rem; border-radius: 9px;
    background: #1f2f24; color: #fff; text-decoration: none; font-size: .95rem; }}
</style>
</head>
<body>
  <div class=""card"">
    <div class=""mark"">d</div>
    <h1>{title}</h1>
    <p>{detail}</p>
    {action}
  </div>
</body>
</html>";
        return ("200 OK", body);
    }

    private readonly TcpListener _listener;
    private readonly string _expectedState;
    private readonly object _lock = new();
    private readonly TaskCompletionSource<Dictionary<string, string>> _outcome =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _stop = new();
    private readonly HashSet<TcpClient> _connections = new();
    /// <summary>The socket of the accepted callback whose tab is still waiting for its answer.
    /// Null until a valid callback holds it, then null again the moment it is answered.</summary>
    private TcpClient? _held;

    private LoopbackRedirect(TcpListener listener, string expectedState)
    {
        _listener = listener;
        _expectedState = expectedState;
        // Port 0 in Start means the OS chose the port, so it is read back from the bound endpoint.
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>Where this instance is listening.</summary>
    public int Port { get; }

    /// <summary>The loopback redirect URI handed to Google.</summary>
    public string RedirectUri => $"http://127.0.0.1:{Port}";

    public static LoopbackRedirect Start(string expectedState)
    {
        TcpListener listener;
        try
        {
            // Loopback only, and exclusive: nothing else may be listening on this port.
            listener = new TcpListener(IPAddress.Loopback, 0) { ExclusiveAddressUse = true };
            listener.Start();
        }
        catch (Exception e)
        {
            // A failure to bind is reported as a sign-in failure carrying the socket error text.
            throw new SignInException(SignInFailure.Failed, L.T("signIn.error.google.noPort.detail %@", e.Message));
        }

        var redirect = new LoopbackRedirect(listener, expectedState);
        // Not awaited: the loop runs for the life of the instance and ends only when Stop cancels
        // the accept.
        redirect.AcceptLoopAsync();
        return redirect;
    }

    /// <summary>Returns the query that came back with our own <c>state</c>, or throws.</summary>
    public async Task<Dictionary<string, string>> AwaitCallbackAsync(TimeSpan timeout)
    {
        // The delay is cut short by Stop, and the continuation swallows its cancellation, so
        // WhenAny returns either way and the outcome becomes a timeout if nothing arrived first.
        var winner = await Task.WhenAny(_outcome.Task, Task.Delay(timeout, _stop.Token).ContinueWith(_ => { }));
        if (winner != _outcome.Task)
            _outcome.TrySetException(new SignInException(SignInFailure.TimedOut, null));
        // Awaiting the outcome rather than the winner returns a result that won the race, or
        // rethrows a cancel or timeout set earlier.
        return await _outcome.Task;
    }

    /// <summary>Releases the waiter as canceled rather than leaving it until timeout.</summary>
    public void Cancel() => _outcome.TrySetException(new SignInException(SignInFailure.Canceled, null));

    /// <summary>Answers the held tab with the given page; no-op when no tab is held.</summary>
    public async Task RespondAsync(Page page)
    {
        TcpClient? client;
        // Taking and clearing the held socket under the lock means a concurrent Stop and
        // RespondAsync answer the tab at most once between them.
        lock (_lock) { client = _held; _held = null; }
        if (client != null) await SendAsync(client, page);
    }

    public void Stop()
    {
        TcpClient? held;
        lock (_lock)
        {
            held = _held;
            _held = null;
        }
        // The waiting tab is told the sign-in did not complete instead of being left hanging; the
        // send is not awaited so Stop returns without blocking.
        if (held != null) _ = SendAsync(held, Page.DidNotComplete);
        Cancel();
        _stop.Cancel();
        try { _listener.Stop(); } catch { }
        TcpClient[] toClose;
        // Sockets still reading their head are closed here; held and answered sockets were already
        // removed from the set by SendAsync.
        lock (_lock) { toClose = _connections.ToArray(); _connections.Clear(); }
        foreach (var c in toClose) c.Dispose();
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            TcpClient client;
            // Each accepted socket is tracked before it is handled so Stop can close it even while
            // its head is still being read.
            try { client = await _listener.AcceptTcpClientAsync(_stop.Token); }
            catch { break; }                       // listener stopped — normal end of life
            lock (_lock) { _connections.Add(client); }
            _ = HandleAsync(client);
        }
    }

    private async Task HandleAsync(TcpClient client)
    {
        try
        {
            string? head = await ReadHeadAsync(client.GetStream());
            // A closed, slow or oversized request is dropped without any reply.
            if (head == null) { Drop(client); return; }

            // Only a valid callback is held; every other request is answered now.
            var answer = Route(head, client);
            if (answer is Page page) await SendAsync(client, page);
        }
        catch { Drop(client); }
    }

    /// <summary>A complete request head or nothing, capped by a timeout and a size limit.</summary>
    private async Task<string?> ReadHeadAsync(NetworkStream stream)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        var buffer = new byte[16 * 1024];
        var received = new MemoryStream();
        // Reading stops once more than 32 KiB has arrived; with 16 KiB reads the total can reach
        // 48 KiB before the check ends the loop.
        while (received.Length <= 32 * 1024)
        {
            int n;
            try { n = await stream.ReadAsync(buffer, timeout.Token); }
            catch { return null; }
            if (n == 0) return null;
            received.Write(buffer, 0, n);
            // The whole buffer is decoded again after each read so a blank line split across two
            // reads is still found.
            string text = Encoding.UTF8.GetString(received.GetBuffer(), 0, (int)received.Length);
            if (text.Contains("\r\n\r\n")) return text;
        }
        return null; // oversized — not a request we serve
    }

    /// <summary>Null means the request was accepted and its socket is held; a *Page* names the
    /// answer to send now.  The callback is given to the waiter only on a `GET /` with our own
    /// state and a `code` or `error`, and only once.</summary>
    private Page? Route(string head, TcpClient client)
    {
        string[] requestLine = head.Split("\r\n", 2)[0].Split(' ');
        if (requestLine.Length < 2 || requestLine[0] != "GET")
            return Page.NotFound;
        // Prefixing a fixed origin lets the request target, normally a path like
        // "/?state=S&code=C", parse as an absolute URI; an absolute target with its own host would
        // not parse and so is refused.
        var target = Uri.TryCreate("http://127.0.0.1" + requestLine[1], UriKind.Absolute, out var u) ? u : null;
        if (target is null || target.AbsolutePath != "/")
            return Page.NotFound;

        var query = HttpUtility.ParseQueryString(target.Query);
        var map = new Dictionary<string, string>();
        // Only the last value of a repeated key and no value-less keys reach the map, since the
        // collection joins repeats and null values are skipped.
        foreach (string? k in query.AllKeys) if (k != null && query[k] is { } v) map[k] = v;
        lock (_lock)
        {
            bool valid = map.TryGetValue("state", out var state) && state == _expectedState
                && (map.ContainsKey("code") || map.ContainsKey("error"));
            // A second valid callback, a late one after timeout or cancel, or a wrong state all
            // get the failure page, so only the first matching return is handed to the waiter and
            // held.
            if (!valid || _outcome.Task.IsCompleted || _held != null)
                return Page.DidNotComplete;
            _held = client;
        }
        // Completed outside the lock; continuations run asynchronously, so the waiter never
        // resumes while the lock is held.
        _outcome.TrySetResult(map);
        return null;
    }

    private void Drop(TcpClient client) { lock (_lock) _connections.Remove(client); client.Dispose(); }

    /// <summary>Hands a socket its one answer, then closes it.</summary>
    private async Task SendAsync(TcpClient client, Page page)
    {
        // Removed before writing so Stop does not close the socket midway through its answer; this
        // method disposes it itself.
        lock (_lock) _connections.Remove(client);
        try
        {
            (string status, string body) = Render(page);
            byte[] bodyBytes = Encoding.UTF8.GetBytes(body);
            string head =
                "HTTP/1.1 " + status + "\r\n" +
                "Content-Type: text/html; charset=utf-8\r\n" +
                $"Content-Length: {bodyBytes.Length}\r\n" +
                "Cache-Control: no-store\r\nReferrer-Policy: no-referrer\r\nConnection: close\r\n\r\n";
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
            await stream.WriteAsync(bodyBytes);
            await stream.FlushAsync();
        }
        catch { }
        finally { client.Dispose(); }
    }
}
