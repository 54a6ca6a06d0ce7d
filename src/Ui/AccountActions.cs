using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui;

/// <summary>
/// Every action here works on the shared session, so a failure is reported through
/// SessionStore.LastError rather than thrown, except in the username flow, where server errors
/// reach the caller.
/// </summary>
public static class AccountActions
{
    /// <summary>Turns on launch-at-login for a user who can dictate, when neither the setting nor
    /// the OS registration is on yet. Changeable in Settings.</summary>
    private static void OfferLaunchAtLogin()
    {
        if (!SessionStore.Shared.State.CanDictate) return;
        // The app's own setting or the OS registration being on is taken as a choice already made,
        // so this never re-enables something the user turned off elsewhere, and it only ever turns
        // the feature on.
        if (Settings.Shared.LaunchAtLogin || LaunchAtLogin.IsEnabled) return; // already decided
        LaunchAtLogin.SetEnabled(true);
        Settings.Shared.LaunchAtLogin = true;
    }

    /// <summary>What happens when sign-in succeeds: the device settings pull, the session refresh,
    /// the custom terms refresh, then the sign-in gate closes and onboarding starts if needed. A
    /// person who came through the gate and still can't dictate is shown the plans.</summary>
    public static async Task FinishSignInAsync()
    {
        var session = SessionStore.Shared;
        // Settings are pulled before the session refresh, and both finish before the gate closes,
        // so onboarding and the plans decision see the pulled settings and fresh entitlement.
        await SettingsSync.Shared.PullAsync();
        await session.RefreshAsync();
        await NorneVik.Core.TermStore.Shared.RefreshAsync();
        // A refresh that left nobody signed in stops here, with the gate still open.
        if (session.State.User is not { } user) return;
        // Read before End(), because the plans are shown only to someone who arrived through the
        // gate, not to a session that was already signed in.
        var wasSigningIn = SignInGate.Shared.IsActive;
        SignInGate.Shared.End();
        OnboardingFlow.Shared.BeginIfNeeded(user);
        // Onboarding takes precedence, so the plans are shown only when onboarding didn't start.
        if (!OnboardingFlow.Shared.IsActive && wasSigningIn && !session.State.CanDictate)
            MainWindowModel.Shared.ShowEntitlement();
    }

    public static async Task SignOutAsync()
    {
        // Settle the pending settings push while the token is still valid, then end this device's
        // session on the server, then drop the local state, and only then return to the sign-in gate.
        await SettingsSync.Shared.FlushAsync();
        await ServerClient.Shared.SignOutDeviceAsync();
        SessionStore.Shared.SignOut();
        OnboardingFlow.Shared.DismissForNow();
        SignInGate.Shared.Begin(); // signing out walks the same gate a new install does
    }

    /// <summary>Sign in with Apple: the credential is exchanged with the server for an ordinary
    /// session, then the same finish path Google uses runs.</summary>
    public static async Task SignInWithAppleAsync()
    {
        var session = SessionStore.Shared;
        session.LastError = null;
        session.IsBusy = true; // awaiting the user in the sheet — the page disables its actions
        // The sign-in page shows this browser name while the Apple sheet is open.
        session.SignInBrowser = GoogleSignIn.BrowserName;
        try
        {
            var credential = await new AppleSignIn().SignInAsync();
            var result = await ServerClient.Shared.SignInWithAppleAsync(credential);
            session.Store(result.Token, result.User, result.Subscription, result.Billing);
            await FinishSignInAsync();
            OfferLaunchAtLogin();
        }
        catch (SignInException ex) when (ex.Kind == SignInFailure.Canceled)
        {
            return; // cancel is silence — not an error
        }
        catch (Exception ex)
        {
            Log.Error("SignIn", $"Apple sign-in failed: {ex.Message}");
            session.LastError = ex.Message;
        }
        finally { session.IsBusy = false; session.SignInBrowser = null; }
    }

