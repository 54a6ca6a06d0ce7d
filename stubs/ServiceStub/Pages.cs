// Part of the stand-in for the NorneVik service (see Program.cs): the browser pages of the outside
// services it also stands in for — Google's and Apple's sign-in pages, the Turnstile check, and the
// billing checkout and portal (which never take a payment).
using System.Net;

namespace ServiceStub;

public static class Pages
{
    static IResult Html(string title, string body, int status = 200) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{WebUtility.HtmlEncode(title)}</title>" +
        "<style>body{font-family:system-ui,sans-serif;margin:2rem auto;max-width:28rem}input{display:block;margin:.3rem 0 .8rem;width:100%}</style>" +
        $"</head><body><h1>{WebUtility.HtmlEncode(title)}</h1>{body}</body></html>", "text/html; charset=utf-8", null, status);

    static string Add(string url, params (string key, string? value)[] query)
        => url + (url.Contains('?') ? "&" : "?") + string.Join("&", query.Where(q => q.value is not null).Select(q => q.key + "=" + Uri.EscapeDataString(q.value!)));

    /// <summary>The sign-in form: the query the app sent rides along hidden; the person types who they are.</summary>
    static IResult Form(HttpContext c, string title, string extra)
    {
        var hidden = string.Concat(c.Request.Query.Select(q => $"<input type=\"hidden\" name=\"{WebUtility.HtmlEncode(q.Key)}\" value=\"{WebUtility.HtmlEncode(q.Value.ToString())}\">"));
        var cancel = WebUtility.HtmlEncode(c.Request.Path + c.Request.QueryString + "&deny=1");
        return Html(title, $"<p>This server stands in for the real sign-in page.</p><form method=\"get\">{hidden}" +
            $"<label>Email<input name=\"email\" type=\"email\" required></label>{extra}<button>Continue</button></form><p><a href=\"{cancel}\">Cancel</a></p>");
    }

    public static void Map(WebApplication app, Service service)
    {
        app.MapGet("/auth/google/authorize", (HttpContext c) =>
        {
            string? Q(string k) => c.Request.Query[k].ToString() is { Length: > 0 } s ? s : null;
            if (Q("client_id") != Service.GoogleClientId) return Html("Unknown client", "<p>This client id is not registered here.</p>", 400);
            if (!Uri.TryCreate(Q("redirect_uri"), UriKind.Absolute, out var redirect) || redirect.Scheme != "http" || !redirect.IsLoopback)
                return Html("Bad redirect", "<p>The redirect must be a loopback http address.</p>", 400);
            // An absent code_challenge_method passes this check as S256 in this stub, whereas RFC
            // 7636 takes an absent method to mean plain.
            if (Q("response_type") != "code" || Q("code_challenge") is not { } challenge || (Q("code_challenge_method") ?? "S256") != "S256")
                return Html("Bad request", "<p>A code request with an S256 PKCE challenge is needed.</p>", 400);
            if (Q("deny") is not null) return Results.Redirect(Add(Q("redirect_uri")!, ("error", "access_denied"), ("state", Q("state"))));
            if (Q("email") is not { } email) return Form(c, "Sign in with Google (stand-in)", "<label>Name<input name=\"name\"></label>");
            var code = service.IssueGoogleCode(email, Q("name"), Q("redirect_uri")!, challenge, Q("nonce"));
            return Results.Redirect(Add(Q("redirect_uri")!, ("code", code), ("state", Q("state"))));
        });

        app.MapGet("/auth/apple/authorize", (HttpContext c) =>
        {
            string? Q(string k) => c.Request.Query[k].ToString() is { Length: > 0 } s ? s : null;
            if (Q("state") is not { } state || Q("nonce") is not { } nonce) return Html("Bad request", "<p>A state and a nonce are needed.</p>", 400);
            const string callback = "nornevik://auth";
            if (Q("deny") is not null) return Results.Redirect(Add(callback, ("error", "user_cancelled_authorize"), ("state", state)));
            if (Q("email") is not { } email)
                return Form(c, "Sign in with Apple (stand-in)", "<label>First name<input name=\"first\"></label><label>Last name<input name=\"last\"></label>");
            var user = Q("first") is not null || Q("last") is not null
                ? System.Text.Json.JsonSerializer.Serialize(new { name = new { firstName = Q("first") ?? "", lastName = Q("last") ?? "" }, email }) : null;
            return Results.Redirect(Add(callback, ("state", state), ("code", Guid.NewGuid().ToString("N")),
                ("id_token", service.IdentityToken(email, nonce, Q("client_id") ?? "")), ("user", user)));
        });

        // The human check the sign-up page embeds: one click posts a single-use token back to the app.
        app.MapGet("/turnstile", () => Results.Content(
            "<!doctype html><html><head><meta charset=\"utf-8\"><style>body{margin:0;font:14px system-ui,sans-serif}" +
            "label{display:flex;align-items:center;gap:.6rem;height:61px;padding:0 1rem;border:2px solid #ddd;border-radius:8px}</style></head><body>" +
            "<label><input id=\"c\" type=\"checkbox\"><span id=\"t\">I am a person (stand-in check)</span></label><script>" +
            $"document.getElementById('c').onclick=function(){{this.disabled=true;document.getElementById('t').textContent='Checked';" +
            $"var m={{token:'{service.IssueTurnstileToken()}',interactive:true}};if(window.chrome&&chrome.webview)chrome.webview.postMessage(m);" +
            "setTimeout(function(){if(window.chrome&&chrome.webview)chrome.webview.postMessage({expired:true});},300000);};</script></body></html>",
            "text/html; charset=utf-8"));

        app.MapGet("/billing/page/{kind}", (string kind, string? plan) => kind == "checkout"
            ? Html("Checkout (stand-in)", $"<p>The {WebUtility.HtmlEncode(plan ?? "")} plan. This stand-in server takes no payment: nothing here will ever pay, and the account stays on its free allowance.</p>")
            : Html("Your subscription (stand-in)", "<p>There is no paid subscription to manage: this stand-in server never takes a payment.</p>"));
    }
}
