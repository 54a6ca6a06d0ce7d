// Stand-in for the NorneVik service: the server behind Env.ServerUrl (/api/v1), which cannot be had
// here. It answers every endpoint the app's ServerClient calls (shared/SERVER-API.md) with the field
// names, status codes and error bodies the client reads, computing each answer from what the client
// sent: accounts with PBKDF2-hashed passwords and recovery codes, bearer tokens, settings, the term
// dictionary, chunked uploads, takes, scores and stats. The parts no package here can do are plain
// rules: "speech recognition" describes the audio it received (length, loudness), the coach and the
// transforms use the text rules in Rules.cs, billing never pays. Google, Apple and Turnstile are
// answered by small pages of this server's own.
//
// Start: dotnet run --project stubs/ServiceStub --urls http://127.0.0.1:<port> [options]
//   --min-version V          answer 426 {minVersion} to any /api/v1 call whose X-App-Version is below V
//   --turnstile-site-key K   GET auth/username/register asks for a Turnstile check (page: /turnstile)
//   --state PATH             keep the state in this JSON file (default: in memory only)
//   --free-words N           the free-words allowance (default 2000)
//   --learning-threshold N   coached words before skills and learning leave "below threshold" (default 100)
//   --update-version V       the update feed (Updates.cs) offers version V (default: no version at all)
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceStub;

var opt = Options.Parse(args);
var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = 200_000_000);
var app = builder.Build();
var service = new Service(new Store(opt.StatePath), opt);
app.Use(async (c, next) =>
{
    // One update gate for every API call, as the client expects from any endpoint.
    if (opt.MinVersion is { } min && c.Request.Path.StartsWithSegments("/api/v1")
        && Version.TryParse(c.Request.Headers["X-App-Version"].ToString(), out var v) && v < min)
    {
        await Results.Json(new { error = "update_required", minVersion = min.ToString() }, Service.Json, statusCode: 426).ExecuteAsync(c);
        return;
    }
    await next(c);
});
service.Map(app);
Updates.Map(app, opt.UpdateVersion);
app.Run();

namespace ServiceStub
{
    public sealed record Options(Version? MinVersion, string? SiteKey, string? StatePath, int FreeWords, int LearningThreshold, string? UpdateVersion)
    {
        public static Options Parse(string[] args)
        {
            string? Arg(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
            return new(Arg("--min-version") is { } m ? Version.Parse(m) : null, Arg("--turnstile-site-key"), Arg("--state"),
                int.Parse(Arg("--free-words") ?? "2000"), int.Parse(Arg("--learning-threshold") ?? "100"), Arg("--update-version"));
        }
    }

    /// <summary>One request, read whole before the state lock is taken.</summary>
    public sealed class Req
    {
        public required HttpContext C;
        public User U = null!;
        public JsonElement J;
        public IFormCollection? Form;
        public byte[] Raw = [];
        public Dictionary<string, byte[]> Files = new();

        public static async Task<Req> Read(HttpContext c)
        {
            var r = new Req { C = c };
            if (c.Request.HasFormContentType)
            {
                r.Form = await c.Request.ReadFormAsync();
                foreach (var f in r.Form.Files)
                {
                    using var ms = new MemoryStream();
                    await f.CopyToAsync(ms);
                    r.Files[f.Name] = ms.ToArray();
                }
                return r;
            }
            using var body = new MemoryStream();
            await c.Request.Body.CopyToAsync(body);
            r.Raw = body.ToArray();
            try { if (r.Raw.Length > 0) r.J = JsonDocument.Parse(r.Raw).RootElement; } catch (JsonException) { }
            return r;
        }

        JsonElement? Prop(string k) => J.ValueKind == JsonValueKind.Object && J.TryGetProperty(k, out var v) && v.ValueKind != JsonValueKind.Null ? v : null;
        public string? S(string k) => Prop(k) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
        public bool? B(string k) => Prop(k) is { } v && v.ValueKind is JsonValueKind.True or JsonValueKind.False ? v.GetBoolean() : null;
        public int I(string k) => Prop(k) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt32(out var n) ? n : 0;
        public JsonElement? E(string k) => Prop(k);
        public string? F(string k) => Form?[k].ToString() is { Length: > 0 } s ? s : null;
        public string? H(string k) => C.Request.Headers[k].ToString() is { Length: > 0 } s ? s : null;
        public string? Q(string k) => C.Request.Query[k].ToString() is { Length: > 0 } s ? s : null;
        public string Base => $"{C.Request.Scheme}://{C.Request.Host}/";
    }

