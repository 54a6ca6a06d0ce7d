using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorneVik.Core;

namespace NorneVik.Platform;

/// The Apple credential the native sign-in hands over — the token the server verifies, the raw
/// nonce whose hash went to Apple, the optional authorisation code, and the name only the
/// first-ever authorisation carries.
public sealed record AppleCredential(
    string IdentityToken,
    string AuthorizationCode,
    string RawNonce,
    string? FullName);

/// Why a sign-in did not end in a <see cref="AppleCredential"/>.
public sealed class SignInException(SignInFailure kind, string? detail = null) : Exception(detail ?? kind.ToString())
{
    public SignInFailure Kind { get; } = kind;

    private static string Describe(SignInFailure kind, string? detail) => kind switch
    {
        SignInFailure.Canceled => L.T("win.signIn.error.canceled"),
        SignInFailure.TimedOut => L.T("signIn.error.google.timedOut"),
        SignInFailure.StateMismatch => L.T("signIn.error.stateMismatch"),
        SignInFailure.MissingIdentityToken => L.T("signIn.error.apple.missingIdentityToken"),
        _ => detail ?? L.T("win.signIn.error.failed"),
    };
}

/// <summary>
/// Signs in with Apple through the browser and hands back the identity token, the raw nonce and
/// the optional full name. Apple POSTs its reply back (<c>response_mode=form_post</c>) rather than
/// putting it in the URL's query; the website relays it to the app's own scheme.
/// </summary>
public sealed class AppleSignIn
{
    /// <summary>
    /// Five minutes for the whole browser round trip, counted from the moment the browser is asked
    /// to open.
    /// </summary>
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(300);

    private const string ServicesId = "YOUR_APPLE_SERVICES_ID";
    private const string RedirectUri = "https://nornevik.example/api/v1/auth/apple/callback";
    /// <summary>
    /// Guards _pending, which the activation path and the waiting sign-in can touch from different
    /// threads.
    /// </summary>
    private static readonly object Gate = new();

    /// The scheme the website's relay bounces the form POST to; the callback arrives on the
    /// <c>auth</c> host.
    public static string CallbackScheme => "nornevik";

    /// <summary>
    /// At most one sign-in waits at a time; a callback completes whichever one is stored here.
    /// </summary>
    private static TaskCompletionSource<Uri>? _pending;

    /// <summary>Whether a sign-in is waiting for the browser's callback.</summary>
    public static bool IsWaitingForBrowser
    {
        get { lock (Gate) { return _pending != null; } }
    }

    /// <summary>
    /// The raw nonce stays in the app and only its SHA-256 goes to Apple, so the server can match
    /// the token's nonce claim against the raw value it receives.
    /// </summary>
    public async Task<AppleCredential> SignInAsync()
    {
        var rawNonce = RandomNonce();
        // The state carries the app's scheme after a dot, presumably so the relay knows where to
        // bounce the reply; it is compared whole, so changing it on either side breaks the check.
        var state = RandomNonce() + "." + CallbackScheme;
        var query = System.Web.HttpUtility.ParseQueryString(string.Empty);
        query["client_id"] = ServicesId;
        query["redirect_uri"] = RedirectUri;
        query["response_type"] = "code id_token";
        query["scope"] = "name email";
        query["response_mode"] = "form_post";
        query["state"] = state;
        query["nonce"] = Sha256Hex(rawNonce);
        var url = new Uri($"https://appleid.apple.com/auth/authorize?{query}");

        // Throws SignInException with Canceled when a newer attempt or CancelPending supersedes
        // this one, and with TimedOut after five minutes.
        var callback = await AwaitCallbackAsync(url);
        return ParseCredential(callback, rawNonce, state);
    }

