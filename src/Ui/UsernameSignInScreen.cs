/*
 * Signs in with a username and password: the action enables once both boxes hold text, and Enter
 * in either box triggers it the same way as the button. Submitting trims the username and sends
 * the password unchanged. Unlike the other account screens, it passes no result to the navigation
 * callback.
 */
using NorneVik.Core;
using System;
using System.Threading.Tasks;

namespace NorneVik.Ui
{
    public sealed class UsernameSignInScreen : AccountScreen
    {
        private readonly AuthField _username;
        private readonly AuthField _password;

        public UsernameSignInScreen(Action<AuthStep> go) : this(go, Fields())
        { }

        private UsernameSignInScreen(Action<AuthStep> go, (Avalonia.Controls.StackPanel view, AuthField username, AuthField password) f)
            : base("ob-account-signin",
                   back: () => go(new AuthStep.Chooser()),
                   cta: L.T("account.signIn.action"),
                   body: f.view,
                   bottom: Link(L.T("account.signIn.forgot"), L.T("account.recover.link"), () => go(new AuthStep.RecoverCode())))
        {
            _username = f.username;
            _password = f.password;
            foreach (var field in new[] { _username, _password })
            {
                field.Box.TextChanged += (_, _) => Refresh();
                field.Submit = Act;
            }
            Refresh();
        }

        private static (Avalonia.Controls.StackPanel view, AuthField username, AuthField password) Fields()
        {
            var username = new AuthField(L.T("account.username"), false, false, null);
            var password = new AuthField(L.T("account.password"), true, false, null);
            var view = new Avalonia.Controls.StackPanel();
            view.Children.Add(Title(L.T("account.signIn.title"), L.T("account.signIn.subtitle")));
            view.Children.Add(username);
            view.Children.Add(password);
            return (view, username, password);
        }

        /// <summary>
        /// There is no length rule here, unlike sign-up: a one-character password is enough, while
        /// a username made only of spaces is not.
        /// </summary>
        protected override bool CanAct => _username.Text.Trim().Length > 0 && _password.Text.Length > 0;

        protected override Task SubmitAsync() => AccountActions.SignInWithUsernameAsync(_username.Text.Trim(), _password.Text);
    }
}