    public sealed partial class Service(Store store, Options opt)
    {
        public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
        { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        public const string GoogleClientId = "nornevik-stand-in.apps.example";
        static readonly string[] Platforms = ["windows", "mac", "ios", "android"];
        readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);
        readonly Dictionary<string, GoogleCode> _googleCodes = new();
        readonly Dictionary<string, DateTime> _turnstile = new();
        readonly Dictionary<string, Upload> _uploads = new();
        static readonly TimeSpan UploadWindow = TimeSpan.FromMinutes(5);

        sealed record GoogleCode(string Email, string? Name, string RedirectUri, string Challenge, string? Nonce, DateTime Expires);
        sealed class Upload(string userId) { public string UserId = userId; public DateTime Touched = DateTime.UtcNow; public Dictionary<int, byte[]> Chunks = new(); }

        public static IResult Ok(object o) => Results.Json(o, Json);
        public static IResult Err(int status, string error, string? code = null, string? character = null)
            => Results.Json(new { error, code, character }, Json, statusCode: status);
        static string Id(string prefix) => prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
        static string Now => DateTime.UtcNow.ToString("o");
        static string Sha256Hex(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        static string B64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        static byte[] FromB64Url(string s) => Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '='));

        /// <summary>Maps one API route: the body is read first, then the handler runs under the state lock
        /// with the bearer's user (401 when one is needed and missing); anything but a GET is saved.</summary>
        void Api(WebApplication app, string method, string path, Func<Req, IResult> handler, bool auth = true)
            => app.MapMethods("/api/v1/" + path, [method], async (HttpContext c) =>
            {
                var r = await Req.Read(c);
                lock (store)
                {
                    var user = store.UserFor(c.Request.Headers.Authorization.ToString());
                    if (auth && user is null) return Err(401, "unauthorized");
                    r.U = user!;
                    var result = handler(r);
                    if (method != "GET") store.Save();
                    return result;
                }
            });

