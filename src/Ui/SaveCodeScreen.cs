/*
 * Three account screens built on AccountScreen: one shows a recovery code with its username before
 * the user moves on, one takes a recovery code, and one sets a new password for the account that
 * code leads to. Each builds its body in a static helper so the base constructor receives it,
 * wires text changes to Refresh and Enter to Act, and works out CanAct from its own fields. The
 * password screen takes the code entered earlier plus the username, and its back action returns to
 * the code screen.
 */
using NorneVik.Core;
using System.Threading.Tasks;

namespace NorneVik.Ui
{
    // The one moment the full code is on screen, so it has to be saved here.
    public sealed class SaveCodeScreen : AccountScreen
    {
        private readonly AuthStep.SaveCode _step;

        /// <summary>
        /// Recovered switches the screen name, the action label, and the title and subtitle keys
        /// between two wordings.
        /// </summary>
        public SaveCodeScreen(AuthStep.SaveCode step) : base(
            step.Recovered ? "ob-account-newcode" : "ob-account-savecode",
            back: null,
            cta: step.Recovered ? L.T("account.recovered.action") : L.T("common.continue"),
            body: Body(step))
        {
            _step = step;
            Refresh();
        }

        private static Avalonia.Controls.Control Body(AuthStep.SaveCode step)
        {
            var view = new Avalonia.Controls.StackPanel();
            view.Children.Add(Title(L.T(step.Recovered ? "account.newCode.title" : "account.saveCode.title"),
                                    L.T(step.Recovered ? "account.newCode.subtitle" : "account.saveCode.subtitle")));
            view.Children.Add(new RecoveryCodeCard(step.Code, step.Username));

            view.Children.Add(new PhotoTip { Margin = new Avalonia.Thickness(0, 16, 0, 0) });
            return view;
        }

        protected override bool CanAct => true;

        /// <summary>
        /// The step's Pending value is handed on unchanged.
        /// </summary>
        protected override Task SubmitAsync() => AccountActions.AdoptAsync(_step.Pending);
    }

    public sealed class RecoverCodeScreen : AccountScreen
    {
        private readonly System.Action<AuthStep> _go;
        private readonly AuthField _code;

        public RecoverCodeScreen(System.Action<AuthStep> go) : this(go, Field())
        { }

        private RecoverCodeScreen(System.Action<AuthStep> go, (Avalonia.Controls.StackPanel view, AuthField code) f)
            : base("ob-account-recover",
                   back: () => go(new AuthStep.Chooser()),
                   cta: L.T("common.continue"),
                   body: f.view,
                   bottom: Link(null, L.T("account.recover.backToSignIn"), () => go(new AuthStep.Chooser())))
        {
            _go = go;
            _code = f.code;
            _code.Box.TextChanged += (_, _) => Refresh();
            _code.Submit = Act;
            Refresh();
        }

        private static (Avalonia.Controls.StackPanel view, AuthField code) Field()
        {
            var code = new AuthField(L.T("account.recover.code"), false, true, L.T("account.recover.codeNote"));
            var view = new Avalonia.Controls.StackPanel();
            view.Children.Add(Progress(1));
            view.Children.Add(Title(L.T("account.recover.title"), L.T("account.recover.subtitle")));
            view.Children.Add(code);
            return (view, code);
        }

        /// <summary>
        /// The action stays disabled until RecoveryCode.IsComplete accepts the text exactly as
        /// typed, untrimmed.
        /// </summary>
        protected override bool CanAct => RecoveryCode.IsComplete(_code.Text);

        /// <summary>
        /// Whatever step the lookup returns goes straight to the navigation callback.
        /// </summary>
        protected override async Task SubmitAsync() => _go(await AccountActions.RecoveryCodeOwnerAsync(_code.Text));
    }

    public sealed class RecoverPasswordScreen : AccountScreen
    {
        private readonly System.Action<AuthStep> _go;
        /// <summary>
        /// The code accepted on the previous screen, sent again along with the new password.
        /// </summary>
        private readonly string _code;
        private readonly AuthField _password;

        public RecoverPasswordScreen(System.Action<AuthStep> go, string code, string username) : this(go, code, Field(username))
        { }

        private RecoverPasswordScreen(System.Action<AuthStep> go, string code, (Avalonia.Controls.StackPanel view, AuthField password) f)
            : base("ob-account-found",
                   back: () => go(new AuthStep.RecoverCode()),
                   cta: L.T("account.recover.setPassword"),
                   body: f.view,
                   bottom: OthersNote())
        {
            _go = go;
            _code = code;
            _password = f.password;
            _password.Box.TextChanged += (_, _) => Refresh();
            _password.Submit = Act;
            Refresh();
        }

        private static Avalonia.Controls.Control OthersNote()
        {
            var note = OB.Text(L.T("account.signsOutOthers"), 12.5, OB.Text3, align: Avalonia.Media.TextAlignment.Center, wrap: true);
            note.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            return note;
        }

        private static (Avalonia.Controls.StackPanel view, AuthField password) Field(string username)
        {
            // The username is only displayed, and selectable so it can be copied; it is not sent
            // with the password.
            var name = new Avalonia.Controls.SelectableTextBlock
            {
                Text = username,
                FontSize = 19,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = OB.Ink
            };
            var card = new Avalonia.Controls.Border
            {
                Padding = new Avalonia.Thickness(16, 14),
                Margin = new Avalonia.Thickness(0, 0, 0, 20),
                CornerRadius = new Avalonia.CornerRadius(12),
                Background = OB.GreenTint,
                BorderBrush = OB.Accent,
                BorderThickness = new Avalonia.Thickness(1.5),
                Child = new Avalonia.Controls.StackPanel
                {
                    Spacing = 3,
                    Children =
                    {
                        OB.Text(L.T("account.found.yourUsername"), 13, OB.Text3, wrap: true),
                        name
                    }
                }
            };

            var password = new AuthField(L.T("account.newPassword"), true, false, L.T("account.password.rule"));
            var view = new Avalonia.Controls.StackPanel();
            // Progress(2) follows the Progress(1) shown on the code screen.
            view.Children.Add(Progress(2));
            view.Children.Add(Title(L.T("account.found.title"), null));
            view.Children.Add(card);
            view.Children.Add(password);
            return (view, password);
        }

        /// <summary>
        /// The same 8-character minimum as on the sign-up form.
        /// </summary>
        protected override bool CanAct => _password.Text.Length >= 8;

        protected override async Task SubmitAsync() => _go(await AccountActions.RecoverAsync(_code, _password.Text));
    }
}
