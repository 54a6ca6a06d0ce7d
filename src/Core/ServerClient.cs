using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NorneVik.Core;

/// <summary>
/// The app's connection to the server's versioned /api/v1 surface.
///
/// Every call goes through the shared <see cref="NetSessions"/>: the API
/// lane uses the pooled sticky session, and the fresh lane gets a
/// connection of its own for the one request.
/// </summary>
public sealed class ServerClient
{
    /// <summary>
    /// This is the process-wide client on NetSessions.Shared.
    /// </summary>
    public static readonly ServerClient Shared = new();

    /// <summary>
    /// Applied to every request by default. The deadline covers the whole
    /// exchange including the body read, so a slow dictation upload must fit
    /// within it. Requests that should give up sooner pass their own timeout.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(90);

    /// <summary>The one place that says a request used the shared sticky session.</summary>
    private NetSessions Net => _net ?? NetSessions.Shared;
    /// <summary>
    /// Null means the shared sessions; see Net.
    /// </summary>
    private readonly NetSessions? _net;

    /// <summary>A client on the shared sticky session.</summary>
    public ServerClient() { }

    /// <summary>
    /// A client bound to a specific set of sessions (tests).
    /// Production always uses the singleton.
    /// </summary>
    internal ServerClient(NetSessions net) { _net = net; }