        public void Map(WebApplication app)
        {
            // Accounts
            Api(app, "GET", "auth/google", r => Ok(new { clientId = GoogleClientId, authorizationEndpoint = r.Base + "auth/google/authorize" }), false);
            Api(app, "POST", "auth/google", GoogleSignIn, false);
            Api(app, "POST", "auth/apple", AppleSignIn, false);
            Api(app, "POST", "auth/username/available", r =>
            {
                var name = r.S("username")?.Trim() ?? "";
                return Ok(new { valid = ValidUsername(name), available = ValidUsername(name) && store.ByUsername(name) is null });
            }, false);
            Api(app, "GET", "auth/username/register", r => Ok(new { turnstileSiteKey = opt.SiteKey }), false);
            Api(app, "POST", "auth/username/register", Register, false);
            Api(app, "POST", "auth/username/login", r =>
            {
                if (BadPlatform(r) is { } bad) return bad;
                var u = store.ByUsername(r.S("username")?.Trim() ?? "");
                return u?.PasswordHash is { } h && Passwords.Verify(r.S("password") ?? "", h)
                    ? Ok(Session(u, store.NewToken(u)))
                    : Err(401, "Wrong username or password.");
            }, false);
            Api(app, "POST", "auth/recover/check", r => store.ByRecovery(r.S("code") ?? "") is { } u
                ? Ok(new { username = u.Username ?? u.Email ?? u.Id })
                : Err(404, "That recovery code doesn't match an account."), false);
            Api(app, "POST", "auth/recover", r =>
            {
                if (BadPlatform(r) is { } bad) return bad;
                if (store.ByRecovery(r.S("code") ?? "") is not { } u) return Err(404, "That recovery code doesn't match an account.");
                if (!StrongPassword(r.S("newPassword"))) return Err(400, "weak_password");
                u.PasswordHash = Passwords.Hash(r.S("newPassword")!);
                var code = store.NewRecoveryCode(u);
                return Ok(Session(u, store.NewToken(u), code));
            }, false);
            Api(app, "POST", "account/password", r =>
            {
                if (r.U.PasswordHash is { } h && !Passwords.Verify(r.S("currentPassword") ?? "", h))
                    return Err(403, "The current password isn't right.");
                if (!StrongPassword(r.S("newPassword"))) return Err(400, "weak_password");
                r.U.PasswordHash = Passwords.Hash(r.S("newPassword")!);
                return Ok(new { ok = true });
            });
            Api(app, "POST", "account/recovery-code", r => Ok(new { recoveryCode = store.NewRecoveryCode(r.U) }));
            Api(app, "GET", "me", r => Ok(new
            {
                user = UserJson(r.U), subscription = Subscription(r.U),
                flags = new { dogfoodUpdates = false, archiveRecordings = false, advancedDiagnostics = false },
                billing = Billing,
            }));
            Api(app, "DELETE", "me", r => { store.DropToken(r.C.Request.Headers.Authorization.ToString()); return Ok(new { ok = true }); });
            Api(app, "DELETE", "account", r => { store.DeleteUser(r.U); return Ok(new { ok = true }); });
            Api(app, "POST", "onboarding/complete", r => { r.U.OnboardingCompleted = true; return Ok(new { ok = true }); });

            // Billing: a page of this server's own that never takes a payment; every code is refused.
            Api(app, "POST", "subscription/redeem", r => Err(422, "That code isn't valid.", "invalid_code"));
            Api(app, "POST", "billing/checkout", r => Plans.Any(p => p.id == r.S("plan"))
                ? Ok(new { url = $"{r.Base}billing/page/checkout?plan={Uri.EscapeDataString(r.S("plan")!)}" })
                : Err(400, "There is no such plan."));
            Api(app, "POST", "billing/portal", r => Ok(new { url = r.Base + "billing/page/portal" }));

            // Settings, stored as the client sent them, per user and scope.
            Api(app, "GET", "settings", r => Ok(new Dictionary<string, object?>
            { ["settings"] = r.U.Settings.TryGetValue(r.Q("scope") ?? "", out var s) ? s : null }));
            Api(app, "PUT", "settings", r =>
            {
                if (r.Q("scope") is not { } scope) return Err(400, "A settings scope is needed.");
                if (r.J.ValueKind != JsonValueKind.Object) return Err(400, "Settings must be a JSON object.");
                r.U.Settings[scope] = r.J.Clone();
                return Ok(new { settings = r.U.Settings[scope] });
            });

            // Dictation
            Api(app, "POST", "transcribe/chunk", Chunk);
            Api(app, "DELETE", "transcribe/chunk", r => { if (r.H("X-Upload-Id") is { } id) _uploads.Remove(id); return Ok(new { ok = true }); });
            Api(app, "HEAD", "transcribe/chunk", r => LiveUpload(r.H("X-Upload-Id"), r.U) is null ? Err(409, "upload_expired") : Ok(new { ok = true }));
            Api(app, "POST", "transcribe", Paid(Transcribe));
            Api(app, "POST", "score", r =>
            {
                var row = new ScoreRow { Id = Id("s_"), At = DateTime.UtcNow, Text = r.S("text") ?? "", Words = r.I("words"), AudioMs = r.I("audioMs") };
                if (row.Text.Length == 0) return Err(400, "Nothing to score.");
                r.U.Scores.Add(row);
                return Ok(new { scoreId = row.Id });
            });
            Api(app, "GET", "stats", r => Ok(new
            {
                words = r.U.Takes.Sum(t => t.Words), dictations = r.U.Takes.Count,
                seconds = (int)Math.Round(r.U.Takes.Sum(t => t.Seconds), MidpointRounding.AwayFromZero), suggestions = r.U.Suggestions,
                activeDays = r.U.Takes.Select(t => t.Day).Distinct().Order(StringComparer.Ordinal).ToArray(),
            }));
            Api(app, "GET", "scores", r => Ok(Learning.Scores(r.U)));

            // Coach and transforms
            Api(app, "POST", "coach", Paid(Coach));
            Api(app, "POST", "coach/followup", Paid(r => r.S("question") is { Length: > 0 } q
                ? Ok(new { answer = Rules.FollowUp(q, r.E("tip"), r.S("utterance") ?? "", r.E("history")) })
                : Err(400, "A question is needed.")));
            Api(app, "POST", "transform", Paid(r => Rules.Transform(r.S("text") ?? "", r.S("kind") ?? "") is { } t
                ? Ok(new { kind = r.S("kind"), text = t, clean = t == (r.S("text") ?? "").Trim() })
                : Err(400, "Unknown transform kind.")));
            Api(app, "POST", "proofread", Paid(r =>
            {
                var text = r.S("text") ?? "";
                var res = Rules.Analyze(text, null, false);
                var corrected = Rules.Nativize(text);
                return Ok(new { language = res.language, corrected, tip = res.tip, also = res.also, clean = corrected == text.Trim() });
            }));

            // Dictionary
            Api(app, "GET", "terms", r => Ok(new
            {
                terms = r.U.Terms.Where(t => r.Q("all") == "1" || t.State == "active").Reverse().ToArray(),
                notKept = r.U.NotKept, insights = true,
            }));
            Api(app, "POST", "terms", AddTerm);
            Api(app, "PATCH", "terms", PatchTerm);
            Api(app, "DELETE", "terms", r => r.U.Terms.RemoveAll(t => t.Term == r.S("term")) > 0 ? Ok(new { ok = true }) : Err(404, "There is no such term."));
            Api(app, "POST", "terms/learn", LearnTerms);

            // Skills and learning, from the coached takes
            Api(app, "GET", "skills", r => Ok(Learning.Skills(r.U, int.TryParse(r.Q("window"), out var w) ? w : 90, opt.LearningThreshold)));
            Api(app, "GET", "skills/{id}", r => Learning.SkillDetail(r.U, r.C.Request.RouteValues["id"]?.ToString() ?? "") is { } d ? Ok(d) : Err(404, "There is no such skill."));
            Api(app, "GET", "learning/sidebar", r => Ok(Learning.Sidebar(r.U, opt.LearningThreshold)));
            Api(app, "GET", "learning/overview", r => Ok(Learning.Overview(r.U, opt.LearningThreshold)));
            Api(app, "GET", "findings/summary", r => Ok(Learning.Findings(r.U, int.TryParse(r.Q("window"), out var w) ? w : 30)));

            // Reports kept as sent
            Api(app, "POST", "metrics", r => Keep(store.Data.Metrics, r, r.U?.Id));
            Api(app, "POST", "diagnostics", r => Keep(store.Data.Diagnostics, r, r.U?.Id), auth: false);
            Api(app, "POST", "debug-reports", r =>
            {
                if (r.J.ValueKind != JsonValueKind.Object) return Err(400, "A report must be a JSON object.");
                var key = r.J.TryGetProperty("context", out var ctx) && ctx.ValueKind == JsonValueKind.Object
                    && ctx.TryGetProperty("install_id", out var install) && install.ValueKind == JsonValueKind.String ? install.GetString()! : r.U.Id;
                var seq = store.Data.ReportSeq[key] = store.Data.ReportSeq.GetValueOrDefault(key) + 1;
                store.Data.Reports.Add(new JsonObject { ["seq"] = seq, ["key"] = key, ["user"] = r.U.Id, ["at"] = Now, ["report"] = JsonNode.Parse(r.Raw) });
                return Ok(new { seq });
            });

            Pages.Map(app, this);
        }

