/*
 * Runs the sign-up form: a username is checked with the server 400 ms after typing stops, a
 * password must reach 8 characters, and, if the server returns a site key, a Turnstile widget must
 * produce a token before the action enables. Once the screen is attached, it asks whether a
 * challenge is needed and then fills the challenge slot or turns the challenge off. Every change
 * of state ends in Refresh, which re-reads CanAct. Submitting registers and passes the returned
 * step to the navigation callback, while PreviewFill sets fixed states without asking the server.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using NorneVik.Core;
using NorneVik.Platform;
using System;
using System.Threading.Tasks;

namespace NorneVik.Ui
{
    public sealed class CreateAccountScreen : AccountScreen
    {
        private readonly AuthField _username;
        private readonly AuthField _password;

        private enum Availability { Unknown, Checking, Available, Taken, Invalid }
        /// <summary>
        /// Only Available lets the form be sent; Unknown covers both an empty box and a failed
        /// check.
        /// </summary>
        private Availability _availability = Availability.Unknown;
        private readonly DispatcherTimer _debounce;
        /// <summary>
        /// Counts username edits; a check remembers the count it started with and drops its answer
        /// if the count has moved on.
        /// </summary>
        private int _asked;

        // Only a site that demands a challenge gets the widget.
        private enum Challenge { Asking, Off, On }
        private Challenge _challenge = Challenge.Asking;
        private readonly Decorator _challengeSlot;
        private TurnstileBox _turnstile;
        private string _turnstileToken;
        /// <summary>
        /// Sent with the token at registration, and cleared by RetryTurnstile.
        /// </summary>
        private bool _turnstileInteractive;

        private readonly Action<AuthStep> _go;
        /// <summary>
        /// Set by PreviewFill and never cleared, so from then on the screen sends no availability
        /// or challenge requests.
        /// </summary>
        private bool _previewFilled;

        public CreateAccountScreen(Action<AuthStep> go) : this(go, Fields())
        { }

        /// <summary>
        /// Fields builds the controls first, so the base constructor can take the finished view
        /// while this constructor keeps references to its parts.
        /// </summary>
        private CreateAccountScreen(Action<AuthStep> go, (StackPanel view, AuthField username, AuthField password, Decorator challenge) f)
            : base("ob-account-create",
                   back: () => go(new AuthStep.Chooser()),
                   cta: L.T("account.create.action"),
                   body: f.view,
                   bottom: Link(L.T("account.create.haveOne"), L.T("account.signIn.link"), () => go(new AuthStep.SignIn())))
        {
            _go = go;
            _username = f.username;
            _password = f.password;
            _challengeSlot = f.challenge;

            // Only here, where there is somewhere to show the widget.
            AttachedToVisualTree += (_, _) => _ = AskForChallengeAsync();

            _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            // The timer is stopped before the check starts, and each edit restarts it, so "abc"
            // typed quickly yields one request, 400 ms after the "c".
            _debounce.Tick += (_, _) => { _debounce.Stop(); _ = CheckAsync(); };

            _username.Box.TextChanged += (_, _) => ScheduleCheck();
            _password.Box.TextChanged += (_, _) => Refresh();
            // Enter in either box goes through Act, the same path as the action button.
            _username.Submit = Act;
            _password.Submit = Act;

            PaintNote();
            Refresh();
        }

        private static (StackPanel view, AuthField username, AuthField password, Decorator challenge) Fields()
        {
            var username = new AuthField(L.T("account.username"), false, false, null);
            var password = new AuthField(L.T("account.password"), true, false, L.T("account.password.rule"));
            var challenge = new Decorator();
            var view = new StackPanel();
            view.Children.Add(Title(L.T("account.create.title"), L.T("account.create.subtitle")));
            view.Children.Add(username);
            view.Children.Add(password);
            view.Children.Add(challenge);
            return (view, username, password, challenge);
        }

        /// <summary>
        /// For example, a free username with a 7-character password stays disabled; at 8 characters
        /// it enables, provided the challenge is Off or has a token.
        /// </summary>
        protected override bool CanAct =>
            _availability == Availability.Available &&
            _password.Text.Length >= 8 &&
            ChallengePassed;

        /// <summary>
        /// While the site key is still being asked for, the state is Asking, so the form cannot be
        /// sent.
        /// </summary>
        private bool ChallengePassed => _challenge switch
        {
            Challenge.Off => true,
            Challenge.On => _turnstileToken != null,
            _ => false
        };

        private async Task AskForChallengeAsync()
        {
            // A preview's widget is painted by hand already, so the real one
            // must not replace it.
            if (_challenge != Challenge.Asking || _previewFilled) return;

            string siteKey;
            // A failed request counts as a site asking for no challenge, so sign-up then goes
            // ahead without the widget.
            try { siteKey = await ServerClient.Shared.UsernameSignUpSiteKeyAsync(); }
            catch (Exception e) { Log.Info("Account", "Sign-up challenge question failed: " + e.Message); siteKey = null; }

            // The screen may have been left while the answer came back.
            if (_challenge != Challenge.Asking) return;

            Log.Info("Account", siteKey == null ? "Sign-up asks for no challenge" : "Sign-up asks for a Turnstile check");

            if (siteKey == null)
            {
                _challenge = Challenge.Off;
            }
            else
            {
                _challenge = Challenge.On;
                // The retry link inside the box resets the token and reloads the widget through
                // RetryTurnstile.
                _turnstile = new TurnstileBox(WidgetUrl, OnTurnstile, () => RetryTurnstile());
                _challengeSlot.Child = _turnstile;
            }
            Refresh();
        }

        public static Uri WidgetUrl
        {
            get
            {
                var uri = new Uri(Env.ServerUrl, "turnstile");
                return uri.Host == "127.0.0.1" ? new UriBuilder(uri) { Host = "localhost" }.Uri : uri;
            }
        }

        private void OnTurnstile(TurnstileEvent message)
        {
            switch (message)
            {
                case TurnstileEvent.Token t:
                    _turnstileToken = t.Value;
                    _turnstileInteractive = t.Interactive;
                    _turnstile?.SetFailed(false);
                    break;

                // An expired token disables the form again but leaves the failure row hidden.
                case TurnstileEvent.Expired:
                    _turnstileToken = null;
                    break;

                case TurnstileEvent.Error e:
                    Log.Notice("Account", "Turnstile error " + e.Code);
                    _turnstileToken = null;
                    _turnstile?.SetFailed(true);
                    break;
            }
            Refresh();
        }

        /// <summary>
        /// Forgets the old token and its interactive flag before reloading, so the form stays
        /// disabled until the widget reports a new Token.
        /// </summary>
        private void RetryTurnstile()
        {
            _turnstileToken = null;
            _turnstileInteractive = false;
            _turnstile?.SetFailed(false);
            _turnstile?.Reload();
            Refresh();
        }

        private void ScheduleCheck()
        {
            // The preview fills both boxes, which would otherwise cost two requests.
            if (_previewFilled) return;

            _debounce.Stop();
            _asked++;
            // A blank or whitespace-only name goes to Unknown without starting the timer, so no
            // request is sent for it.
            _availability = string.IsNullOrWhiteSpace(_username.Text) ? Availability.Unknown : Availability.Checking;
            if (_availability == Availability.Checking) _debounce.Start();
            PaintNote();
            Refresh();
        }

        private async Task CheckAsync()
        {
            // Example: this check starts with ticket 3. A keystroke during the request raises
            // _asked to 4 and schedules a new check, so the answer for the old text is dropped.
            int ticket = _asked;
            // The name is trimmed here and again at registration, so " ann" and "ann" are checked
            // and registered as the same name.
            var username = _username.Text.Trim();
            try
            {
                var result = await ServerClient.Shared.UsernameAvailableAsync(username);
                // The user kept typing while the answer came back.
                if (ticket != _asked) return;

                // Invalid wins over Available when the reply sets both.
                _availability = !result.Valid ? Availability.Invalid
                              : result.Available ? Availability.Available
                              : Availability.Taken;
            }
            catch (Exception e)
            {
                if (ticket != _asked) return;
                Log.Info("Account", "Username availability check failed: " + e.Message);
                // Back to Unknown, which keeps the form disabled until the next edit starts a new
                // check.
                _availability = Availability.Unknown;
            }
            PaintNote();
            Refresh();
        }

        private void PaintNote()
        {
            switch (_availability)
            {
                case Availability.Available: _username.SetNote(L.T("account.username.available"), AuthField.Tone.Good); break;
                case Availability.Taken: _username.SetNote(L.T("account.error.taken"), AuthField.Tone.Bad); break;
                case Availability.Invalid: _username.SetNote(L.T("account.username.rule"), AuthField.Tone.Bad); break;
                // With text but no verdict the note is cleared; an empty box shows the username
                // rule.
                default: _username.SetNote(_username.Text.Length > 0 ? null! : L.T("account.username.rule"), AuthField.Tone.Plain); break;
            }
        }

        protected override async Task SubmitAsync()
        {
            // Only when a challenge is on does a failure renew the widget; otherwise the exception
            // passes up unchanged. The password is sent untrimmed, unlike the username.
            try
            {
                _go(await AccountActions.RegisterAsync(_username.Text.Trim(), _password.Text, _turnstileToken, _turnstileInteractive));
            }
            catch when (_challenge == Challenge.On)
            {
                // The attempt has spent the widget's token, so it is renewed
                // before the form can be sent again.
                RetryTurnstile();
                throw;
            }
        }

        public void PreviewFill(string username, string password, bool? turnstile = null, bool turnstileFailed = false)
        {
            // Set before the boxes are written, so their TextChanged handlers skip ScheduleCheck.
            _previewFilled = true;
            if (turnstile != null)
            {
                bool pass = turnstile.Value;
                _challenge = Challenge.On;
                _turnstile = TurnstileBox.Preview(pass);
                _turnstile.SetFailed(turnstileFailed);
                _challengeSlot.Child = _turnstile;
                // A passing preview gets a placeholder token so ChallengePassed holds; a failing
                // one gets none.
                _turnstileToken = pass ? "preview" : null;
            }
            else
            {
                _challenge = Challenge.Off;
            }
            _username.Box.Text = username;
            _password.Box.Text = password;
            _debounce.Stop();
            // Forced to Available whatever the text is, so CanAct then depends only on password
            // length and the preview challenge.
            _availability = Availability.Available;
            PaintNote();
            Refresh();
        }
    }
}
