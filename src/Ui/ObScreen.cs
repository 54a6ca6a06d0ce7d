using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// The base of every onboarding step's page. A screen holds one built subtree and makes it anew
/// whenever something it watches changes, so a page never patches itself in place: it reads the
/// flow and the settings in <see cref="Build"/> and that is all it shows. Being in a window is
/// what "shown" means — <see cref="OnShown"/> on attach, <see cref="OnHidden"/> on detach, always
/// in pairs — so timers, polls and microphone tests live exactly as long as the page is on screen.
/// </summary>
public abstract class ObScreen : Control
{
    /// <summary>One <see cref="Watch"/> call: the source and the property names it rebuilds for
    /// (none = any change).</summary>
    private sealed record Watched(INotifyPropertyChanged Source, string[] Names);

    private readonly List<Watched> _watched = new();
    /// <summary>Watches hold from construction until the page is hidden, and again while it is
    /// shown; a new watch joins whatever state the others are in.</summary>
    private bool _subscribed = true;
    private bool _rebuildPending;
    private Control? _content;

    protected ObScreen(bool animated)
    {
        Animated = animated;
        AttachedToVisualTree += (_, _) =>
        {
            // A page shown again after being hidden missed every change made meanwhile, since its
            // watches were released; it catches up before it is shown.
            if (!_subscribed)
            {
                Subscribe(true);
                Rebuild();
            }
            OnShown();
        };
        DetachedFromVisualTree += (_, _) =>
        {
            // Released on hide, so a page left behind is neither rebuilt nor kept alive by the
            // long-lived flow and settings it watched.
            Subscribe(false);
            OnHidden();
        };
    }

    /// <summary>The walkthrough this page belongs to: always the shared one.</summary>
    public OnboardingFlow Flow => OnboardingFlow.Shared;

    /// <summary>False for the review's still previews: no timers, polls, demos or live tests.</summary>
    public bool Animated { get; }

    /// <summary>What Return presses on this page (OnboardingView's key handler); each build sets
    /// it to the button it actually shows.</summary>
    public Pressable? DefaultAction { get; set; }

    /// <summary>Rebuilds the page whenever <paramref name="source"/> raises a change of one of
    /// <paramref name="properties"/>, or of anything when none are named. Called from the
    /// constructor, so the watch holds from construction until the page is hidden.</summary>
    public void Watch(INotifyPropertyChanged source, params string[] properties)
    {
        _watched.Add(new Watched(source, properties));
        if (_subscribed) source.PropertyChanged += OnWatchedChanged;
    }

    private void Subscribe(bool on)
    {
        foreach (var w in _watched)
        {
            if (on) w.Source.PropertyChanged += OnWatchedChanged;
            else w.Source.PropertyChanged -= OnWatchedChanged;
        }
        _subscribed = on;
    }

    private void OnWatchedChanged(object? sender, PropertyChangedEventArgs e)
    {
        foreach (var w in _watched)
        {
            if (!ReferenceEquals(w.Source, sender)) continue;
            // A null or empty name means "everything changed", which every watch cares about.
            if (w.Names.Length == 0 || string.IsNullOrEmpty(e.PropertyName) || w.Names.Contains(e.PropertyName))
            {
                // Posted, because a change can arrive off the UI thread or in the middle of a
                // click on a button the rebuild is about to replace; several changes in a row
                // (a run reset raises many) come to one rebuild.
                RequestRebuild();
                return;
            }
        }
    }

    /// <summary>Builds the page now and puts it in place of the last build.</summary>
    public void Rebuild()
    {
        _rebuildPending = false;
        // Cleared first, so a build that shows no default button leaves Return with nothing to
        // press rather than a button from an earlier build.
        DefaultAction = null;
        var next = Build();
        // A screen may hand back the same control it showed before (a sign-in step it keeps).
        if (ReferenceEquals(next, _content)) return;
        if (_content is not null)
        {
            LogicalChildren.Remove(_content);
            VisualChildren.Remove(_content);
        }
        _content = next;
        LogicalChildren.Add(next);
        VisualChildren.Add(next);
        InvalidateMeasure();
    }

    /// <summary>Rebuilds once, after whatever is running now (often a build) has finished.</summary>
    public void RequestRebuild()
    {
        if (_rebuildPending) return;
        _rebuildPending = true;
        Dispatcher.UIThread.Post(() =>
        {
            // Skipped when a direct Rebuild since the request has already done the work.
            if (_rebuildPending) Rebuild();
        });
    }

    /// <summary>The page as it stands now; called on every rebuild.</summary>
    protected abstract Control Build();

    /// <summary>The page has come on screen (attached to a window).</summary>
    protected virtual void OnShown() { }

    /// <summary>The page has left the screen; whatever <see cref="OnShown"/> started stops here.</summary>
    protected virtual void OnHidden() { }

    protected override Size MeasureOverride(Size availableSize)
    {
        _content?.Measure(availableSize);
        return _content?.DesiredSize ?? default;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _content?.Arrange(new Rect(finalSize));
        return finalSize;
    }
}
