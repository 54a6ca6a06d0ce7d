/*
 * Turns an onboarding step into a freshly built screen, passing the caller's animation flag
 * through unchanged. Some screen types serve more than one step: ExerciseScreen covers TryMessage
 * and TryTeamChat, and MixedTakeScreen covers TryWithHelp and TryMixed, each told apart by the
 * step it is handed.
 */
using NorneVik.Core;
namespace NorneVik.Ui;

/// <summary>The step → page switch.</summary>
public static class ObScreens
{
    /// <summary>
    /// Builds a new screen on every call. The discard arm sends any step not listed, including an
    /// undefined enum value, to PlanScreen, so the switch never throws. For example,
    /// For(Step.TryMixed, false) returns new MixedTakeScreen(Step.TryMixed, animated: false).
    /// </summary>
    public static ObScreen For(OnboardingFlow.Step step, bool animated) => step switch
    {
        OnboardingFlow.Step.SignIn => new SignInScreen(true, animated: animated),
        OnboardingFlow.Step.Setting => new SettingUpScreen(animated: animated),
        OnboardingFlow.Step.Help => new HelpScreen(animated: animated),
        OnboardingFlow.Step.Languages => new LanguagesScreen(animated: animated),
        OnboardingFlow.Step.Data => new DataScreen(animated: animated),
        OnboardingFlow.Step.Permissions => new PermissionsScreen(animated: animated),
        OnboardingFlow.Step.Key => new KeyScreen(animated: animated),
        OnboardingFlow.Step.WhileDictating => new WhileDictatingScreen(animated: animated),
        OnboardingFlow.Step.FloatingBar => new FloatingBarScreen(animated: animated),
        OnboardingFlow.Step.Formatting => new FormattingScreen(animated: animated),
        OnboardingFlow.Step.CoachStyle => new CoachStyleScreen(animated: animated),
        OnboardingFlow.Step.TryMessage => new ExerciseScreen(OnboardingFlow.Step.TryMessage, animated: animated),
        OnboardingFlow.Step.TryTeamChat => new ExerciseScreen(OnboardingFlow.Step.TryTeamChat, animated: animated),
        OnboardingFlow.Step.ChangeMind => new ChangeMindScreen(animated: animated),
        OnboardingFlow.Step.TryWithHelp => new MixedTakeScreen(OnboardingFlow.Step.TryWithHelp, animated: animated),
        OnboardingFlow.Step.WithHelp => new WithHelpBreakScreen(animated: animated),
        OnboardingFlow.Step.TryWhole => new WholeTakeScreen(animated: animated),
        OnboardingFlow.Step.TryMixed => new MixedTakeScreen(OnboardingFlow.Step.TryMixed, animated: animated),
        OnboardingFlow.Step.MeetCoach => new MeetCoachScreen(animated: animated),
        OnboardingFlow.Step.Level => new LevelScreen(animated: animated),
        OnboardingFlow.Step.Paywall => new PaywallScreen(animated: animated),
        _ => new PlanScreen(animated: animated),
    };
}