        IResult Keep(List<JsonObject> list, Req r, string? user)
        {
            if (r.J.ValueKind != JsonValueKind.Object) return Err(400, "A JSON object is needed.");
            list.Add(new JsonObject { ["at"] = Now, ["user"] = user, ["body"] = JsonNode.Parse(r.Raw) });
            return Ok(new { ok = true });
        }

        // ---- Accounts ----

        static bool ValidUsername(string name) => System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z0-9][A-Za-z0-9_.]{2,29}$");
        static bool StrongPassword(string? p) => p is { Length: >= 8 } && p.Trim().Length > 0;
        static IResult? BadPlatform(Req r) => r.S("platform") is { } p && !Platforms.Contains(p) ? Err(400, "This platform can't sign in.") : null;

        static object UserJson(User u) => new { id = u.Id, email = u.Email, displayName = u.DisplayName, onboardingCompleted = u.OnboardingCompleted, username = u.Username };

        static readonly (string id, int amountCents, string currency, string display, string interval)[] Plans =
            [("monthly", 900, "usd", "$9", "month"), ("yearly", 8400, "usd", "$84", "year")];
        static object Billing => new { available = true, plans = Plans.Select(p => new { p.id, p.amountCents, p.currency, p.display, p.interval }) };

        /// <summary>Never paid: the free-words allowance, counted from the stored takes, is all there is.</summary>
        bool Active(User u) => u.Takes.Sum(t => t.Words) < opt.FreeWords;
        /// <summary>The paid endpoints: 402 once the account is not active.</summary>
        Func<Req, IResult> Paid(Func<Req, IResult> handler) => r => Active(r.U) ? handler(r) : Err(402, "subscription_required");
        object Subscription(User u)
        {
            var used = u.Takes.Sum(t => t.Words);
            var active = Active(u);
            return new
            {
                active, status = active ? "allowance" : "allowance_used", entitledBy = active ? "allowance" : "none",
                allowance = new { freeWords = opt.FreeWords, wordsUsed = used }, offer = true,
            };
        }