    private static async Task<Uri> AwaitCallbackAsync(Uri url)
    {
        TaskCompletionSource<Uri> tcs;
        lock (Gate)
        {
            // A new attempt supersedes one still waiting; the superseded one ends as cancelled.
            _pending?.TrySetException(new SignInException(SignInFailure.Canceled));
            // Continuations run asynchronously so that completing the task under Gate never runs
            // the awaiting code while the lock is held.
            tcs = new TaskCompletionSource<Uri>(TaskCreationOptions.RunContinuationsAsynchronously);
            _pending = tcs;
        }
        OpenInBrowser(url);
        // The delay task is not cancelled when the callback wins; it just runs out unobserved.
        var finished = await Task.WhenAny(tcs.Task, Task.Delay(Timeout));
        if (finished != tcs.Task)
        {
            lock (Gate)
            {
                // A newer attempt may have replaced this one in the meantime; clear the slot only
                // if it is still ours.
                if (ReferenceEquals(_pending, tcs))
                {
                    _pending = null;
                }
            }
            throw new SignInException(SignInFailure.TimedOut);
        }
        // Awaited rather than read through .Result, so a cancellation set by a superseding attempt
        // surfaces as its SignInException.
        return await tcs.Task;
    }

    /// <summary>
    /// Opens the authorisation URL in the default browser through the shell.
    /// </summary>
    private static void OpenInBrowser(Uri url)
    {
        // A failure to launch is only logged; the attempt keeps waiting and ends through the
        // timeout or a cancel.
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url.ToString(), UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("SignIn", "Couldn't open the browser: " + ex.Message);
        }
    }

    /// Called from the `nornevik://` activation path. Matches the app's own scheme and the
    /// <c>auth</c> host the website's relay answers on; returns whether the URI was consumed.
    public static bool HandleCallback(Uri url)
    {
        if (!string.Equals(url.Scheme, CallbackScheme, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(url.Host, "auth", StringComparison.OrdinalIgnoreCase)) return false;
        lock (Gate)
        {
            // The slot is emptied before completing, so a second identical callback returns false
            // instead of completing twice.
            var pending = _pending;
            if (pending == null) return false;
            _pending = null;
            pending.TrySetResult(url);
        }
        return true;
    }

    public static void CancelPending()
    {
        lock (Gate)
        {
            _pending?.TrySetException(new SignInException(SignInFailure.Canceled));
            _pending = null;
        }
    }

    private static AppleCredential ParseCredential(Uri url, string rawNonce, string expectedState)
    {
        var parsed = System.Web.HttpUtility.ParseQueryString(url.Query);
        // An error reply is checked before state, so a user cancellation reads as Canceled even
        // when state is absent.
        if (parsed["error"] is { } error)
        {
            if (error == "user_cancelled_authorize") throw new SignInException(SignInFailure.Canceled);
            throw new SignInException(SignInFailure.Failed, L.T("signIn.error.apple.refused %@", error));
        }
        // A missing state fails the same way as a different one, since null never equals the
        // expected value.
        if (parsed["state"] != expectedState) throw new SignInException(SignInFailure.StateMismatch);
        if (parsed["id_token"] is not { } idToken) throw new SignInException(SignInFailure.MissingIdentityToken);
        // May be null although the record declares it non-nullable.
        string? authCode = parsed["code"];
        // Only the first authorisation sends the user field; later sign-ins give a null name.
        var fullName = parsed["user"] is { } user ? FullNameFrom(user) : null;
        return new AppleCredential(idToken, authCode, rawNonce, fullName);
    }

    // Apple puts the first-authorisation name in a form field, not into the id_token — first and
    // last name, a space between the parts.
    private static string? FullNameFrom(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("name", out var name)) return null;
            var first = name.TryGetProperty("firstName", out var firstElement) ? firstElement.GetString() : null;
            var last = name.TryGetProperty("lastName", out var lastElement) ? lastElement.GetString() : null;
            // Blank parts are dropped: only "Ann" gives "Ann", and both blank gives null rather
            // than "".
            var joined = string.Join(" ", new[] { first, last }.Where(s => !string.IsNullOrWhiteSpace(s)));
            return joined.Length == 0 ? null : joined;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// A cryptographically random nonce of the given length.
    private static string RandomNonce(int length = 32)
    {
        // Picks one character per random byte, so 32 bytes give 32 characters; for example byte 70
        // gives charset[70 % 65], which is '5'.
        const string charset = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz-._";
        var bytes = RandomNumberGenerator.GetBytes(length);
        var builder = new StringBuilder(length);
        foreach (var b in bytes)
        {
            builder.Append(charset[b % charset.Length]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Lowercase hex, 64 characters for any input, as the nonce parameter sent to Apple.
    /// </summary>
    private static string Sha256Hex(string input) => Convert.ToHexString(
        SHA256.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
}
