/*
 * Builds the onboarding practice UI in Avalonia. It includes a dark card that asks again whether
 * to turn a feature on, an exercise screen where the user dictates a reply into a drawn chat, and
 * shared parts for the hint, the retry and continue buttons, the practice field and a tilted
 * sticker. ExerciseScreen registers watches on the flow, settings, shortcut capture and session
 * store, then calls Rebuild once. PracticeParts and PracticeField read OnboardingFlow.Shared
 * directly instead of taking state as arguments. A step counts as finished once Takes holds an
 * entry for it. That entry switches the hint, field text, sticker and button lock flag.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// Fixed 440-wide dark card with a title, detail text, privacy prose and two actions. It does not
/// close or remove itself; it only reports the choice through onAnswer, with false from the link
/// and true from the button.
/// </summary>
public sealed class CoachReaskCard : Border
{
    public CoachReaskCard(Action<bool> onAnswer)
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(OB.Text(L.T("onboarding.reask.title"), 15, OB.White, FontWeight.Bold, true, TextAlignment.Left));
        stack.Children.Add(OB.Text(L.T("onboarding.reask.detail"), 13.5, OB.Hex(0xFFFFFF, 0.8), FontWeight.Normal, true, TextAlignment.Left));
        // The privacy URL is formatted into the localized string's placeholder, so the prose
        // carries the address inline.
        stack.Children.Add(OB.Prose(L.T("onboarding.reask.privacy %@", Env.PrivacyUrl.ToString()), 12, OB.Hex(0xFFFFFF, 0.7), OB.StudyTint, TextAlignment.Left));

        var notNow = OB.Link(L.T("onboarding.reask.notNow"), () => onAnswer(false), OB.White, 13.5, null, FontWeight.Normal);
        var turnOn = new Pressable
        {
            Padding = new Thickness(12, 6),
            CornerRadius = new CornerRadius(7),
            Child = OB.Text(L.T("onboarding.reask.turnOn"), 13.5, OB.Study, FontWeight.Medium, false, TextAlignment.Left)
        };
        // The background is recomputed from interaction state, and pressed wins over hover. At
        // rest the button shows StudyTint.
        turnOn.Paint = state => turnOn.Background = state.Pressed ? OB.Hex(0xF5DCC0) : state.Hover ? OB.Hex(0xF8E3CC) : OB.StudyTint;
        turnOn.Click += () => onAnswer(true);
        // Gives the pressable the same accessible name as its visible label text.
        AutomationProperties.SetName(turnOn, L.T("onboarding.reask.turnOn"));

        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        // The row is right-aligned and "not now" is added first, so the turn-on button ends up at
        // the trailing edge.
        row.HorizontalAlignment = HorizontalAlignment.Right;
        row.Margin = new Thickness(0, 4, 0, 0);
        row.Children.Add(notNow);
        row.Children.Add(turnOn);
        stack.Children.Add(row);

        Width = 440;
        Padding = new Thickness(16);
        CornerRadius = new CornerRadius(12);
        Background = OB.Ink;
        BoxShadow = OB.Shadow(8, 32, 0.2);
        Child = stack;
    }
}

public sealed class ExerciseScreen : ObScreen
{
    private readonly OnboardingFlow.Step _step;
    /// <summary>
    /// Last conflict message reported by the hands-free shortcut slot. It is a field so it survives
    /// rebuilds, and a null or empty value hides the banner.
    /// </summary>
    private string? _conflict;

    public ExerciseScreen(OnboardingFlow.Step step, bool animated = true) : base(animated)
    {
        _step = step;
        // Watches the flow's practice stage and takes, the dictation and hands-free settings,
        // shortcut capture and session state, since Build reads all of them.
        Watch(Flow, nameof(OnboardingFlow.Practice), nameof(OnboardingFlow.Takes));
        Watch(Settings.Shared, nameof(Settings.HandsFree), nameof(Settings.Dictation));
        Watch(ShortcutCapture.Shared);
        Watch(SessionStore.Shared, nameof(SessionStore.State));
        Rebuild();
    }

    protected override Control Build()
    {
        var stack = new StackPanel();

        // Message steps get a heading with a subtitle. The team-chat step gets a bare heading
        // followed by the hands-free line.
        if (_step != OnboardingFlow.Step.TryTeamChat)
        {
            stack.Children.Add(ObShapes.CardHeading(L.T("onboarding.tryMessage.title"), L.T("onboarding.tryMessage.subtitleWhisper")));
        }
        else
        {
            stack.Children.Add(ObShapes.CardHeading(L.T("onboarding.tryTeamChat.title")));
            var handsFree = HandsFreeLine();
            // The negative top margin pulls the hands-free line up under the heading.
            handsFree.Margin = new Thickness(0, -16, 0, 26);
            stack.Children.Add(handsFree);
        }

        // Team chat draws a chat app with a 64-high field. Other steps draw a message thread
        // addressed to "Sam" with a 44-high field.
        var thread = _step == OnboardingFlow.Step.TryTeamChat
            ? DrawnApps.Chat(TeamQuestion(), new PracticeField(_step, minHeight: 64), false)
            : OnboardingScenes.Messages("Sam", ChatQuestion(), new PracticeField(_step, minHeight: 44));

        // A Panel overlays its children, so the sticker sits on top of the thread within the same
        // 540-wide area.
        var footer = new Panel();
        footer.Width = 540;
        footer.HorizontalAlignment = HorizontalAlignment.Center;
        footer.Children.Add(thread);
        // The sticker only appears after this step has a take; team chat says "great" and other
        // steps say "nice".
        if (Flow.Takes.ContainsKey(_step))
        {
            var name = _step == OnboardingFlow.Step.TryTeamChat ? L.T("onboarding.sticker.great") : L.T("onboarding.sticker.nice");
            footer.Children.Add(new Sticker(name, study: false, dx: 30, dy: -26));
        }
        stack.Children.Add(footer);

        var hint = PracticeParts.Hint(_step);
        hint.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(hint);

        // The callback hands back the Continue button so the screen can treat it as its default
        // action.
        var buttons = PracticeParts.Buttons(_step, pressable => DefaultAction = pressable);
        buttons.Margin = new Thickness(0, 22, 0, 0);
        stack.Children.Add(buttons);

        return ObShapes.Card(stack);
    }

    /// <summary>
    /// Falls back to the no-name wording when OB.FirstName is null.
    /// </summary>
    internal static string ChatQuestion()
    {
        var name = OB.FirstName;
        return name is null
            ? L.T("onboarding.tryMessage.questionNoName")
            : L.T("onboarding.tryMessage.question %@", name);
    }

    internal static string TeamQuestion()
    {
        var name = OB.FirstName;
        return name is null
            ? L.T("onboarding.tryTeamChat.questionNoName")
            : L.T("onboarding.tryTeamChat.question %@", name);
    }

    /// <summary>
    /// If a hands-free shortcut exists, shows a sentence with that key inline. Otherwise shows a
    /// note plus an inline editor for assigning one.
    /// </summary>
    private Control HandsFreeLine()
    {
        var shortcut = Settings.Shared.HandsFree.FirstOrDefault();
        if (shortcut is not null)
        {
            var text = OB.SentenceWithKey(L.T("onboarding.tryTeamChat.subtitle %@ %@", "\uE000", Env.DisplayName), shortcut.DisplayString,
                size: 15, align: TextAlignment.Center, keySize: 14);
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.MaxWidth = 560;
            return text;
        }
        var stack = new StackPanel { Spacing = 8 };
        stack.HorizontalAlignment = HorizontalAlignment.Center;
        stack.MaxWidth = 560;
        var note = OB.Text(L.T("onboarding.tryTeamChat.noKey"), 15, OB.Text3, align: TextAlignment.Center);
        note.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(note);
        // A conflict report is stored and triggers a rebuild, so the banner below appears on the
        // next Build.
        var slot = OnboardingShortcuts.CompactSlots(ShortcutBinding.HandsFree, message => { _conflict = message; RequestRebuild(); });
        slot.HorizontalAlignment = HorizontalAlignment.Center;
        stack.Children.Add(slot);
        if (!string.IsNullOrEmpty(_conflict))
        {
            var warning = Widgets.ErrorBanner(_conflict);
            warning.MaxWidth = 420;
            stack.Children.Add(warning);
        }
        return stack;
    }
}

public static class PracticeParts
{
    /// <summary>
    /// Precedence: MeetCoach with a take shows the "after" text; any other step with a take shows
    /// its take lines; otherwise the global practice stage decides. A caller-supplied instruction
    /// is used only while the stage is not failed, transcribing or recording.
    /// </summary>
    public static Control Hint(OnboardingFlow.Step step, string? instruction = null)
    {
        var flow = OnboardingFlow.Shared;
        Control hint;
        if (step == OnboardingFlow.Step.MeetCoach && flow.Takes.ContainsKey(step))
        {
            hint = OB.Text(L.T("onboarding.meet.after"), 14, OB.Text3, align: TextAlignment.Center);
        }
        else if (flow.Takes.ContainsKey(step))
        {
            hint = new TakeLinesView(flow.Lines(step));
        }
        else
        {
            // The practice stage is read without checking that this step is the current one.
            var stage = flow.Practice.Stage;
            if (instruction is not null && stage != OnboardingFlow.PracticeStage.Failed
                && stage != OnboardingFlow.PracticeStage.Transcribing && stage != OnboardingFlow.PracticeStage.Recording)
            {
                hint = OB.SentenceWithKey(instruction, Settings.Shared.PrimaryDictation.DisplayString, size: 14, align: TextAlignment.Center, keySize: 14);
            }
            else
            {
                hint = stage switch
                {
                    OnboardingFlow.PracticeStage.Failed => OB.Text(flow.Practice.Message ?? "", 14, OB.Danger, align: TextAlignment.Center),
                    OnboardingFlow.PracticeStage.Recording => OB.Text(L.T("onboarding.practice.recording"), 14, OB.Text3, align: TextAlignment.Center),
                    OnboardingFlow.PracticeStage.Transcribing => OB.Text(L.T("onboarding.practice.transcribing"), 14, OB.Text3, align: TextAlignment.Center),
                    _ => step == OnboardingFlow.Step.TryTeamChat
                        && Settings.Shared.HandsFree.FirstOrDefault() is { } key
                            ? OB.SentenceWithKey(L.T("onboarding.practice.hintHandsFree %@", "\uE000"), key.DisplayString, size: 14, align: TextAlignment.Center, keySize: 14)
                            : OB.SentenceWithKey(L.T("onboarding.practice.hint %@", "\uE000"), Settings.Shared.PrimaryDictation.DisplayString, size: 14, align: TextAlignment.Center, keySize: 14)
                };
            }
        }
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        hint.MaxWidth = 540;
        return hint;
    }

    /// <summary>
    /// Both buttons receive the same locked flag, which is true once the step has a take. Continue
    /// is passed to setDefault before the grid is built.
    /// </summary>
    public static Control Buttons(OnboardingFlow.Step step, Action<Pressable> setDefault)
    {
        var flow = OnboardingFlow.Shared;
        var locked = flow.Takes.ContainsKey(step);
        var retry = OB.Button(L.T("common.tryAgain"), flow.ResetPractice, OB.ButtonKind.White, true, 40, locked, "\uE72C");
        var cont = OB.Button(L.T("common.continue"), flow.Advance, OB.ButtonKind.Dark, true, 40, locked);
        setDefault(cont);
        // Continue goes in the second of two equal columns, so retry sits left in column 0 by
        // default.
        Grid.SetColumn(cont, 1);
        return new Grid
        {
            Width = 440,
            HorizontalAlignment = HorizontalAlignment.Center,
            ColumnDefinitions = new ColumnDefinitions("*,*"),
            ColumnSpacing = 14,
            Children = { retry, cont }
        };
    }
}

public sealed class PracticeField : Border
{
    /// <summary>
    /// Text precedence: an existing take, then "recording" and "transcribing" (only for the current
    /// step), then the placeholder. A take shows even when the step is not current.
    /// </summary>
    public PracticeField(OnboardingFlow.Step step, double minHeight = 44, string? placeholder = null)
    {
        var flow = OnboardingFlow.Shared;
        var current = flow.CurrentStep == step;
        var hasWords = flow.Takes.TryGetValue(step, out var take);
        var recording = current && flow.Practice.Stage == OnboardingFlow.PracticeStage.Recording;
        Control content;
        if (hasWords)
            content = OB.Text(take!.Text, 14, OB.Ink);
        else if (recording)
            content = OB.Text(L.T("onboarding.practice.recording"), 14, OB.Accent);
        else if (current && flow.Practice.Stage == OnboardingFlow.PracticeStage.Transcribing)
            content = OB.Text(L.T("onboarding.practice.transcribing"), 14, OB.Muted);
        else
            content = OB.Text(placeholder ?? L.T("onboarding.practice.placeholder"), 14, OB.Faint);

        MinHeight = minHeight;
        Padding = new Thickness(12, 10);
        CornerRadius = new CornerRadius(7);
        Background = OB.White;
        // The border darkens while recording or once words exist. It thickens to 2 only when words
        // exist.
        BorderBrush = hasWords || recording ? OB.Hex(0x9CA3B5) : OB.ChipLine;
        BorderThickness = new Thickness(hasWords ? 2 : 1);
        Child = content;
    }
}

/// <summary>
/// Decorative label pinned to the parent's top-right corner. It is rotated 6 degrees and then
/// shifted by dx, dy; for example, ExerciseScreen's 30 and -26 push it 30 right and 26 up.
/// </summary>
public sealed class Sticker : Border
{
    public Sticker(string text, bool study, double dx = 0, double dy = 0)
    {
        Child = new TextBlock
        {
            Text = text,
            FontFamily = OB.Serif,
            FontStyle = FontStyle.Italic,
            FontSize = 22,
            Foreground = study ? OB.Study : OB.AccentText
        };
        Padding = new Thickness(16, 7);
        CornerRadius = new CornerRadius(18);
        Background = study ? OB.StudyTint : OB.Hex(0xDCE3EF);
        BoxShadow = OB.Shadow(3, 12, 0.08);
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        // Hit testing is off so the sticker never takes pointer input from the content beneath it.
        IsHitTestVisible = false;
        RenderTransform = new TransformGroup
        {
            Children = { new RotateTransform(6), new TranslateTransform(dx, dy) }
        };
    }
}