        object Session(User u, string token, string? recoveryCode = null) => new
        {
            token, user = UserJson(u), subscription = Subscription(u), billing = Billing, recoveryCode, username = u.Username,
        };

        IResult Register(Req r)
        {
            if (BadPlatform(r) is { } bad) return bad;
            var name = r.S("username")?.Trim() ?? "";
            if (!ValidUsername(name)) return Err(400, "invalid_username");
            if (store.ByUsername(name) is not null) return Err(400, "username_taken");
            if (!StrongPassword(r.S("password"))) return Err(400, "weak_password");
            // A Turnstile token is checked against the tokens this server's own page issued, each
            // accepted once within five minutes, whereas a real Turnstile check sends the token to
            // Cloudflare's siteverify endpoint with a secret key.
            if (opt.SiteKey is not null && !(r.S("turnstileToken") is { } t && _turnstile.Remove(t, out var exp) && exp > DateTime.UtcNow))
                return Err(400, "The human check didn't pass. Try it again.");
            var u = store.AddUser(new User { Username = name, DisplayName = name, PasswordHash = Passwords.Hash(r.S("password")!) });
            var code = store.NewRecoveryCode(u);
            return Ok(Session(u, store.NewToken(u), code));
        }

        IResult SignInByEmail(string email, string? name)
        {
            var u = store.Data.Users.FirstOrDefault(x => string.Equals(x.Email, email, StringComparison.OrdinalIgnoreCase))
                ?? store.AddUser(new User { Email = email, DisplayName = name ?? email.Split('@')[0] });
            return Ok(Session(u, store.NewToken(u)));
        }

        /// <summary>Accepts only a code this server's authorize page issued, once, with the PKCE verifier
        /// whose S256 challenge it was given, the same redirect URI, and (when a nonce was sent) its nonce.</summary>
        IResult GoogleSignIn(Req r)
        {
            if (BadPlatform(r) is { } bad) return bad;
            if (r.S("code") is not { } code || r.S("codeVerifier") is not { } verifier) return Err(400, "A code and its verifier are needed.");
            // The code is redeemed from this server's own in-memory table rather than exchanged at
            // Google's token endpoint, so only codes issued by this server's authorize page since
            // it started are accepted.
            if (!_googleCodes.Remove(code, out var g) || g.Expires < DateTime.UtcNow || g.RedirectUri != r.S("redirectUri")
                || B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != g.Challenge
                || (g.Nonce is { } n && n != r.S("rawNonce") && n != Sha256Hex(r.S("rawNonce") ?? "")))
                return Err(401, "unauthorized");
            return SignInByEmail(g.Email, g.Name);
        }

        internal string IssueGoogleCode(string email, string? name, string redirect, string challenge, string? nonce)
        {
            var code = Id("g_") + Id("");
            lock (store) _googleCodes[code] = new(email, name, redirect, challenge, nonce, DateTime.UtcNow.AddMinutes(5));
            return code;
        }