    public static async Task SignInWithGoogleAsync()
    {
        var session = SessionStore.Shared;
        session.LastError = null;
        session.IsBusy = true;
        try
        {
            ServerClient.GoogleConfig config;
            // Only server-side and unavailable failures become the localized "unavailable"
            // message; any other error passes through with its own message.
            try { config = await ServerClient.Shared.GoogleSignInConfigAsync(); }
            catch (ServerException ex) when (ex.Kind is ServerErrorKind.Server or ServerErrorKind.Unavailable)
            {
                throw new SignInException(SignInFailure.Failed, L.T("settings.general.google.unavailable"));
            }
            // Set only after the config loads, so a config failure never shows the page waiting on
            // a browser.
            session.SignInBrowser = GoogleSignIn.BrowserName;
            var result = await new GoogleSignIn().SignInAsync(config,
                async credential =>
                {
                    // An unauthorized answer means the server refused the Google credential, and
                    // it becomes the localized "rejected" message.
                    try { return await ServerClient.Shared.SignInWithGoogleAsync(credential); }
                    catch (ServerException ex) when (ex.Kind == ServerErrorKind.Unauthorized)
                    {
                        throw new SignInException(SignInFailure.Failed, L.T("settings.general.google.rejected"));
                    }
                });
            session.Store(result.Token, result.User, result.Subscription, result.Billing);
            App.ShowWindow(); // the browser is in front of us; bring the app forward
            await FinishSignInAsync();
            OfferLaunchAtLogin();
        }
        catch (SignInException ex) when (ex.Kind == SignInFailure.Canceled)
        {
            return; // cancel is silence — not an error
        }
        catch (Exception ex)
        {
            Log.Error("SignIn", $"Google sign-in failed: {ex.Message}");
            session.LastError = ex.Message; // the device sign-in page names what failed
        }
        finally { session.IsBusy = false; session.SignInBrowser = null; }
    }

    // ------------------------------------------------------------------
    // The username and password flow. The server decides which step
    // follows; this is relay only.

    /// <summary>Registers a username. The turnstile token is passed along, together with
    /// <paramref name="turnstileInteractive"/>, which says whether the user pressed something to
    /// get here. Returns the recovery code to save.</summary>
    public static async Task<AuthStep> RegisterAsync(string username, string password, string? turnstileToken = null, bool turnstileInteractive = false)
    {
        var response = await ServerClient.Shared.RegisterUsernameAsync(username, password, turnstileToken, turnstileInteractive);
        // The server's username wins, and the typed one stands in when the response leaves it
        // null. The final false marks this as a new registration, where recovery passes true.
        return new AuthStep.SaveCode(response.RecoveryCode, response.User.Username ?? username, response.Session, false);
    }

    public static async Task SignInWithUsernameAsync(string username, string password)
    {
        var result = await ServerClient.Shared.SignInWithUsernameAsync(username, password);
        await AdoptAsync(result);
    }

    public static async Task<AuthStep> RecoveryCodeOwnerAsync(string code)
    {
        var username = await ServerClient.Shared.RecoveryCodeOwnerAsync(code);
        return new AuthStep.RecoverPassword(code, username); // straight to the password box for the code's owner
    }

    public static async Task<AuthStep> RecoverAsync(string code, string newPassword)
    {
        var response = await ServerClient.Shared.RecoverAsync(code, newPassword);
        // The top-level username comes first; the user block's own username is the fallback for a
        // response that omits it.
        return new AuthStep.SaveCode(response.RecoveryCode, response.Username ?? response.User.Username ?? "", response.Session, true);
    }

    /// <summary>Adopts a server session response as this device's signed-in session.</summary>
    public static async Task AdoptAsync(ServerClient.SessionResponse response)
    {
        var session = SessionStore.Shared;
        session.LastError = null;
        session.Store(response.Token, response.User, response.Subscription, response.Billing);
        await FinishSignInAsync();
        OfferLaunchAtLogin();
    }

    /// <summary>Cancels any pending Apple or Google sign-in.</summary>
    public static void CancelSignIn()
    {
        // Both are cancelled, because the caller doesn't know which provider is pending.
        AppleSignIn.CancelPending();
        GoogleSignIn.CancelPending();
    }

    /// <summary>
    /// Only the newest checkout wait holds this. Starting another cancels the earlier one, and a
    /// wait clears the shared state only while it is still the current one.
    /// </summary>
    private static CancellationTokenSource? _checkoutWait;