    public sealed record SessionResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("token")] string Token,
        [property: System.Text.Json.Serialization.JsonPropertyName("user")] SessionStore.User User,
        [property: System.Text.Json.Serialization.JsonPropertyName("subscription")] SessionStore.Subscription Subscription,
        [property: System.Text.Json.Serialization.JsonPropertyName("billing")] SessionStore.Billing? Billing = null);

    /// <summary>
    /// Per-session flags. <see cref="DogfoodUpdates"/> and
    /// <see cref="ReleaseGraceMs"/> are deliberately nullable: an absent field
    /// means this server doesn't speak that flag, and null reads as "off" /
    /// "default", never an error.
    /// </summary>
    public sealed record Flags(
        [property: System.Text.Json.Serialization.JsonPropertyName("dogfoodUpdates")] bool? DogfoodUpdates,
        [property: System.Text.Json.Serialization.JsonPropertyName("releaseGraceMs")] int? ReleaseGraceMs = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("archiveRecordings")] bool? ArchiveRecordings = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("advancedDiagnostics")] bool? AdvancedDiagnostics = null);

    public sealed record MeResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("user")] SessionStore.User User,
        [property: System.Text.Json.Serialization.JsonPropertyName("subscription")] SessionStore.Subscription Subscription,
        [property: System.Text.Json.Serialization.JsonPropertyName("flags")] Flags Flags,
        [property: System.Text.Json.Serialization.JsonPropertyName("billing")] SessionStore.Billing? Billing = null);

    /// <summary>
    /// The Google sign-in client configuration, served by the server so that
    /// a rejected client id is a server-side change instead of a rebuild.
    /// </summary>
    public sealed record GoogleConfig(
        [property: System.Text.Json.Serialization.JsonPropertyName("clientId")] string ClientId,
        [property: System.Text.Json.Serialization.JsonPropertyName("authorizationEndpoint")] Uri AuthorizationEndpoint);

    /// <summary>
    /// What sign-in hands us: an authorization code, bound back to the PKCE
    /// verifier this client generated and the nonce it put in the authorize URL.
    /// </summary>
    public sealed record GoogleCredential(string Code, string CodeVerifier, string RedirectUri, string RawNonce);

    public sealed record CodedSessionResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("token")] string Token,
        [property: System.Text.Json.Serialization.JsonPropertyName("user")] SessionStore.User User,
        [property: System.Text.Json.Serialization.JsonPropertyName("subscription")] SessionStore.Subscription Subscription,
        [property: System.Text.Json.Serialization.JsonPropertyName("recoveryCode")] string? RecoveryCode,
        [property: System.Text.Json.Serialization.JsonPropertyName("billing")] SessionStore.Billing? Billing = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("username")] string? Username = null)
    {
        /// <summary>
        /// This drops the recovery code and username, leaving the plain session shape.
        /// </summary>
        public SessionResponse Session => new(Token, User, Subscription, Billing);
    }

    public sealed record UsernameAvailability(
        [property: System.Text.Json.Serialization.JsonPropertyName("valid")] bool Valid,
        [property: System.Text.Json.Serialization.JsonPropertyName("available")] bool Available);

    private sealed record RecoveryOwner(
        [property: System.Text.Json.Serialization.JsonPropertyName("username")] string Username);

    private sealed record RecoveryCodeAnswer(
        [property: System.Text.Json.Serialization.JsonPropertyName("recoveryCode")] string RecoveryCode);

    /// <summary>
    /// The Turnstile site key a username sign-up must answer.
    /// </summary>
    private sealed record SignUpChallenge(
        [property: System.Text.Json.Serialization.JsonPropertyName("turnstileSiteKey")] string? TurnstileSiteKey);

    private sealed record RedeemResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("subscription")] SessionStore.Subscription Subscription);

    private sealed record UrlResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("url")] Uri Url);

    private sealed record SettingsResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("settings")] SettingsSnapshot Settings);

    private sealed record AccountSettingsResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("settings")] AccountSettingsSnapshot Settings);

    /// <summary>
    /// Settings scope for the per-account record: language preferences,
    /// character memory and prompt overrides. Same row shape and concurrency
    /// (ETag/409) as the device scope.
    /// </summary>
    public const string AccountSettingsScope = "account";

    /// <summary>
    /// The platform string the server uses as a hard gate: a bad platform is a
    /// rejected sign-in, so this must be one of the server's accepted values.
    /// Windows ships as "windows", matching the account-settings platform set.
    /// </summary>
    public const string PlatformName = "windows";

    /// <summary>
    /// The account sheet's score window: the means (null while not yet
    /// scored), the percentile, and the word and dictation totals.
    /// </summary>
    public sealed record ScoresWindow(
        [property: System.Text.Json.Serialization.JsonPropertyName("overall")] int? Overall,
        [property: System.Text.Json.Serialization.JsonPropertyName("grammar")] int? Grammar,
        [property: System.Text.Json.Serialization.JsonPropertyName("vocabulary")] int? Vocabulary,
        [property: System.Text.Json.Serialization.JsonPropertyName("coherence")] int? Coherence,
        [property: System.Text.Json.Serialization.JsonPropertyName("fluency")] int? Fluency,
        [property: System.Text.Json.Serialization.JsonPropertyName("percentile")] int? Percentile,
        [property: System.Text.Json.Serialization.JsonPropertyName("words")] int Words,
        [property: System.Text.Json.Serialization.JsonPropertyName("dictations")] int Dictations,
        [property: System.Text.Json.Serialization.JsonPropertyName("early")] bool Early);

    public sealed record ScoresTrend(
        [property: System.Text.Json.Serialization.JsonPropertyName("overall")] string? Overall,
        [property: System.Text.Json.Serialization.JsonPropertyName("grammar")] string? Grammar,
        [property: System.Text.Json.Serialization.JsonPropertyName("vocabulary")] string? Vocabulary,
        [property: System.Text.Json.Serialization.JsonPropertyName("coherence")] string? Coherence,
        [property: System.Text.Json.Serialization.JsonPropertyName("fluency")] string? Fluency);

    /// <summary>
    /// One day's sub-scores, daily-mean range. A null is a day whose grader
    /// returned nothing for that dimension — drawn as a gap.
    /// </summary>
    public sealed record ScoreDayPoint(
        [property: System.Text.Json.Serialization.JsonPropertyName("day")] string Day,
        [property: System.Text.Json.Serialization.JsonPropertyName("overall")] int? Overall,
        [property: System.Text.Json.Serialization.JsonPropertyName("grammar")] int? Grammar,
        [property: System.Text.Json.Serialization.JsonPropertyName("vocabulary")] int? Vocabulary,
        [property: System.Text.Json.Serialization.JsonPropertyName("coherence")] int? Coherence,
        [property: System.Text.Json.Serialization.JsonPropertyName("fluency")] int? Fluency,
        [property: System.Text.Json.Serialization.JsonPropertyName("wpm")] int? Wpm,
        [property: System.Text.Json.Serialization.JsonPropertyName("words")] int Words);

    public sealed record ScoresResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("language")] string Language,
        [property: System.Text.Json.Serialization.JsonPropertyName("window")] ScoresWindow Window,
        [property: System.Text.Json.Serialization.JsonPropertyName("trend")] ScoresTrend Trend,
        [property: System.Text.Json.Serialization.JsonPropertyName("series")] IReadOnlyList<ScoreDayPoint> Series);

    public sealed record StatsResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("words")] int Words,
        [property: System.Text.Json.Serialization.JsonPropertyName("dictations")] int Dictations,
        [property: System.Text.Json.Serialization.JsonPropertyName("seconds")] int Seconds,
        [property: System.Text.Json.Serialization.JsonPropertyName("suggestions")] int Suggestions,
        [property: System.Text.Json.Serialization.JsonPropertyName("activeDays")] IReadOnlyList<string> ActiveDays);

    // MARK: - Auth

    public async Task<GoogleConfig> GoogleSignInConfigAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url("api/v1/auth/google"));
        // A short 15-second deadline, because this is read before sign-in.
        return Decode<GoogleConfig>(await SendAsync(request, TimeSpan.FromSeconds(15)));
    }

    public async Task<SessionResponse> SignInWithGoogleAsync(GoogleCredential credential)
    {
        var body = new Dictionary<string, object> {
            ["code"] = credential.Code,
            ["codeVerifier"] = credential.CodeVerifier,
            ["redirectUri"] = credential.RedirectUri,
            ["rawNonce"] = credential.RawNonce,
            ["platform"] = PlatformName,
            ["appVersion"] = Env.AppVersion,
        };
        return await PostJsonAsync<SessionResponse>("api/v1/auth/google", body, authenticated: false);
    }

    public async Task<SessionResponse> SignInWithAppleAsync(NorneVik.Platform.AppleCredential credential)
    {
        var body = new Dictionary<string, object?> {
            ["identityToken"] = credential.IdentityToken,
            ["rawNonce"] = credential.RawNonce,
            ["platform"] = PlatformName,
            ["appVersion"] = Env.AppVersion,
        };
        // Optional Apple fields are omitted rather than sent as null.
        if (credential.AuthorizationCode is { } code) body["authorizationCode"] = code;
        if (credential.FullName is { } name) body["fullName"] = name;
        return await PostJsonAsync<SessionResponse>("api/v1/auth/apple", body, authenticated: false);
    }

    // Both are unauthenticated, because both are read BEFORE an account exists.
    public Task<UsernameAvailability> UsernameAvailableAsync(string username)
        => PostAccountAsync<UsernameAvailability>("api/v1/auth/username/available", new Dictionary<string, object?> {
            ["username"] = username,
        });

    // The Turnstile site key a username sign-up must answer, read before
    // registration.
    public async Task<string?> UsernameSignUpSiteKeyAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Url("api/v1/auth/username/register"));
        // A null site key means the server asked for no challenge.
        return Decode<SignUpChallenge>(await SendAsync(request, TimeSpan.FromSeconds(15))).TurnstileSiteKey;
    }

    public Task<CodedSessionResponse> RegisterUsernameAsync(string username, string password,
        string? turnstileToken = null, bool turnstileInteractive = false)
    {
        var payload = new Dictionary<string, object?> {
            ["username"] = username, ["password"] = password,
            ["platform"] = PlatformName, ["appVersion"] = Env.AppVersion,
        };
        // The interactive flag is sent only alongside a token. Without a token neither field is
        // present.
        if (turnstileToken is not null) {
            payload["turnstileToken"] = turnstileToken;
            payload["turnstileInteractive"] = turnstileInteractive;
        }
        return PostAccountAsync<CodedSessionResponse>("api/v1/auth/username/register", payload);
    }

    public Task<SessionResponse> SignInWithUsernameAsync(string username, string password)
        => PostAccountAsync<SessionResponse>("api/v1/auth/username/login", new Dictionary<string, object?> {
            ["username"] = username, ["password"] = password,
            ["platform"] = PlatformName, ["appVersion"] = Env.AppVersion,
        });

    // Unauthenticated: the caller is locked out, which is why they are here.
    public async Task<string> RecoveryCodeOwnerAsync(string code)
        => (await PostAccountAsync<RecoveryOwner>("api/v1/auth/recover/check",
            new Dictionary<string, object?> { ["code"] = code })).Username;

    public Task<CodedSessionResponse> RecoverAsync(string code, string newPassword)
        => PostAccountAsync<CodedSessionResponse>("api/v1/auth/recover", new Dictionary<string, object?> {
            ["code"] = code, ["newPassword"] = newPassword,
            ["platform"] = PlatformName, ["appVersion"] = Env.AppVersion,
        });

    public Task ChangePasswordAsync(string current, string newPassword)
        => PostAccountAsync<JsonElement>("api/v1/account/password",
            new Dictionary<string, object?> { ["currentPassword"] = current, ["newPassword"] = newPassword },
            authenticated: true);

    public async Task<string> NewRecoveryCodeAsync()
        => (await PostAccountAsync<RecoveryCodeAnswer>("api/v1/account/recovery-code",
            new Dictionary<string, object?>(), authenticated: true)).RecoveryCode;

    /// <summary>
    /// POST returning decoded JSON, mapping the auth refusals distinctly.
    /// <see cref="AccountMessage"/> turns the refusal code into a sentence.
    /// </summary>
    private async Task<T> PostAccountAsync<T>(string path, object? payload, bool authenticated = false)
    {
        using var request = authenticated
            ? AuthorizedRequest(HttpMethod.Post, path)
            : new HttpRequestMessage(HttpMethod.Post, Url(path));
        request.Content = JsonBody(payload);

        (int code, byte[] data, TimeSpan?) answer;
        try {
            // A 30-second deadline instead of the 90-second default.
            answer = await ExchangeAsync(request, TimeSpan.FromSeconds(30));
        } catch (ServerException ex) when (ex.Kind == ServerErrorKind.Unavailable) {
            throw new AccountException(L.T("account.error.offline"));
        }
        var (status, body, _) = answer;
        // The account endpoints classify their own statuses here instead of going through
        // Classify. Only Unavailable transport failures become the offline sentence; a caller
        // cancel still propagates.
        if (status is >= 200 and < 300) return Decode<T>(body);
        // A 426 raises the update floor before throwing UpdateRequired, matching SendAsync, so the
        // account flows also trigger the forced update.
        if (status == 426) {
            ForceUpdate.Shared.Required(ForceUpdate.ParseMinVersion(body));
            throw new ServerException(ServerErrorKind.UpdateRequired);
        }
        throw new AccountException(AccountMessage(ServerMessage(body), status));
    }

    /// <summary>The sentence Mac's AccountStore derives from a refusal code.</summary>
    public static string AccountMessage(string? server, int status) => server switch {
        "username_taken" => L.T("account.error.taken"),
        "invalid_username" => L.T("account.username.rule"),
        "weak_password" => L.T("account.password.rule"),
        _ when server is not null && server.Contains(' ') => server,
        _ => status >= 500
            ? L.T("account.error.offline")
            : L.T("error.requestFailed %lld", status),
    };

    public async Task<MeResponse> MeAsync()
    {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/me");
        return Decode<MeResponse>(await SendAsync(request));
    }

    /// <summary>The account sheet's read.</summary>
    public async Task<ScoresResponse> FetchScoresAsync()
    {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/scores");
        return Decode<ScoresResponse>(await SendAsync(request));
    }

    /// <summary>Dashboard totals.</summary>
    public async Task<StatsResponse> FetchStatsAsync()
    {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/stats");
        return Decode<StatsResponse>(await SendAsync(request));
    }

    public async Task<SessionStore.Subscription> RedeemAsync(string code)
    {
        var response = await PostJsonAsync<RedeemResponse>(
            "api/v1/subscription/redeem",
            new Dictionary<string, object> { ["code"] = code },
            authenticated: true);
        return response.Subscription;
    }

    public async Task<Uri> CheckoutUrlAsync(string plan)
    {
        var response = await PostJsonAsync<UrlResponse>(
            "api/v1/billing/checkout",
            new Dictionary<string, object> { ["plan"] = plan },
            authenticated: true);
        return response.Url;
    }

    public async Task<Uri> PortalUrlAsync()
    {
        var response = await PostJsonAsync<UrlResponse>(
            "api/v1/billing/portal",
            new Dictionary<string, object>(),
            authenticated: true);
        return response.Url;
    }

    // MARK: - Settings

    public async Task<SettingsSnapshot> FetchSettingsAsync()
    {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/settings", ("scope", Env.SettingsScope));
        return Decode<SettingsResponse>(await SendAsync(request)).Settings;
    }

    public async Task SaveSettingsAsync(SettingsSnapshot snapshot)
    {
        using var request = AuthorizedRequest(HttpMethod.Put, "api/v1/settings", ("scope", Env.SettingsScope));
        request.Content = JsonBody(snapshot);
        await SendAsync(request);
    }

    // MARK: - Account settings (per-user: language preferences, character memory, prompt overrides)

    public async Task<AccountSettingsSnapshot> FetchAccountSettingsAsync()
    {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/settings", ("scope", AccountSettingsScope));
        return Decode<AccountSettingsResponse>(await SendAsync(request)).Settings;
    }

    public async Task SaveAccountSettingsAsync(AccountSettingsSnapshot snapshot)
    {
        using var request = AuthorizedRequest(HttpMethod.Put, "api/v1/settings", ("scope", AccountSettingsScope));
        request.Content = JsonBody(snapshot);
        await SendAsync(request);
    }

    /// <summary>
    /// Submit a dictation's text for scoring. Best-effort by the caller: a
    /// lost score is a lost observation, never an error.
    /// Returns the stored score's id, or null on a malformed response, so
    /// the caller can record which dictation a score belongs to.
    /// </summary>
    public async Task<string?> ScoreDictationAsync(string text, int words, int audioMs)
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/score");
        request.Content = JsonBody(new { text, words, audioMs });
        return DecodeScoreId(await SendAsync(request));
    }

    public static string? DecodeScoreId(byte[] data)
    {
        try {
            using var doc = JsonDocument.Parse(data);
            // The score id is read leniently: any malformed or non-object body gives null rather
            // than throwing. Scoring is best-effort.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("scoreId", out var el)
                && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
        } catch (JsonException) { return null; }
    }

    /// <summary>
    /// The translation outcome attached to a transcription. Unknown values
    /// decode as no outcome, the same as an old server's.
    /// </summary>
    public enum TranslateOutcome { Translated, TranslateFailed }

    public static TranslateOutcome? ParseOutcome(string? raw) => raw switch {
        "translated" => TranslateOutcome.Translated,
        "translateFailed" => TranslateOutcome.TranslateFailed,
        _ => null,
    };

    /// <summary>
    /// Uploads either the whole WAV or, when <paramref name="upload"/> is set,
    /// the slices the app streamed while the user was talking — only
    /// <paramref name="tail"/> then leaves on release (Mac parity: see
    /// PORTING_NOTES.md § Streaming).
    /// </summary>
    /// <param name="keywords">
    /// Terms from the user's dictionary, sent with the request as vocabulary
    /// context for transcription.
    /// </param>
    public async Task<Transcription> TranscribeAsync(
        byte[] wav,
        bool coach,
        bool store = false,
        FormattingLevel format = FormattingLevel.Off,
        bool translate = false,
        IReadOnlyList<string>? keywords = null,
        NorneVik.Platform.UploadHandle? upload = null,
        byte[]? tail = null,
        ReleaseGrace.Report? grace = null,
        DictationMeta? meta = null,
        int attempt = 1,
        bool fresh = false,
        CancellationToken cancel = default,
        bool gloss = false,
        string? prior = null)
    {
        // The meta is resolved once, so the streamed try and the whole-recording retry carry the
        // same dictation headers.
        var resolved = meta ?? DictationMeta.Now();
        var lane = fresh ? NetLane.Fresh : NetLane.Api;
        var extras = new TranscribeExtras(gloss, prior);
        try {
            return await PostTranscriptionAsync(wav, coach, store, format, translate,
                keywords, upload, tail, grace, resolved, attempt, lane, cancel, extras);
        } catch (ServerException e) when (e.Kind == ServerErrorKind.UploadExpired) {
            // The reassembly window closed (409): the streamed audio is
            // unreachable now, so say so in the log and retry with the whole
            // recording.
            Log.Notice("Server", "Streamed upload expired; sending the whole recording");
            // The fallback drops the upload handle and the tail, so PostTranscriptionAsync sends
            // the whole WAV as "file". A second 409 here is not caught and propagates.
            return await PostTranscriptionAsync(wav, coach, store, format, translate,
                keywords, null, null, grace, resolved, attempt, lane, cancel, extras);
        }
    }

    // The per-dictation spoken-language pair, held together as one value:
    // gloss, and the prior text sent along with formatting.
    private readonly record struct TranscribeExtras(bool Gloss, string? Prior);

    public sealed record Transcription(
        string Text,
        string? RawText,
        string? CoachId,
        string? RecordId,
        TranslateOutcome? Outcome = null,
        SpeechVerdict? Speech = null);

    private sealed record TranscribeResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("text")] string? Text,
        [property: System.Text.Json.Serialization.JsonPropertyName("rawText")] string? RawText,
        [property: System.Text.Json.Serialization.JsonPropertyName("coachId")] string? CoachId,
        [property: System.Text.Json.Serialization.JsonPropertyName("recordId")] string? RecordId,
        [property: System.Text.Json.Serialization.JsonPropertyName("outcome")] string? Outcome = null,
        [property: System.Text.Json.Serialization.JsonPropertyName("speech")] string? Speech = null);

    private async Task<Transcription> PostTranscriptionAsync(
        byte[] wav,
        bool coach,
        bool store,
        FormattingLevel format,
        bool translate,
        IReadOnlyList<string>? keywords,
        NorneVik.Platform.UploadHandle? upload,
        byte[]? tail,
        ReleaseGrace.Report? grace,
        DictationMeta meta,
        int attempt,
        NetLane lane,
        CancellationToken cancel,
        TranscribeExtras extras)
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/transcribe");
        // The dictation's own headers and the attempt, stamped once here so
        // both the streamed request and the whole-recording fallback carry them.
        meta.ApplyTo(request);
        request.Headers.TryAddWithoutValidation("X-Attempt", attempt.ToString(CultureInfo.InvariantCulture));

        var content = new MultipartFormDataContent($"Boundary-{Guid.NewGuid()}");
        if (coach) content.Add(new StringContent("1"), "coach");
        if (store) content.Add(new StringContent("1"), "store");
        // An empty or null keyword list sends no part at all.
        if (keywords is { Count: > 0 }) content.Add(new StringContent(string.Join(",", keywords)), "keywords");
        // The style and prior fields are sent only when formatting is on. Without a format, prior
        // text is dropped even when given.
        if (format != FormattingLevel.Off) {
            content.Add(new StringContent(FormattingLevelInfo.WireValue(format)), "format");
            content.Add(new StringContent(Settings.Shared.Styles.WireValue(meta.StyleCategory)), "style");
            if (extras.Prior is { Length: > 0 } prior)
                content.Add(new StringContent(prior), "prior");
        }
        // Translate and gloss are exclusive: translate wins, and gloss is sent only when no
        // translation was asked for.
        if (translate) content.Add(new StringContent("en"), "translate");
        else if (extras.Gloss) content.Add(new StringContent("1"), "gloss");
        // The release-grace diagnostics: whatever fields the report names,
        // as-is (see ReleaseGrace.FormFields); absent means no report.
        if (grace is not null)
            foreach (var (name, value) in ReleaseGrace.FormFields(grace))
                content.Add(new StringContent(value), name);
        // The languages are always sent, even when the list is empty.
        content.Add(new StringContent(string.Join(",", Settings.Shared.PreferredLanguages)), "languages");

        if (upload is not null) {
            content.Add(new StringContent(upload.Id), "uploadId");
            // ToString here uses the current culture, unlike the X-Attempt header above.
            content.Add(new StringContent(upload.Chunks.ToString()), "chunks");
            // An empty or null tail adds no part, so the server assembles the audio from the
            // streamed chunks alone.
            if (tail is { Length: > 0 }) {
                var tailContent = new ByteArrayContent(tail);
                tailContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Add(tailContent, "tail", "tail.pcm");
            }
        } else {
            var fileContent = new ByteArrayContent(wav);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            content.Add(fileContent, "file", "audio.wav");
        }
        request.Content = content;

        var started = DateTime.UtcNow;
        var response = Decode<TranscribeResponse>(
            await SendAsync(request, cancel: cancel, lane: lane));
        var roundTrip = (DateTime.UtcNow - started).TotalSeconds;
        // The bytes sent in this request: the whole WAV when nothing was streamed, otherwise only
        // the tail, or 0 when there was no tail. For example, a 320000-byte recording with a
        // 6400-byte tail logs "320000 bytes (6400 in this request)".
        var bytes = upload is null ? wav.Length : tail?.Length ?? 0;
        Log.Info("Server", $"Transcribed {wav.Length} bytes ({bytes} in this request) in {roundTrip:F2}s");
        return new Transcription(
            (response.Text ?? "").Trim(),
            response.RawText?.Trim(),
            response.CoachId,
            response.RecordId,
            ParseOutcome(response.Outcome),
            TakeOutcomes.ParseSpeech(response.Speech));
    }

    public async Task<CoachResult> CoachAsync(string id, string text, string? recordId = null,
        bool translate = false, bool gloss = false)
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/coach");
        var payload = new Dictionary<string, object> { ["text"] = text };
        // The id parameter is declared non-nullable, so this check only matters when a caller
        // passes null anyway. Without an id the server treats the call as a new coach check.
        if (id is not null) payload["coachId"] = id;
        if (recordId is not null) payload["recordId"] = recordId;
        AddCoachMode(payload, translate, gloss);
        request.Content = JsonBody(payload);
        using var document = JsonDocument.Parse(await SendAsync(request));
        return CoachResult.FromElement(document.RootElement);
    }

    /// <summary>
    /// Ask for the analysis again, keeping the identity and the learning
    /// context already in place (docs/ONBOARDING.md → "Learning from coach
    /// checks").
    /// </summary>
    public async Task<CoachResult> CoachRecheckAsync(string id, string? recordId)
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/coach");
        var payload = new Dictionary<string, object> { ["coachId"] = id };
        if (recordId is not null) payload["recordId"] = recordId;
        request.Content = JsonBody(payload);
        using var document = JsonDocument.Parse(await SendAsync(request));
        return CoachResult.FromElement(document.RootElement);
    }

    /// <summary>
    /// Poll the analysis for an entry already on the board: park until it has
    /// something newer than <paramref name="after"/>, then return it.
    /// The text and record ride along for a server that dropped the entry;
    /// mode flags match a translation's.
    /// </summary>
    public async Task<CoachPoll> CoachPollAsync(string id, string text, string? recordId,
        bool translate, CoachCursor after, bool fresh = false, CancellationToken cancel = default,
        bool gloss = false)
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/coach");
        var payload = new Dictionary<string, object> {
            ["text"] = text,
            ["coachId"] = id,
            ["after"] = after.Wire(),
        };
        if (recordId is not null) payload["recordId"] = recordId;
        AddCoachMode(payload, translate, gloss);
        request.Content = JsonBody(payload);
        using var document = JsonDocument.Parse(await SendAsync(request, cancel: cancel, lane: fresh ? NetLane.Fresh : NetLane.Api));
        return CoachPoll.FromElement(document.RootElement);
    }

    /// <summary>
    /// The spoken-language plumbing the coach shares with the base dictation
    /// (docs/PROMPTS.md → Spoken language). translate = the request action;
    /// gloss = judge a clean dictation, flag foreign prose (coach-only).
    /// The reading languages ride along for the compare frame.
    /// </summary>
    internal static void AddCoachMode(Dictionary<string, object> payload, bool translate, bool gloss)
    {
        // This uses the same translate-over-gloss rule as the transcription form.
        if (translate) payload["translate"] = true;
        else if (gloss) payload["glossOtherLanguage"] = true;
        payload["languages"] = string.Join(",", Settings.Shared.PreferredLanguages);
    }

    public async Task<string> FollowUpAsync(
        string question,
        CoachTip tip,
        string utterance,
        IReadOnlyList<CoachChatTurn> history)
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/coach/followup");
        request.Content = JsonBody(new {
            question,
            utterance,
            tip = new {
                kind = CoachKindInfo.WireValue(tip.Kind),
                before = tip.Before,
                after = tip.After,
                headline = tip.Headline,
                explanation = tip.Explanation,
            },
            history = history.Select(t => new { role = t.Role == default ? "user" : "assistant", content = t.Content }).ToArray(),
        });
        return Decode<AnswerResponse>(await SendAsync(request)).Answer;
    }

    private sealed record AnswerResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("answer")] string Answer);

    /// <summary>
    /// Spelling-only proofread. On any unavailability the caller falls
    /// back to the on-device checker (BestCandidate) — never an
    /// error banner for a network blip.
    /// </summary>
    public async Task<ProofreadResult> ProofreadAsync(string text)
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/proofread");
        request.Content = JsonBody(new { text });
        return DecodeProofread(await SendAsync(request));
    }

    public static ProofreadResult DecodeProofread(byte[] data)
    {
        // The server's wire shape is already the "what changed" model
        // (proofread.go): applied fixes plus flag-only suggestions. A
        // malformed response throws (the caller falls back on-device).
        using var document = JsonDocument.Parse(data);
        return ProofreadResult.FromElement(document.RootElement);
    }

    /// <summary>
    /// Apply one explicit "Rewrite" choice (docs/PROMPTS.md — Transformations).
    /// Unlike every grammar endpoint above, this never falls back
    /// on-device: a rewrite when asked for is a rewrite, or nothing.
    /// </summary>
    public Task<TransformResult> TransformAsync(string text, TransformKind kind)
        => PostJsonAsync<TransformResult>(
            "api/v1/transform",
            new Dictionary<string, object> {
                ["text"] = text,
                ["kind"] = TransformInfo.WireValue(kind),
            },
            authenticated: true);

    // MARK: - Dictionary (cloud glossary)

    public sealed record AddedTerm(
        [property: System.Text.Json.Serialization.JsonPropertyName("term")] DictionaryEntry Term,
        [property: System.Text.Json.Serialization.JsonPropertyName("commonWord")] bool CommonWord);

    private sealed record PatchedTerm(
        [property: System.Text.Json.Serialization.JsonPropertyName("term")] DictionaryEntry Term);

    private sealed record LearnResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("terms")] IReadOnlyList<string> Terms);

    public async Task<DictionaryPayload> FetchTermsAsync()
    {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/terms", ("all", "1"));
        return Decode<DictionaryPayload>(await SendAsync(request));
    }

    public async Task<AddedTerm> AddTermAsync(string term, TermCategory? category = null)
    {
        var body = new Dictionary<string, object> { ["term"] = term };
        if (category is { } category1) body["category"] = TermCategories.WireValue(category1);
        return await PostJsonAsync<AddedTerm>("api/v1/terms", body, authenticated: true);
    }

    public async Task<DictionaryEntry> PatchTermAsync(string term, IReadOnlyDictionary<string, object?> changes)
    {
        using var request = AuthorizedRequest(HttpMethod.Patch, "api/v1/terms");
        // The changes are copied so the caller's map is untouched. The "term" key is set last, so
        // it overrides any "term" inside the changes.
        var body = changes.ToDictionary(p => p.Key, p => p.Value);
        body["term"] = term;
        request.Content = JsonBody(body);
        return Decode<PatchedTerm>(await SendAsync(request)).Term;
    }

    public async Task DeleteTermAsync(string term)
    {
        using var request = AuthorizedRequest(HttpMethod.Delete, "api/v1/terms");
        request.Content = JsonBody(new { term });
        await SendAsync(request);
    }

    /// <summary>
    /// The self-learning dictionary's one write path: the server decides
    /// which corrected pairs qualify as terms and stores them. Returns only
    /// genuinely-new terms.
    /// </summary>
    public async Task<IReadOnlyList<string>> LearnCorrectionsAsync(
        IReadOnlyList<EditPairs.Pair> pairs, string app)
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/terms/learn");
        request.Content = JsonBody(LearnPayload(pairs, app));
        return Decode<LearnResponse>(await SendAsync(request)).Terms;
    }

    public static Dictionary<string, object> LearnPayload(IReadOnlyList<EditPairs.Pair> pairs, string app) =>
        new Dictionary<string, object> {
            ["pairs"] = pairs.Select(p => {
                var pair = new Dictionary<string, string> {
                    ["original"] = p.Original,
                    ["corrected"] = p.Corrected,
                };
                // The context key is omitted, not sent as null, when there is no context.
                if (p.Context is { } context) pair["context"] = context;
                return pair;
            }).ToArray(),
            ["app"] = app,
        };

    // MARK: - Findings

    public async Task<FindingsSummary> FetchFindingsSummaryAsync(int windowDays)
    {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/findings/summary",
            ("window", windowDays.ToString()));
        return Decode<FindingsSummary>(await SendAsync(request));
    }

    // MARK: - Skills (computed by the server; see docs/SKILLS.md)

    public async Task<SkillsList> FetchSkillsAsync(int windowDays = 90)
    {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/skills",
            ("window", windowDays.ToString()));
        return Decode<SkillsList>(await SendAsync(request));
    }

    public async Task<SkillDetailPayload> FetchSkillDetailAsync(string id)
    {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/skills/" + Uri.EscapeDataString(id));
        return Decode<SkillDetailPayload>(await SendAsync(request));
    }

    // MARK: - Diagnostics

    /// <summary>
    /// Sign-out's own short deadline: leaving the app must not wait out the
    /// API timeout. Five seconds is enough for any reachable server.
    /// </summary>
    private static readonly TimeSpan SignOutTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Drop this device from the server before the client's own data is
    /// erased. Best-effort: a network failure must not block leaving the
    /// app.
    /// </summary>
    public async Task<bool> SignOutDeviceAsync()
    {
        // Without a token there is nothing to drop, so this returns false with no request.
        if (SessionStore.Shared.Token is null) return false;
        try {
            using var request = AuthorizedRequest(HttpMethod.Delete, "api/v1/me");
            // ExchangeAsync is used so that a non-2xx status reads as false instead of throwing.
            // Any exception, a cancel included, is logged and swallowed.
            var (status, _, _) = await ExchangeAsync(request, SignOutTimeout);
            return status is >= 200 and < 300;
        } catch (Exception ex) {
            Log.Info("Session", "Server sign-out skipped: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>Mark onboarding finished.</summary>
    public async Task CompleteOnboardingAsync()
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/onboarding/complete");
        await SendAsync(request);
    }

    /// <summary>
    /// Delete the account server-side: what DELETE /me does everywhere else
    /// (Mac's AccountStore.deleteAccount). Fails if the request never
    /// confirmed — the caller must not erase anything on failure, so the
    /// account stays retryable (docs/ACCOUNT.md § "Deletion must be confirmed").
    /// </summary>
    public async Task DeleteAccountAsync()
    {
        using var request = AuthorizedRequest(HttpMethod.Delete, "api/v1/account");
        await SendAsync(request);
    }

    /// <summary>
    /// Report one diagnostic event. Sent with the session token when there
    /// is one, and without it otherwise.
    /// </summary>
    public async Task ReportDiagnosticAsync(
        string installId,
        string kind,
        string appVersion,
        string buildType,
        string osVersion,
        string detail)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Url("api/v1/diagnostics"));
        var token = SessionStore.Shared.Token;
        if (token is not null) {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
        request.Content = JsonBody(new {
            installId,
            kind,
            appVersion,
            buildType,
            osVersion,
            detail,
        });
        await SendAsync(request);
    }

    /// <summary>
    /// One measured dictation, for the diagnostics panel's percentiles
    /// (docs/SERVER.md "Metrics"). The timings are the same numbers the
    /// log line carries; kind is "streamed" or "monolithic". Best-effort
    /// by the caller: a lost point is a lost observation, never an error.
    /// </summary>
    public async Task ReportTimingAsync(string kind, int totalMs, int? audioMs = null,
        bool? streamed = null, int? leadMs = null, int? doneMs = null)
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/metrics");
        var payload = new Dictionary<string, object?> {
            ["kind"] = kind, ["totalMs"] = totalMs,
            ["appVersion"] = Env.AppVersion,
        };
        // Optional timings are omitted when null, not sent as null.
        if (audioMs is not null) payload["audioMs"] = audioMs;
        if (streamed is not null) payload["streamed"] = streamed;
        if (leadMs is not null) payload["leadMs"] = leadMs;
        if (doneMs is not null) payload["doneMs"] = doneMs;
        request.Content = JsonBody(payload);
        await SendAsync(request);
    }

    /// <summary>
    /// How a retried request ended (docs/SERVER.md "Metrics"): the number of
    /// attempts, whether it succeeded, and the last failure's reason.
    /// </summary>
    public async Task ReportRetryAsync(int attempts, bool succeeded, UnavailableReason lastError)
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/metrics");
        request.Content = JsonBody(new Dictionary<string, object?> {
            ["kind"] = "retry", ["attempts"] = attempts, ["succeeded"] = succeeded,
            ["lastError"] = UnavailableReasonInfo.Wire(lastError),
            ["appVersion"] = Env.AppVersion,
        });
        await SendAsync(request);
    }

    /// <summary>
    /// File one field-diagnostics report (docs/PORTING_NOTES.md →
    /// "Field diagnostics"): the client built and serialized the report
    /// JSON whole, and the server returns this install's seq.
    /// </summary>
    public async Task<int> FileDebugReportAsync(byte[] body)
    {
        using var request = AuthorizedRequest(HttpMethod.Post, "api/v1/debug-reports");
        // This sends the caller's bytes as-is; the body is not reserialized.
        var content = new ByteArrayContent(body);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        request.Content = content;
        return Decode<DebugReportResponse>(await SendAsync(request)).Seq;
    }

    private sealed record DebugReportResponse(
        [property: System.Text.Json.Serialization.JsonPropertyName("seq")] int Seq);

    /// <summary>
    /// Everything the account sheet's Words panel shows
    /// (docs/ACCOUNT.md § "Words panel"), in one call.
    /// </summary>
    public Task<LearningSidebarPayload> FetchLearningSidebarAsync()
        => GetJsonAsync<LearningSidebarPayload>("api/v1/learning/sidebar");

    /// <summary>The Writing overview: feed, tiles, cadence, distribution.</summary>
    public async Task<LearningOverview> FetchLearningOverviewAsync()
    {
        using var request = AuthorizedRequest(HttpMethod.Get, "api/v1/learning/overview");
        return LearningOverview.Decode(await SendAsync(request));
    }

    /// <summary>Authenticated GET, decoded — for the learning payload.</summary>
    public async Task<T> GetJsonAsync<T>(string path)
    {
        using var request = AuthorizedRequest(HttpMethod.Get, path);
        return Decode<T>(await SendAsync(request));
    }

    // MARK: - Plumbing

    /// <summary>
    /// The request shape a slice upload shares: the POST (with
    /// the slice headers, when <paramref name="index"/> is set) and the
    /// HEAD recheck in <see cref="DictationUploader"/>.
    /// </summary>
    public HttpRequestMessage ChunkRequest(
        HttpMethod method, string uploadId, int? index = null, string? keywords = null,
        DictationMeta? meta = null)
    {
        var request = AuthorizedRequest(method, "api/v1/transcribe/chunk");
        request.Headers.Add("X-Upload-Id", uploadId);
        // A HEAD recheck has no index, so it carries only the upload id and no slice headers or
        // meta.
        if (index is { } i) {
            AddSliceHeaders(request, i, string.Join(",", Settings.Shared.PreferredLanguages), keywords);
            meta?.ApplyTo(request);
        }
        return request;
    }

    /// <summary>
    /// The per-slice headers (docs/SERVER.md "Chunked uploads"): the slice's
    /// position, the languages and — on slice 0 only — the keywords.
    /// </summary>
    public static void AddSliceHeaders(HttpRequestMessage request, int index,
        string languages, string? keywords)
    {
        request.Headers.Add("X-Chunk-Index", index.ToString());
        request.Headers.Add("X-Languages", languages);
        // Keywords ride only on slice 0, and are trimmed. Later slices carry the position and
        // languages alone.
        if (index == 0 && !string.IsNullOrWhiteSpace(keywords))
            request.Headers.TryAddWithoutValidation("X-Keywords", keywords.Trim());
    }

    public static void AddClientHeaders(HttpRequestMessage request)
    {
        // Replace any leftovers from an earlier send of the same request:
        // two copies of these would send the build metadata twice.
        request.Headers.Remove("X-App-Version");
        request.Headers.Remove("X-App-Platform");
        request.Headers.Add("X-App-Version", Env.AppVersion);
        // The platform rides along on every request for the server's update gate.
        request.Headers.Add("X-App-Platform", PlatformName);
    }

    /// <summary>
    /// Issue one request and return its body on success; any other status
    /// is classified into a <see cref="ServerException"/>.
    /// </summary>
    public async Task<byte[]> SendAsync(
        HttpRequestMessage request,
        TimeSpan? timeout = null,
        CancellationToken cancel = default,
        NetLane lane = NetLane.Api)
    {
        var (status, data, retry) = await ExchangeAsync(request, timeout, cancel, lane);
        if (status is >= 200 and < 300) return data;
        // Any 426 raises ForceUpdate before the throw. Classify still maps it to UpdateRequired
        // for the caller.
        if (status == 426) {
            // One gate for every post-sign-in endpoint, not only /me: any 426
            // carries the declared floor, and whichever response knows it
            // first raises it.
            ForceUpdate.Shared.Required(ForceUpdate.ParseMinVersion(data));
        }
        throw Classify(status, data, retry);
    }

    /// <summary>
    /// Issue one request and return its status, body and Retry-After —
    /// WITHOUT judging the status, for callers that classify themselves.
    /// Transport failures and the request's own deadline become a
    /// ServerException (Unavailable); a caller cancel stays
    /// OperationCanceled; a failure on the API lane resets the shared
    /// session first.
    /// </summary>
    private async Task<(int Status, byte[] Body, TimeSpan? RetryAfter)> ExchangeAsync(
        HttpRequestMessage request, TimeSpan? timeout, CancellationToken cancel = default,
        NetLane lane = NetLane.Api)
    {
        AddClientHeaders(request);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        // The timeout is added on top of the caller's token. The catch filters below tell the two
        // apart by whether the caller's own token fired.
        cts.CancelAfter(timeout ?? RequestTimeout);

        // The shared sticky session.
        var net = Net;
        NetTrace.Request? traced = null;
        if (NetTrace.Current is { } tag) {
            // The request is traced only when a trace tag is in scope. A body without a declared
            // length is counted as 0 bytes.
            traced = net.Trace.Begin(tag, lane, request.Content?.Headers.ContentLength ?? 0);
            // The trace is attached to the request, so handlers down the pipeline can find it.
            request.Options.Set(NetTrace.RequestKey, traced);
        }

        // The fresh lane gets its own connection (docs/SERVER.md
        // "Connection lanes"); the API verbs share the one sticky session.
        var fresh = lane == NetLane.Fresh ? net.Fresh() : null;
        try {
            var http = fresh ?? net.Pooled(lane);
            HttpResponseMessage response;
            try {
                // ResponseContentRead buffers the whole body inside this call, so the linked
                // deadline covers the body read too. That is why a slow upload must fit within
                // RequestTimeout.
                response = await http.SendAsync(request, HttpCompletionOption.ResponseContentRead, cts.Token);
            } catch (OperationCanceledException e) when (cts.IsCancellationRequested && !cancel.IsCancellationRequested) {
                // The request's own timeout, not the caller's cancel.
                // Treated like a transport failure (Unavailable): retryable.
                traced?.Fail("timeout");
                // Only the API lane resets the shared sticky session. A fresh-lane connection is
                // its own and is disposed in the finally below.
                if (lane == NetLane.Api) net.Reset("request timeout");
                throw new ServerException(UnavailableReason.Timeout, e.Message);
            } catch (OperationCanceledException) {
                traced?.Fail("cancelled");
                throw;                                 // caller cancel → OperationCanceled, no retry
            } catch (HttpRequestException e) {
                traced?.Fail(NetTrace.Describe(e));
                // A transport failure on the pooled session drops that session, so the next API
                // call starts on a new connection.
                if (lane == NetLane.Api) net.Reset($"request {e.HttpRequestError}");
                throw new ServerException(UnavailableReason.Offline, e.Message);
            }

            using (response) {
                // The body is already buffered, so this read takes no token. The deadline was
                // enforced by the send above.
                var body = await response.Content.ReadAsByteArrayAsync(CancellationToken.None);
                traced?.Finish(response);
                return ((int)response.StatusCode, body, RetryAfterOf(response));
            }
        } finally {
            // The fresh-lane client lives for this one request and is disposed on every path,
            // including a throw. It is null on the API lane, where the pooled session is never
            // disposed here.
            fresh?.Dispose();
        }
    }

    /// <summary>
    /// The status → error mapping, without a wire exchange (the 409 → upload
    /// expired contract, the 429 mapping). <paramref name="retryAfter"/>
    /// threads the response's wait hint straight onto the exception, for the
    /// delays that derive it themselves.
    /// </summary>
    public static ServerException Classify(int status, byte[] data, TimeSpan? retryAfter = null)
    {
        var serverMessage = ServerMessage(data);
        // A 429 is checked first for a daily-limit code. A quota 429 must become DailyLimit and
        // keep the Retry-After, not the generic Overloaded below.
        if (status == 429 && ServerCode(data) is { } quotaCode && DailyLimit.IsCode(quotaCode)) {
            return new ServerException(ServerErrorKind.DailyLimit, serverMessage) {
                Code = quotaCode, RetryAfter = retryAfter,
            };
        }
        // Both abuse-refusal codes carry their own sentence; everything else
        // falls through to the status mapping.
        if (IsRefusal(status, ServerCode(data)) && serverMessage is { Length: > 0 } refusal)
            return new ServerException(ServerErrorKind.Refused, refusal);
        // The order of arms matters: the guarded 403, 404 and 422 arms match only their code or
        // message. Any other 403, 404 or 422 lands in the default Server arm.
        return status switch {
            401 => new ServerException(ServerErrorKind.Unauthorized),
            402 => new ServerException(ServerErrorKind.SubscriptionRequired),
            403 when serverMessage == "paid_subscription_live" => new ServerException(ServerErrorKind.PaidSubscriptionLive),
            409 => new ServerException(ServerErrorKind.UploadExpired),
            404 when ServerCode(data) == "coach_gone" => new ServerException(ServerErrorKind.CoachGone, serverMessage),
            422 when ServerCode(data) is { } code => new ServerException(
                ServerErrorKind.Refused,
                serverMessage ?? L.T("error.requestFailed %lld", status)) {
                    Code = code, Character = ServerString(data, "character"),
                },
            426 => new ServerException(ServerErrorKind.UpdateRequired),
            408 or 429 or >= 500 and <= 599 => new ServerException(
                status == 429 ? UnavailableReason.Http429
                : status == 408 ? UnavailableReason.Timeout
                : UnavailableReason.Http5xx,
                serverMessage ?? L.T("error.requestFailed %lld", status),
                retryAfter),
            _ => new ServerException(
                ServerErrorKind.Server,
                serverMessage ?? L.T("error.requestFailed %lld", status)),
        };
    }

    private static TimeSpan? RetryAfterOf(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header is null) return null;
        if (header.Delta is { } delta) return delta;
        if (header.Date is { } date) {
            // An HTTP-date Retry-After becomes a delay from now. A date already in the past clamps
            // to zero, never to a negative wait.
            var diff = date - DateTimeOffset.UtcNow;
            return diff > TimeSpan.Zero ? diff : TimeSpan.Zero;
        }
        return null;
    }

    private HttpRequestMessage AuthorizedRequest(
        HttpMethod method, string path, params (string Name, string Value)[] query)
    {
        // Reading the token before building the URL means a signed-out call throws NotSignedIn
        // before any request is created.
        var token = SessionStore.Shared.Token
            ?? throw new ServerException(ServerErrorKind.NotSignedIn);
        var url = Url(path);
        if (query.Length > 0) {
            var builder = new UriBuilder(url) {
                Query = string.Join("&", query.Select(q => Uri.EscapeDataString(q.Name) + "=" + Uri.EscapeDataString(q.Value))),
            };
            url = builder.Uri;
        }
        var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return request;
    }

    /// <summary>
    /// This resolves relative to ServerUrl. Paths here have no leading slash, so they append under
    /// the base rather than replacing its path.
    /// </summary>
    private static Uri Url(string path) => new Uri(Env.ServerUrl, path);

    private async Task<T> PostJsonAsync<T>(string path, object payload, bool authenticated)
    {
        using var request = authenticated
            ? AuthorizedRequest(HttpMethod.Post, path)
            : new HttpRequestMessage(HttpMethod.Post, Url(path));
        request.Content = JsonBody(payload);
        return Decode<T>(await SendAsync(request));
    }

    private static StringContent JsonBody(object? payload)
        => new StringContent(JsonSerializer.Serialize(payload, Json.Options), Encoding.UTF8, "application/json");

    /// <summary>
    /// A JSON body of literal null deserializes to null. That case is turned into a Server error,
    /// so callers never get a null result.
    /// </summary>
    private static T Decode<T>(byte[] data) =>
    JsonSerializer.Deserialize<T>(data, Json.Options) ?? throw new ServerException(ServerErrorKind.Server, L.T("win.error.emptyResponse"));

    /// <summary>
    /// A 429 carrying one of the server's free-tier refusals, or a 403 for a
    /// suspended account. The 429 for the daily quota renders a billing
    /// sentence instead — so the refusal arm must be selected by its code, or
    /// a rate-limited device gets told it is out of credit.
    /// </summary>
    public static bool IsRefusal(int status, string? code) =>
        (status == 429 && code?.StartsWith("free_tier_", StringComparison.Ordinal) == true)
        || (status == 403 && code == "account_suspended");

    private static string? ServerCode(byte[] data) => ServerString(data, "code");

    /// <summary>A top-level string member by name, null when absent or not a
    /// string — the one decode shared by the error body's code and character.</summary>
    private static string? ServerString(byte[] data, string key)
    {
        try {
            using var doc = JsonDocument.Parse(data);
            // Absent, non-string or non-object values all yield null, and unparsable JSON yields
            // null too. Error bodies are often empty or HTML.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty(key, out var el)
                && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
        } catch (JsonException) { return null; }
    }

    private static string? ServerMessage(byte[] data)
    {
        try {
            using var doc = JsonDocument.Parse(data);
            // This assumes an object root. A non-object root throws InvalidOperationException,
            // which this catch does not handle; a non-string "error" value likewise throws from
            // GetString.
            return doc.RootElement.TryGetProperty("error", out var el) ? el.GetString() : null;
        } catch (JsonException) {
            return null;
        }
    }
}