        /// <summary>The identity token the Apple stand-in page hands out: header.claims.HMAC, claims carrying
        /// the email and the nonce hash the app put in its authorize query.</summary>
        internal string IdentityToken(string email, string nonce, string audience)
        {
            var head = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"HS256\",\"typ\":\"JWT\"}"));
            var claims = B64Url(JsonSerializer.SerializeToUtf8Bytes(new
            {
                iss = "apple-stand-in", aud = audience, sub = Sha256Hex("apple:" + email.ToLowerInvariant())[..24], email, nonce,
                exp = DateTimeOffset.UtcNow.AddMinutes(10).ToUnixTimeSeconds(),
            }));
            // The token is signed with HMAC-SHA256 under a random secret made when the service
            // starts, unlike Apple's identity tokens, which are RS256-signed with keys Apple
            // publishes; a token therefore verifies only in the same run of this server that
            // issued it.
            return $"{head}.{claims}.{B64Url(HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(head + "." + claims)))}";
        }

        IResult AppleSignIn(Req r)
        {
            if (BadPlatform(r) is { } bad) return bad;
            var parts = (r.S("identityToken") ?? "").Split('.');
            if (parts.Length != 3 || r.S("rawNonce") is not { } raw) return Err(400, "An identity token and its nonce are needed.");
            try
            {
                var sig = HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
                if (!CryptographicOperations.FixedTimeEquals(sig, FromB64Url(parts[2]))) return Err(401, "unauthorized");
                var claims = JsonDocument.Parse(FromB64Url(parts[1])).RootElement;
                if (claims.GetProperty("exp").GetInt64() < DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                    || claims.GetProperty("nonce").GetString() != Sha256Hex(raw)) return Err(401, "unauthorized");
                return SignInByEmail(claims.GetProperty("email").GetString()!, r.S("fullName"));
            }
            catch (Exception e) when (e is FormatException or JsonException or KeyNotFoundException) { return Err(401, "unauthorized"); }
        }

        internal string IssueTurnstileToken()
        {
            var token = Id("ts_") + Id("");
            lock (store) _turnstile[token] = DateTime.UtcNow.AddMinutes(5);
            return token;
        }

        // ---- Dictation ----

        Upload? LiveUpload(string? id, User u)
            => id is not null && _uploads.TryGetValue(id, out var up) && up.UserId == u.Id && DateTime.UtcNow - up.Touched < UploadWindow ? up : null;

        IResult Chunk(Req r)
        {
            if (r.H("X-Upload-Id") is not { } id || !int.TryParse(r.H("X-Chunk-Index"), out var index) || index < 0)
                return Err(400, "X-Upload-Id and X-Chunk-Index are needed.");
            if (_uploads.TryGetValue(id, out var up) && LiveUpload(id, r.U) is null) return Err(409, "upload_expired");
            up ??= _uploads[id] = new Upload(r.U.Id);
            up.Touched = DateTime.UtcNow;
            up.Chunks[index] = r.Raw;
            return Ok(new { ok = true, received = r.Raw.Length });
        }

        IResult Transcribe(Req r)
        {
            if (r.Form is null) return Err(400, "A multipart form is needed.");
            short[] samples;
            int rate = 16000;
            if (r.F("uploadId") is { } id)
            {
                // The streamed slices, in order, then the tail; a missing or expired upload is a 409, on which
                // the client sends the whole recording.
                if (LiveUpload(id, r.U) is not { } up || !int.TryParse(r.F("chunks"), out var chunks)
                    || Enumerable.Range(0, chunks).Any(i => !up.Chunks.ContainsKey(i))) return Err(409, "upload_expired");
                _uploads.Remove(id);
                samples = Audio.Pcm16(Enumerable.Range(0, chunks).SelectMany(i => up.Chunks[i]).Concat(r.Files.GetValueOrDefault("tail") ?? []).ToArray());
            }
            else if (r.Files.TryGetValue("file", out var wav))
            {
                if (Audio.FromWav(wav, out rate) is not { } s) return Err(400, "The audio isn't a 16-bit PCM WAV.");
                samples = s;
            }
            else return Err(400, "No audio was sent.");

            var heard = Audio.Analyze(samples, rate);
            if (!heard.Speech) return Ok(new { text = "", rawText = "", speech = "none" });
            var raw = heard.Describe();
            var text = Rules.Format(raw, r.F("format") ?? "off");
            var translated = r.F("translate") == "en";
            if (translated) text = "In English: " + text;
            var take = new Take { Id = Id("r_"), At = DateTime.UtcNow, Seconds = heard.Seconds, Words = Rules.WordCount(text), App = r.H("X-App-Id"), Text = text };
            r.U.Takes.Add(take);
            string? coachId = null;
            if (r.F("coach") == "1") coachId = NewCoached(r.U, Id("c_"), raw, take.Id, take.App, r.F("store") == "1").Id;
            return Ok(new { text, rawText = raw, coachId, recordId = take.Id, outcome = translated ? "translated" : null, speech = "present" });
        }

        // ---- Coach ----

        static Coached NewCoached(User u, string id, string text, string? recordId, string? app, bool stored)
        {
            var c = new Coached { Id = id, Text = text, RecordId = recordId, App = app, At = DateTime.UtcNow, Stored = stored, Attempt = 1 };
            u.Coached.Add(c);
            if (Rules.Find(text).Count > 0) u.Suggestions++;
            return c;
        }

        /// <summary>A flat result, or — when polled with <c>after</c> — the next position of the flow past it:
        /// lead (the tip), findings (the asides one by one), done (with the final result).</summary>
        IResult Coach(Req r)
        {
            var id = r.S("coachId");
            var text = r.S("text");
            var entry = id is null ? null : r.U.Coached.FirstOrDefault(c => c.Id == id);
            if (entry is null)
            {
                if (string.IsNullOrWhiteSpace(text)) return Err(404, "The coach no longer has this dictation.", "coach_gone");
                entry = NewCoached(r.U, id ?? Id("c_"), text, r.S("recordId"), r.H("X-App-Id"), true);
            }
            else if (r.E("after") is null && (text is null || text != entry.Text))
            {
                // A recheck, or a corrected text: the analysis runs again as a new attempt.
                entry.Attempt++;
                if (text is not null) entry.Text = text;
            }
            var result = Rules.Analyze(entry.Text, r.S("languages"), r.B("glossOtherLanguage") == true);
            if (r.E("after") is not { } after) return Ok(result);

            var phases = new List<(string phase, int count)>();
            if (result.tip is not null) phases.Add(("lead", 0));
            for (var i = 1; i <= result.also.Length; i++) phases.Add(("findings", i));
            phases.Add(("done", 0));
            var seen = (Attempt: after.TryGetProperty("attempt", out var a) && a.TryGetInt32(out var an) ? an : 0,
                Phase: PhaseOrder(after.TryGetProperty("phase", out var p) ? p.GetString() : null),
                Count: after.TryGetProperty("count", out var n) && n.TryGetInt32(out var nn) ? nn : 0);
            var next = phases.FirstOrDefault(x => (entry.Attempt, PhaseOrder(x.phase), x.count).CompareTo(seen) > 0);
            if (next.phase is null) next = ("done", 0);
            return Ok(new
            {
                snapshot = new
                {
                    cursor = new { attempt = entry.Attempt, phase = next.phase, count = next.count },
                    lead = result.tip,
                    also = result.also.Take(next.phase == "done" ? result.also.Length : next.count),
                    final = next.phase == "done" ? result : null,
                },
            });
        }

        static int PhaseOrder(string? phase) => phase switch { "lead" => 1, "findings" => 2, "done" => 3, "failed" => 4, _ => 0 };

        // ---- Dictionary ----

        IResult AddTerm(Req r)
        {
            var term = (r.S("term") ?? "").Trim();
            if (Rules.TermRefusal(term) is { } refusal) return Err(422, refusal.message, refusal.code, refusal.character);
            var entry = r.U.Terms.FirstOrDefault(t => t.Term == term);
            if (entry is null)
            {
                var category = r.S("category");
                entry = new TermEntry
                {
                    Term = term, Source = "manual", Provenance = "manual", LastUsedAt = Now,
                    Category = category ?? Rules.GuessCategory(term), CategoryBy = category is null ? "ai" : "user",
                    Why = new TermWhyRow { Decision = "keep", Reason = "You added it.", JudgedAt = Now },
                };
                r.U.Terms.Add(entry);
                r.U.NotKept.RemoveAll(f => f.Form == term);
            }
            return Ok(new { term = entry, commonWord = Rules.IsCommon(term) });
        }

        IResult PatchTerm(Req r)
        {
            if (r.U.Terms.FirstOrDefault(t => t.Term == r.S("term")) is not { } entry) return Err(404, "There is no such term.");
            if (r.S("rename") is { } rename)
            {
                rename = rename.Trim();
                if (Rules.TermRefusal(rename) is { } refusal) return Err(422, refusal.message, refusal.code, refusal.character);
                if (rename != entry.Term && r.U.Terms.Any(t => t.Term == rename)) return Err(422, "That term is already in the dictionary.", "duplicate");
                entry.Term = rename;
            }
            if (r.S("category") is { } category) { entry.Category = category; entry.CategoryBy = "user"; }
            if (r.B("listenOnly") is { } listenOnly) entry.ListenOnly = listenOnly;
            if (r.B("keep") == true)
            {
                entry.State = "active";
                entry.RestsAt = entry.PurgesAt = null;
                entry.Why = (entry.Why ?? new TermWhyRow()) with { Decision = "keep", Reason = "You chose to keep it.", JudgedAt = Now };
            }
            return Ok(new { term = entry });
        }

        /// <summary>Each run of corrected words the original lacked is a candidate, heard as the original words
        /// between the same neighbours. A name-like one (a capital or a digit) that is not a common word is learned,
        /// or, already a term, gains the hearing; anything else goes on the not-kept list.</summary>
        IResult LearnTerms(Req r)
        {
            if (r.E("pairs") is not { ValueKind: JsonValueKind.Array } pairs) return Err(400, "Pairs are needed.");
            var learned = new List<string>();
            var app = r.S("app");
            static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
            foreach (var pair in pairs.EnumerateArray())
            {
                var o = Rules.Words(pair.TryGetProperty("original", out var po) ? po.GetString() ?? "" : "");
                var w = Rules.Words(pair.TryGetProperty("corrected", out var pc) ? pc.GetString() ?? "" : "");
                for (var i = 0; i < w.Length; i++)
                {
                    if (o.Any(x => Eq(x, w[i]))) continue;
                    var j = i;
                    while (j + 1 < w.Length && !o.Any(x => Eq(x, w[j + 1]))) j++;
                    var run = string.Join(" ", w[i..(j + 1)]);
                    var start = i > 0 ? Array.FindIndex(o, x => Eq(x, w[i - 1])) + 1 : 0;
                    var end = j + 1 < w.Length ? Array.FindIndex(o, start, x => Eq(x, w[j + 1])) : o.Length;
                    var heard = end > start ? string.Join(" ", o[start..end]) : null;
                    i = j;
                    if (r.U.Terms.FirstOrDefault(t => Eq(t.Term, run)) is { } known)
                    {
                        known.FixCount++;
                        if (heard is not null && !known.HeardAs.Contains(heard)) known.HeardAs = [.. known.HeardAs, heard];
                        continue;
                    }
                    if (!run.Any(c => char.IsUpper(c) || char.IsDigit(c)) || Rules.IsCommon(run) || Rules.TermRefusal(run) is not null)
                    {
                        var form = r.U.NotKept.FirstOrDefault(f => f.Form == run);
                        if (form is null) r.U.NotKept.Add(form = new NotKeptRow { Form = run, Status = "dismissed", Category = "dismissed", Reason = "Only names and special spellings are learned; this one is heard right already." });
                        form.Sightings++;
                        form.LastSeenAt = Now;
                        continue;
                    }
                    r.U.Terms.Add(new TermEntry
                    {
                        Term = run, Source = "correction", Provenance = "learned", LastUsedAt = Now, FixCount = 1,
                        Category = Rules.GuessCategory(run), CategoryBy = "ai", HeardAs = heard is null ? [] : [heard],
                        Why = new TermWhyRow
                        {
                            Decision = "keep", Reason = "You corrected it in " + (app ?? "an app") + ".", JudgedAt = Now,
                            Evidence = new TermEvidence { Fixes = 1, Days = 1, Apps = app is null ? [] : [app] },
                        },
                    });
                    learned.Add(run);
                }
            }
            return Ok(new { terms = learned });
        }
    }

    /// <summary>PBKDF2-SHA256 password hashes: "pbkdf2$iterations$salt$hash".</summary>
    public static class Passwords
    {
        const int Iterations = 100_000;
        public static string Hash(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return $"pbkdf2${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
        }
        public static bool Verify(string password, string stored)
        {
            var p = stored.Split('$');
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(p[2]), int.Parse(p[1]), HashAlgorithmName.SHA256, 32);
            return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(p[3]));
        }
    }
}
