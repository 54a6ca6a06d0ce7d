using NorneVik.Platform;

namespace NorneVik.Core
{
    /// <summary>
    /// What the walkthrough hands back: the coach-re-ask bookmark, the
    /// door the tour ended on, and the preview's re-ask adoption.
    /// </summary>
    public sealed class OnboardingAfter : Observable
    {
        public static readonly OnboardingAfter Shared = new();

        /// <summary>
        /// When a finish without coaching opened the re-ask, so its first
        /// successful dictation after that instant can re-open the offer.
        /// </summary>
        private const string ReaskSinceKey = "onboarding.coachReaskSince";

        /// <summary>Set once the re-ask has been answered, either way.</summary>
        private const string ReaskedKey = "onboarding.coachReasked";

        /// <summary>
        /// Raised when the walkthrough completes, handing back whichever door
        /// it ended on; the shell runs the door, the model only finishes the
        /// walkthrough.
        /// </summary>
        public event Action<FirstDoor>? FirstDoorRequested;

        /// <summary>
        /// Raised for a door the learner tried, before its app opens.
        /// </summary>
        public event Action<FirstDoor>? DoorTried;

        /// <summary>
        /// Raised when the learner chooses to explore first.
        /// </summary>
        public event Action? Explored;

        private OnboardingAfter() { }

        /// <summary>The walkthrough's finish. A non-coach finish that has not been re-asked opens the re-ask's window.</summary>
        public void WalkthroughFinished(bool coach, FirstDoor door)
        {
            // Once the re-ask has been answered, later non-coach finishes never reopen it; a coach
            // finish leaves any earlier window as it is.
            if (!coach && !Defaults.Standard.Has(ReaskedKey))
                Defaults.Standard.Set(ReaskSinceKey, DateTimeOffset.UtcNow);
            // The bookmark is written before the event so handlers that read it already see the
            // new window.
            FirstDoorRequested?.Invoke(door);
        }

        /// <summary>A door was tried; the matching app opens, if there is one.</summary>
        public void TryDoor(FirstDoor door)
        {
            DoorTried?.Invoke(door);
            // A door with no app raises DoorTried but opens nothing.
            DoorApp.For(door)?.Open();
        }

        /// <summary>The learner keeps exploring.</summary>
        public void ExploreFirst() => Explored?.Invoke();

        /// <summary>
        /// A missing answered flag counts as not answered; a missing window start means no re-ask.
        /// </summary>
        public bool ShouldReask(IEnumerable<HistoryStore.Entry> history, bool coaching)
            => ShouldReask(history, coaching, Defaults.Standard.GetBool(ReaskedKey) ?? false,
                Defaults.Standard.Get<DateTimeOffset?>(ReaskSinceKey));

        /// <summary>The re-ask's condition: not coaching, not yet answered, and a
        /// successful dictation since the offer opened.</summary>
        public static bool ShouldReask(IEnumerable<HistoryStore.Entry> history, bool coaching,
            bool reasked, DateTimeOffset? since)
            => !coaching && !reasked && since is { } s
               && history.Any(e => !e.Failed && e.CreatedAt > s);

        public void AnswerReask(bool turnOn)
        {
            Defaults.Standard.Set(ReaskedKey, true);
            // Clearing the window as well as setting the flag means a later non-coach finish
            // cannot reopen it, because WalkthroughFinished checks the flag.
            if (Defaults.Standard.Has(ReaskSinceKey)) Defaults.Standard.Remove(ReaskSinceKey);
            // The raised name matches the method so bindings on the re-ask state refresh.
            Raise(nameof(ShouldReask));
            if (turnOn) Settings.Shared.Coaching = true;
        }

        /// <summary>A preview re-opens the re-ask: not yet answered, and open since the earliest instant.</summary>
        public void AdoptPreviewReask()
        {
            Defaults.Standard.Set(ReaskedKey, false);
            // MinValue makes any successful dictation in history qualify, so the preview can show
            // the re-ask at once.
            Defaults.Standard.Set(ReaskSinceKey, DateTimeOffset.MinValue);
            Raise(nameof(ShouldReask));
        }
    }
}
