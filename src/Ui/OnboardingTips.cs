/*
 * Supplies a sample OnboardingTip built from five L.T keys; each read of Sample creates a new
 * instance.
 */
using NorneVik.Core;
using static NorneVik.Core.OnboardingFlow;

namespace NorneVik.Ui;

public static class OnboardingTips
{
    public static OnboardingTip Sample => new(
        L.T("coach.kind.grammar"),
        L.T("onboarding.sample.headline"),
        L.T("onboarding.sample.tipBefore"),
        L.T("onboarding.sample.tipAfter"),
        L.T("onboarding.sample.explanation"));
}
