/*
 * Onboarding screen that steps through a dictation on a drawn desktop: talking, transcribing,
 * landed, and a coaching tip when coaching is ticked. Configure changes the shared PillState that
 * the PillStage draws for a stage, and Show records the stage, configures it and requests a
 * rebuild. Build watches KeyHeld: pressing the key jumps to Talking, and releasing it from Talking
 * starts PlayRelease, which moves on by timers guarded by a run counter. While shown, a 70 ms
 * timer feeds sound levels and pages through the stages until the user picks one. A preview stage
 * pins the display and turns off key and timer handling.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// While dictating: key held, talking, released, transcribing, landed, then
/// continue. The tip stage plays a scripted pokey tip so the user sees how the
/// app corrects.
/// </summary>
public sealed class WhileDictatingScreen : ObScreen
{
    public WhileDictatingScreen(bool animated = true, DictatingStage? previewStage = null) : base(animated)
    {
        _previewStage = previewStage;
        _surface = new PillStage(_pill) { IsHitTestVisible = false };

        // The pill is configured for the first stage before the first build; _stage still holds
        // its enum default here.
        Configure(Shown);
        // Build reads KeyHeld and Detail reads the dictation shortcut, so changes to these
        // properties concern this screen.
        Watch(Flow, nameof(OnboardingFlow.KeyHeld));
        Watch(NorneVik.Core.Settings.Shared, nameof(NorneVik.Core.Settings.Dictation),
            nameof(NorneVik.Core.Settings.Coaching));
        Rebuild();
    }

    private readonly DictatingStage? _previewStage;
    private readonly PillStage _surface;
    private DictatingStage _stage;
    /// <summary>
    /// Set once the user clicks a stage or the key changes state, which stops the automatic paging.
    /// </summary>
    private bool _userPicked;
    private IDisposable? _timer;
    private int _tick;
    /// <summary>
    /// The last KeyHeld value Build saw, so only presses and releases act, not every rebuild.
    /// </summary>
    private bool _wasHeld;
    private int _keyRun;     // cancels a superseded sample's steps

    /// <summary>The sample tip the pokey reads: the onboarding sample, the fix for the sentence it says.</summary>
    public static CoachTip SampleTip => new(
        CoachKind.Grammar, 4, OnboardingTips.Sample.Before, OnboardingTips.Sample.After,
        OnboardingTips.Sample.Headline, OnboardingTips.Sample.Explanation,
        Array.Empty<string>());

    private readonly PillState _pill = new(isSessionShown: true) { BarResident = true };

    /// <summary>The stages to page between (tip only while coaching is on).</summary>
    private IReadOnlyList<DictatingStage> Stages => Flow.CoachTicked
        ? (IReadOnlyList<DictatingStage>)Enum.GetValues<DictatingStage>()
        : new[] { DictatingStage.Talking, DictatingStage.Transcribing, DictatingStage.Landed };

    /// <summary>
    /// A preview stage overrides the live one for display.
    /// </summary>
    private DictatingStage Shown => _previewStage ?? _stage;

    /// <summary>Title of a stage.</summary>
    public static string Title(DictatingStage stage) => stage switch
    {
        DictatingStage.Talking => L.T("onboarding.dictating.talking"),
        DictatingStage.Transcribing => L.T("onboarding.dictating.transcribing"),
        DictatingStage.Landed => L.T("onboarding.dictating.landed"),
        _ => L.T("onboarding.dictating.tip"),
    };

    private static string Detail(DictatingStage stage) => stage switch
    {
        DictatingStage.Talking =>
            L.T("onboarding.dictating.talking.detail %@", NorneVik.Core.Settings.Shared.PrimaryDictation.DisplayString),
        DictatingStage.Transcribing => L.T("onboarding.dictating.transcribing.detail"),
        DictatingStage.Landed => L.T("onboarding.dictating.landed.detail"),
        _ => L.T("onboarding.dictating.tip.detail"),
    };

    private void Configure(DictatingStage stage)
    {
        switch (stage)
        {
            case DictatingStage.Talking:
                // Only Talking resets the pill, so the other stages build on whatever earlier
                // stages left in it. It seeds BarCount levels from 0.2 + 0.6·|sin(0.7i)|: i=0
                // gives 0.2 and i=2 gives about 0.79.
                _pill.Reset(false);
                _pill.IsSessionShown = true;
                for (var i = 0; i < PillState.BarCount; i++)
                    _pill.PushLevel((float)(0.2 + 0.6 * Math.Abs(Math.Sin(i * 0.7))));
                break;
            case DictatingStage.Transcribing:
                _pill.IsSessionShown = true;
                _pill.Phase = PillState.PillPhase.Processing;
                break;
            case DictatingStage.Landed:
                _pill.IsSessionShown = false;
                break;
            case DictatingStage.Tip:
                _pill.Utterance = L.T("onboarding.dictating.sampleSaid");
                _pill.IsExpanded = false;
                _pill.IsSessionShown = true;
                // Shows the sample tip with no asides, starting at index 0, over the sample
                // utterance with the pill collapsed.
                _pill.Phase = PillState.PillPhase.ShowTip(SampleTip, Array.Empty<CoachAside>(), 0);
                break;
        }
    }

    private void Show(DictatingStage stage)
    {
        // Showing the current stage again is a no-op, so no rebuild is requested.
        if (_stage == stage) return;
        _stage = stage;
        Configure(stage);
        RequestRebuild();
    }

    protected override Control Build()
    {
        var heldNow = Flow.KeyHeld;
        // Acts only on a change in KeyHeld and never in preview. A release while on any stage
        // other than Talking updates _wasHeld and does nothing else.
        if (heldNow != _wasHeld && _previewStage == null)
        {
            _wasHeld = heldNow;
            _userPicked = true;
            if (heldNow) Show(DictatingStage.Talking);
            else if (_stage == DictatingStage.Talking) _ = PlayRelease();
        }

        // _surface is reused across builds, so it is removed from the previous host first.
        if (_surface.Parent is Panel oldHost) oldHost.Children.Remove(_surface);
        var shown = Shown;

        var host = new Panel { Width = 600, Height = 190, VerticalAlignment = VerticalAlignment.Bottom };
        host.Children.Add(_surface);

        // Only Landed and Tip give the desktop the sample caption.
        var interactive = shown == DictatingStage.Landed || shown == DictatingStage.Tip;
        var frame = DrawnDesktop.Make(600, 280, host,
            interactive ? L.T("onboarding.dictating.sample") : null, true);

        var stages = Stages;
        var rowContainer = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 14, 0, 0),
        };
        // Chips are numbered from 1 by position in Stages, so Landed is 3 in both lists.
        for (var i = 0; i < stages.Count; i++)
            rowContainer.Children.Add(BuildStageRow(stages[i], i, shown == stages[i]));

        var detail = OB.Text(Detail(shown), 14, OB.Text3, FontWeight.Normal, true, TextAlignment.Center);
        // The fixed size keeps the card the same height whatever the length of each stage's detail
        // text.
        detail.Width = 520;
        detail.Height = 44;
        detail.HorizontalAlignment = HorizontalAlignment.Center;
        detail.Margin = new Thickness(0, 8, 0, 0);

        DefaultAction = OB.Button(L.T("common.continue"), Flow.Advance, OB.ButtonKind.Dark, true);
        DefaultAction.Width = 300;
        DefaultAction.HorizontalAlignment = HorizontalAlignment.Center;

        DefaultAction.Margin = new Thickness(0, 6, 0, 0);

        var body = new StackPanel();
        body.Children.Add(ObShapes.CardHeading(L.T("onboarding.dictating.title"), L.T("onboarding.dictating.subtitle")));
        body.Children.Add(frame);
        body.Children.Add(rowContainer);
        body.Children.Add(detail);
        body.Children.Add(DefaultAction);

        return ObShapes.Card(body);
    }

    private Control BuildStageRow(DictatingStage item, int index, bool on)
    {
        var dot = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            Background = on ? OB.Ink : OB.Well,
        };
        dot.Child = new TextBlock
        {
            Text = (index + 1).ToString(L.Culture), FontSize = 11.5, FontWeight = FontWeight.Bold,
            Foreground = on ? OB.White : OB.Muted,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var title = OB.Text(Title(item), 13, on ? OB.Ink : OB.Muted,
            FontWeight.SemiBold);
        title.VerticalAlignment = VerticalAlignment.Center;

        var chip = new Pressable
        {
            Role = PressRole.RadioButton, IsChecked = on,
            Padding = new Thickness(10, 6), CornerRadius = new CornerRadius(14),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { dot, title },
            },
        };
        // The selected chip is white with a border; others are transparent, with a light tint on
        // hover.
        chip.Paint = s =>
        {
            chip.Background = on
                ? OB.White
                : (s.Hover ? OB.Hex(0xFAF9F6) : Brushes.Transparent);
            chip.BorderBrush = on ? OB.ChipLine : Brushes.Transparent;
            chip.BorderThickness = new Thickness(1);
        };
        // A click stops auto paging before moving to the clicked stage.
        chip.Click += () => { _userPicked = true; Show(item); };
        AutomationProperties.SetName(chip, Title(item));
        return chip;
    }

    private async Task PlayRelease()
    {
        // Each release takes a new run number. After every delay, a step goes on only if no newer
        // release or OnHidden has bumped _keyRun and the stage has not been changed. Timeline:
        // Transcribing at 0 ms, Landed at 1400 ms, and Tip at 3000 ms when coaching is ticked.
        var run = ++_keyRun;
        Show(DictatingStage.Transcribing);
        await Task.Delay(1400);
        if (run != _keyRun || _stage != DictatingStage.Transcribing) return;
        Show(DictatingStage.Landed);
        if (!Flow.CoachTicked) return;
        await Task.Delay(1600);
        if (run == _keyRun && _stage == DictatingStage.Landed) Show(DictatingStage.Tip);
    }

    /// <summary>Key off until held; sound meters while Talking; auto page.</summary>
    protected override void OnShown()
    {
        // No timer when animation is off or a preview stage is pinned.
        if (!Animated || _previewStage != null) return;
        _timer = DispatcherTimer.Run(() =>
        {
            _tick++;
            if (_stage == DictatingStage.Talking)
            {
                // The level stays between 0.25 and 0.8, since the product of sine and cosine is at
                // most 1 in size.
                var t = _tick * 0.35;
                _pill.PushLevel((float)(0.25 + 0.55 * Math.Abs(Math.Sin(t) * Math.Cos(t * 0.37))));
            }
            // Every 40 ticks of 70 ms, about 2.8 s, until the user has picked.
            if (!_userPicked && _tick % 40 == 0)
            {
                var list = Stages;
                var i = list.ToList().IndexOf(_stage);
                // If _stage is not in the list (Tip after coaching is unticked), IndexOf gives -1,
                // which is clamped to 0, so paging goes to index 1, Transcribing. From the last
                // entry it wraps to index 0.
                Show(list[(Math.Max(0, i) + 1) % list.Count]);
            }
            return true;
        }, TimeSpan.FromMilliseconds(70));
    }

    protected override void OnHidden()
    {
        // Stopping the timer ends sound levels and paging. Bumping _keyRun makes any pending
        // PlayRelease steps stop after their delay.
        _timer?.Dispose();
        _timer = null;
        _keyRun++;
    }
}