    /// <summary>Runs checkout for the chosen plan, hands the page to the system browser, then
    /// refreshes the session every few seconds, for up to 15 minutes, while the user is away
    /// paying.</summary>
    public static async Task SubscribeAsync(string plan)
    {
        var session=SessionStore.Shared;
        session.LastError=null;session.IsBusy=true;
        Uri url;
        try{url=await ServerClient.Shared.CheckoutUrlAsync(plan);}
        catch(Exception ex){session.LastError=ex.Message;return;} // calm in place, button re-seated
        finally{session.IsBusy=false;}
        SignInPage.OpenUrl(url);
        _checkoutWait?.Cancel();
        var cts=new CancellationTokenSource();_checkoutWait=cts;
        session.IsAwaitingCheckout=true; // the waiting is shown
        try
        {
            // Polling every 4 seconds for 15 minutes makes at most about 225 session refreshes.
            var deadline=DateTime.UtcNow.AddMinutes(15); // paying is a human pace, not a queue
            while(!cts.IsCancellationRequested&&DateTime.UtcNow<deadline)
            {
                // Cancelling the token ends the delay with TaskCanceledException, which is caught
                // below.
                await Task.Delay(TimeSpan.FromSeconds(4),cts.Token);
                await session.RefreshAsync();
                // Paid arrived: offer launch-at-login, same as the in-app path.
                if(session.State is{CanDictate:true} s&&s.Subscription is{IsPaid:true})
                { OfferLaunchAtLogin();break; }
            }
        }
        catch(TaskCanceledException){} // superseded or cancelled — quiet
        finally{if(ReferenceEquals(_checkoutWait,cts)){_checkoutWait=null;session.IsAwaitingCheckout=false;}}
    }

    /// <summary>Stops waiting for checkout; a late purchase still lands through the next
    /// refresh.</summary>
    public static void CancelCheckoutWait()
    {
        _checkoutWait?.Cancel();
        // Cleared here, so the cancelled loop's finally block finds no match and changes nothing.
        _checkoutWait=null;
        SessionStore.Shared.IsAwaitingCheckout=false;
    }

    public static async Task ManageSubscriptionAsync()
    {
        var session=SessionStore.Shared;
        session.LastError=null;session.IsBusy=true;
        try{SignInPage.OpenUrl(await ServerClient.Shared.PortalUrlAsync());}
        catch(Exception ex){session.LastError=ex.Message;}
        finally{session.IsBusy=false;}
    }

    /// <summary>Deletes the signed-in account. On success the main window leaves any overlay, this
    /// device signs out and walks the sign-in gate, same as signing out. A live paid subscription
    /// declines the deletion with its stated reason, after which the session is refreshed; any
    /// failure lands in LastError while the device stays signed in.</summary>
    public static async Task DeleteAccountAsync()
    {
        var session=SessionStore.Shared;
        session.LastError=null;session.IsBusy=true;
        try
        {
            await ServerClient.Shared.DeleteAccountAsync();
            // Cleared before signing out, so no overlay stays over the sign-in gate.
            MainWindowModel.Shared.Overlay=null; // the main window goes to the gate — not an overlay to dismiss
            session.SignOut();
            OnboardingFlow.Shared.DismissForNow();
            SignInGate.Shared.Begin(); // a deleted account walks the gate too
        }
        catch(ServerException ex) when(ex.Kind==ServerErrorKind.PaidSubscriptionLive)
        {
            session.LastError=ex.Message; // the stated reason, in place — nothing was deleted
            // The refresh lets the page show the subscription that blocked the deletion.
            await session.RefreshAsync();
        }
        catch(Exception ex){Log.Error("Account",$"Delete account failed: {ex.Message}");session.LastError=ex.Message;}
        finally{session.IsBusy=false;}
    }

    /// <summary>Redeems a pasted code against the currently signed-in account and applies the
    /// returned subscription. Returns false when nobody is signed in or the redeem fails; a failure
    /// lands in LastError.</summary>
    public static async Task<bool> RedeemAsync(string code)
    {
        var session=SessionStore.Shared;
        session.LastError=null;session.IsBusy=true;
        try
        {
            var user=session.State.User;
            // Returns false without setting LastError. The finally block still clears IsBusy.
            if(user is null) return false;
            var result=await ServerClient.Shared.RedeemAsync(code.Trim());
            // The user already in the session is kept, and only the subscription from the redeem
            // is applied.
            session.Apply(user,result,null);
            OfferLaunchAtLogin();
            return true;
        }
        catch(Exception ex){session.LastError=ex.Message;return false;} // calm in place, box held
        finally{session.IsBusy=false;}
    }
}
