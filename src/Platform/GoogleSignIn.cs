using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// Sign in with Google in the person's own browser, as an installed app does it: authorization code with PKCE, the
/// answer coming back to <see cref="LoopbackRedirect"/> on 127.0.0.1. The app keeps the code verifier and hands the
/// code, verifier, redirect and nonce to the server, which makes the exchange with Google — the app holds no secret.
/// </summary>
public sealed class GoogleSignIn
{
    /// <summary>Five minutes for the whole browser round trip.</summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    private static readonly object Gate = new();
    /// <summary>The redirect of the sign-in waiting for its browser, at most one.</summary>
    private static LoopbackRedirect? _pending;

    /// <summary>The name of the browser that opens https links, for "waiting for …" — null when none is known.</summary>
    public static string? BrowserName
    {
        get
        {
            try { return DoorApp.HandlerName("https"); }
            catch (Exception) { return null; }
        }
    }

    /// <summary>Releases a waiting sign-in as canceled; its tab is told the sign-in did not complete.</summary>
    public static void CancelPending()
    {
        LoopbackRedirect? pending;
        lock (Gate) { pending = _pending; _pending = null; }
        pending?.Stop();
    }

    /// <summary>
    /// Opens Google's consent page, waits for its redirect, and passes the credential to <paramref name="exchange"/>.
    /// The tab is answered with the outcome of the exchange, so it says "signed in" only once the server agreed.
    /// Throws <see cref="SignInException"/>: Canceled when the person declines or cancels, TimedOut after five minutes.
    /// </summary>
    public async Task<ServerClient.SessionResponse> SignInAsync(ServerClient.GoogleConfig config,
        Func<ServerClient.GoogleCredential, Task<ServerClient.SessionResponse>> exchange)
    {
        var verifier = Random(32);
        var state = Random(16);
        var nonce = Random(16);
        var redirect = LoopbackRedirect.Start(state);
        LoopbackRedirect? superseded;
        lock (Gate) { superseded = _pending; _pending = redirect; }
        superseded?.Stop();
        try
        {
            OpenInBrowser(AuthorizeUrl(config, redirect.RedirectUri, Challenge(verifier), state, nonce));
            var answer = await redirect.AwaitCallbackAsync(Timeout);
            if (answer.TryGetValue("error", out var error))
            {
                await redirect.RespondAsync(LoopbackRedirect.Page.DidNotComplete);
                throw error == "access_denied"
                    ? new SignInException(SignInFailure.Canceled)
                    : new SignInException(SignInFailure.Failed, L.T("win.signIn.error.failed"));
            }
            var session = await exchange(new ServerClient.GoogleCredential(answer["code"], verifier, redirect.RedirectUri, nonce));
            await redirect.RespondAsync(LoopbackRedirect.Page.SignedIn);
            return session;
        }
        finally
        {
            lock (Gate) { if (ReferenceEquals(_pending, redirect)) _pending = null; }
            // A tab still held here (the exchange threw) is told the sign-in did not complete.
            redirect.Stop();
        }
    }

    /// <summary>The consent page's address: the code flow with an S256 challenge, the state the redirect checks, and
    /// the nonce the ID token will carry.</summary>
    internal static Uri AuthorizeUrl(ServerClient.GoogleConfig config, string redirectUri, string challenge, string state, string nonce)
    {
        var query = HttpUtility.ParseQueryString(string.Empty);
        query["client_id"] = config.ClientId;
        query["redirect_uri"] = redirectUri;
        query["response_type"] = "code";
        query["scope"] = "openid email profile";
        query["code_challenge"] = challenge;
        query["code_challenge_method"] = "S256";
        query["state"] = state;
        query["nonce"] = nonce;
        return new UriBuilder(config.AuthorizationEndpoint) { Query = query.ToString() }.Uri;
    }

    /// <summary>The S256 code challenge: the verifier's SHA-256, base64url without padding (RFC 7636).</summary>
    internal static string Challenge(string verifier) => Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    /// <summary>Random bytes as base64url; 32 bytes make a 43-character verifier, the shortest RFC 7636 allows.</summary>
    private static string Random(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static void OpenInBrowser(Uri url)
    {
        // A browser that will not start is only logged; the wait ends by timeout or cancel.
        try { Process.Start(new ProcessStartInfo { FileName = url.ToString(), UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("SignIn", "Couldn't open the browser: " + ex.Message); }
    }
}
