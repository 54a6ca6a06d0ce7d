using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace NorneVik.Core;

public sealed class SessionStore : Observable
{
    /// Where the app is in the get-you-dictating sequence. Exactly one reason it is not
    /// `Ready` at a time.
    public enum EntitlementGap
    {
        WordsUsedUp,
        Subscribe,
        InviteCode,
    }

    public enum Stage { SignedOut, NeedsSubscription, Ready }

    public sealed record User(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("email")] string? Email,
        [property: JsonPropertyName("displayName")] string? DisplayName,
        [property: JsonPropertyName("onboardingCompleted")] bool OnboardingCompleted,
        [property: JsonPropertyName("username")] string? Username = null);

    /// `entitledBy` is "subscription" | "allowance" | "none".
    /// `cancelAtPeriodEnd` is null when `entitledBy` is
    /// "allowance" | "none".
    /// `manageable` is null exactly when `cancelAtPeriodEnd` is null.
    /// `card` is present exactly when `entitledBy` is "subscription";
    /// null under "allowance" or "none".
    /// `offer` false hides the Subscribe row.
    public sealed record Subscription(
        [property: JsonPropertyName("active")] bool Active,
        [property: JsonPropertyName("status")] string Status,
        [property: JsonPropertyName("source")] string? Source,
        [property: JsonPropertyName("expiresAt")] string? ExpiresAt,
        [property: JsonPropertyName("entitledBy")] string? EntitledBy = null,
        [property: JsonPropertyName("plan")] string? Plan = null,
        [property: JsonPropertyName("cancelAtPeriodEnd")] bool? CancelAtPeriodEnd = null,
        [property: JsonPropertyName("manageable")] bool? Manageable = null,
        [property: JsonPropertyName("allowance")] Allowance? Allowance = null,
        [property: JsonPropertyName("card")] PlanCard? Card = null,
        [property: JsonPropertyName("offer")] bool? Offer = null)
    {
        /// Defensive: an omitted `offer` from an older server reads as true —
        /// except on a paid plan, where offering a subscription is nonsense.
        [JsonIgnore] public bool MayOffer => Offer ?? !IsPaid;

        [JsonIgnore]
        public bool AllowanceSpent => Allowance is { } a && a.FreeWords > 0
            && a.WordsUsed >= a.FreeWords;

        public static readonly Subscription None =
            new(false, "none", null, null);

        [JsonIgnore]
        public bool IsPaid => EntitledBy == "subscription" && Source != "invite_code";

        [JsonIgnore]
        public bool IsBetaPass => EntitledBy == "subscription" && Source == "invite_code";

        [JsonIgnore]
        public bool OnAllowance => EntitledBy == "allowance";
    }

    public sealed record Allowance(
        [property: JsonPropertyName("freeWords")] int FreeWords,
        [property: JsonPropertyName("wordsUsed")] int WordsUsed);

    /// What the signed-in user's own subscription or trial costs and when it comes
    /// up, as /v1/me reports it — never a catalog price.
    /// `periodEnd` may be null for an unlimited plan; `renews` and `manage` are
    /// the server's verdict and are shown as they come, never recomputed here.
    public sealed record PlanCard(
        [property: JsonPropertyName("plan")] string Plan,
        [property: JsonPropertyName("source")] string Source,
        [property: JsonPropertyName("price")] PlanPrice Price,
        [property: JsonPropertyName("periodEnd")] string? PeriodEnd,
        [property: JsonPropertyName("renews")] bool Renews,
        [property: JsonPropertyName("manage")] string Manage,
        [property: JsonPropertyName("interval")] string? Interval = null)
    {
        [JsonIgnore]
        public string? SourceChip => Source switch
        {
            "app_store" => "App Store",
            "stripe" => "shop.example",
            _ => null,
        };

        [JsonIgnore] public bool ManagedInPortal => Manage == "stripe_portal";
        [JsonIgnore] public bool ManagedOnIPhone => Manage == "app_store";
    }

    public sealed record PlanPrice(
        [property: JsonPropertyName("amountCents")] int AmountCents,
        [property: JsonPropertyName("currency")] string Currency)
    {
        [JsonIgnore]
        public string Money
        {
            get
            {
                // Every currency is divided by 100 here, including JPY and KRW.
                var major = (decimal)AmountCents / 100m;
                // Whole amounts drop the decimals. 1200 cents gives "12" and 1299 gives "12.99",
                // using the separators of L.Culture.
                var digits = AmountCents % 100 == 0 ? "N0" : "N2";
                var amount = major.ToString(digits, L.Culture);
                // Only the listed codes get a leading symbol. Any other code is appended after the
                // amount, for example "9.99 CHF".
                return Currency.ToUpperInvariant() switch
                {
                    "USD" => "$" + amount,
                    "EUR" => "€" + amount,
                    "GBP" => "£" + amount,
                    "JPY" or "CNY" => "¥" + amount,
                    "KRW" => "₩" + amount,
                    _ => $"{amount} {Currency.ToUpperInvariant()}",
                };
            }
        }
    }

    public sealed record Billing(
        [property: JsonPropertyName("available")] bool Available,
        [property: JsonPropertyName("plans")] IReadOnlyList<Plan> Plans)
    {
        public static readonly Billing Unavailable = new(false, Array.Empty<Plan>());
    }

    public sealed record Plan(
        [property: JsonPropertyName("id")] string Id,
        [property: JsonPropertyName("amountCents")] int AmountCents,
        [property: JsonPropertyName("currency")] string Currency,
        [property: JsonPropertyName("display")] string Display,
        [property: JsonPropertyName("interval")] string Interval)
    {
        [JsonIgnore]
        public string Label => Interval switch
        {
            "month" => L.T("win.settings.general.plan.perMonth %@", Display),
            "year" => L.T("win.settings.general.plan.perYear %@", Display),
            _ => $"{Display}/{Interval}",
        };
    }

    public sealed record SessionState(Stage Stage, User? User, Subscription? Subscription)
    {
        /// <summary>
        /// Signed out always carries a null user and null subscription. CanDictate and IsSignedIn
        /// are derived only from Stage.
        /// </summary>
        public static readonly SessionState SignedOut = new(Stage.SignedOut, null, null);
        public bool CanDictate => Stage == Stage.Ready;
        public bool IsSignedIn => Stage != Stage.SignedOut;
    }

    private SessionState _state = SessionState.SignedOut;
    public SessionState State
    {
        get => _state;
        private set => SetProperty(ref _state, value);
    }

    private string? _lastError;
    public string? LastError { get => _lastError; set => SetProperty(ref _lastError, value); }

    private bool _isBusy;
    public bool IsBusy { get => _isBusy; set => SetProperty(ref _isBusy, value); }

    private Billing _billing = Billing.Unavailable;
    public Billing CurrentBilling
    {
        get => _billing;
        private set => SetProperty(ref _billing, value);
    }

    /// Where the browser sign-in currently stands: null, or 'Sending the link …',
    /// or 'Check <your-mail>'. Shown in the dialog (AddEmailWindow).
    private string? _signInBrowser;
    public string? SignInBrowser { get => _signInBrowser; set => SetProperty(ref _signInBrowser, value); }

    /// True between "opening the checkout" and the account turning paid.
    /// Drives the "waiting for payment" affordance.
    private bool _isAwaitingCheckout;
    public bool IsAwaitingCheckout { get => _isAwaitingCheckout; set => SetProperty(ref _isAwaitingCheckout, value); }

    public EntitlementGap? Gap => GapFor(State, CurrentBilling);

    public static EntitlementGap? GapFor(SessionState state, Billing billing)
    {
        // A gap exists only under NeedsSubscription. Signed-out and Ready both give null.
        if (state.Stage != Stage.NeedsSubscription) return null;
        // With billing unavailable there is nothing to buy, so the invite-code path is offered
        // whatever the allowance says.
        if (!billing.Available) return EntitlementGap.InviteCode;
        return state.Subscription?.AllowanceSpent == true
            ? EntitlementGap.WordsUsedUp
            : EntitlementGap.Subscribe;
    }

    public static readonly SessionStore Shared = new();

    /// When true the store is pinned to signed-out regardless of the credential store.
    public static readonly bool ForcedSignedOut = false;

    const string TokenAccount = "session-token";
    const string UserAccount = "session-user-id";

    private SessionStore()
    {
        // This restores the history for the stored user at start-up, without waiting for a
        // refresh. The user id is used only when a token is also present.
        if (!ForcedSignedOut && Token != null)
        {
            var userId = CredentialStore.String(UserAccount);
            if (userId != null) HistoryStore.Shared.Activate(userId);
        }
    }

    public string? Token => ForcedSignedOut ? null : CredentialStore.String(TokenAccount);

    /// No stored token account at all — as distinct from one that merely could not
    /// be read (locked screen, denied prompt). An unreadable item reports
    /// the same empty `String` as an absent one; the caller's "no token, do not even
    /// ask the server" shortcut is correct only for the second case, and trusting
    /// the first would turn a signed-in user into a signed-out app for the day.
    public bool TokenKnownAbsent => ForcedSignedOut
        || CredentialStore.Read(TokenAccount).Status == CredentialStore.ReadStatus.Absent;

    /// Stores the issued session token and applies the currently-known state.
    public void Store(string token, User user, Subscription subscription, Billing? billing = null)
    {
        CredentialStore.Set(token, TokenAccount);
        Apply(user, subscription, billing);
    }

    /// Adopt a user + subscription without storing a new token (e.g., /v1/me refresh).
    public void Apply(User user, Subscription subscription, Billing? billing = null)
    {
        // Billing is replaced only when availability or the plan list actually differs, so a
        // refresh that returns the same offers raises no change notification. SequenceEqual
        // compares Plan records by value, in order.
        if (billing != null && (billing.Available != CurrentBilling.Available
            || !billing.Plans.SequenceEqual(CurrentBilling.Plans)))
            CurrentBilling = billing;
        CredentialStore.Set(user.Id, UserAccount);
        HistoryStore.Shared.Activate(user.Id);
        // Active alone decides between Ready and NeedsSubscription. EntitledBy, allowance and card
        // do not affect the stage.
        State = subscription.Active
            ? new SessionState(Stage.Ready, user, subscription)
            : new SessionState(Stage.NeedsSubscription, user, subscription);
    }

    public void SignOut()
    {
        // This is read before the deletes below, because afterwards the user account is always
        // gone and the settings reset could never run.
        var hadUser = CredentialStore.String(UserAccount) != null;
        CredentialStore.Delete(TokenAccount);
        CredentialStore.Delete(UserAccount);
        HistoryStore.Shared.Deactivate();
        State = SessionState.SignedOut;
        // Cross-platform settings follow the account — the previous user's words
        // must not groom the next.
        if (hadUser) Settings.Shared.ResetSyncedToDefaults();
        Log.Info("Session", "Signed out");
    }

    /// Screen-capture seam: force a signed-in state without a server session.
    public void AdoptFixture(string id, string displayName)
    {
        // The fixture flag is set before State is assigned, so a refresh running concurrently
        // returns early instead of overwriting the fixture.
        _fixture = true;
        State = new SessionState(Stage.Ready,
            new User(id, null, displayName, true),
            new Subscription(true, "active", "invite", null));
    }

    /// Used by the payment UI test, which sits on the account part of Settings
    /// with the subscription failed — the one place the per-plan price renders.
    public void AdoptFixture(User user, Subscription subscription, Billing billing)
    {
        _fixture = true;
        CurrentBilling = billing;
        // This uses the same stage rule as Apply, but it neither writes the user id to the
        // credential store nor activates history.
        State = subscription.Active
            ? new SessionState(Stage.Ready, user, subscription)
            : new SessionState(Stage.NeedsSubscription, user, subscription);
    }

    /// Screen-capture seam, enrolment scene: a real signed-out state — not
    /// Ready, deliberately.
    public void AdoptSignedOutFixture()
    {
        _fixture = true;
        State = SessionState.SignedOut;
    }

    /// Screen-capture fixtures must never be overwritten by the server refresh.
    private bool _fixture;
    public bool IsFixture => _fixture;

    public async Task RefreshAsync()
    {
        // Fixture states and the forced signed-out mode never reach the server or the credential
        // store from here.
        if (_fixture || ForcedSignedOut) return;
        // The token item is read directly here rather than through Token, because String reports
        // an unreadable item the same way as an absent one. Only Absent signs out. Unreadable
        // leaves the current state untouched.
        switch (CredentialStore.Read(TokenAccount).Status)
        {
            case CredentialStore.ReadStatus.Absent:
                SignOut();                        // genuinely signed out
                return;
            case CredentialStore.ReadStatus.Unreadable:
                // Locked/denied: keep state as-is. Refresh retries next valid use.
                Log.Error("Session", "Credential read denied; keeping session state");
                return;
        }
        try
        {
            var me = await ServerClient.Shared.MeAsync();
            Apply(me.User, me.Subscription, me.Billing);
            // Flags may be absent. Each update except release grace receives null in that case,
            // while release grace is skipped entirely.
            ServerFlags.Update(me.Flags?.DogfoodUpdates);
            if (me.Flags is { } f) ServerFlags.UpdateReleaseGrace(f.ReleaseGraceMs);
            ServerFlags.UpdateArchiveRecordings(me.Flags?.ArchiveRecordings);
            ServerFlags.UpdateAdvancedDiagnostics(me.Flags?.AdvancedDiagnostics);
        }
        catch (ServerException e) when (e.Kind == ServerErrorKind.Unauthorized)
        {
            // The stored token is no longer valid — wipe it rather than keep
            // sending it forever with `authorized` stuck on true.
            Log.Info("Session", "Stored session rejected; signing out");
            // Any other server or network failure falls through to the general catch below and
            // leaves the session unchanged. Only Unauthorized signs out.
            SignOut();
        }
        catch (Exception e)
        {
            // Network/server transient — keep the bearer session alive; refresh retries later.
            Log.Error("Session", $"Session refresh failed: {e.Message}");
        }
    }

    /// Writes the completion marker locally (and, best-effort, to the server).
    public async Task MarkOnboardingCompleteAsync()
    {
        var user = State.User;
        if (user == null) return;
        // The local state is updated first, so the UI moves on even if the server call below
        // fails. That failure is only logged.
        if (!user.OnboardingCompleted)
            State = State with { User = user with { OnboardingCompleted = true } };
        // This call is made even when the flag was already true locally.
        try { await ServerClient.Shared.CompleteOnboardingAsync(); }
        catch (Exception e) { Log.Error("Session", $"Couldn't record onboarding completion: {e.Message}"); }
    }
}
