using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// The style guide: a walk through every style category — its apps and its choices, each with the
/// example it writes — and then the cleanup level. A pick takes effect at once, as it does on the
/// Style page; the guide only puts the choices in order.
///
/// The step is remembered, so a guide closed half way resumes there
/// (<see cref="MainWindowModel.StyleGuideStartStep"/> -1); a finished walk starts over next time.
/// </summary>
public sealed class StyleGuideSheet : UserControl
{
    const string StepKey = "style.guide.step";

    /// <summary>One step per category, then cleanup.</summary>
    static int StepCount => StyleInfo.Categories.Length + 1;

    int _step;

    public StyleGuideSheet()
    {
        var model = MainWindowModel.Shared;
        // A requested step wins once; -1 falls back to where the last walk stopped.
        var requested = model.StyleGuideStartStep;
        model.StyleGuideStartStep = -1;
        _step = Math.Clamp(requested >= 0 ? requested : Defaults.Standard.Get<int?>(StepKey) ?? 0, 0, StepCount - 1);
        // Stretched up to the cap, so the cards share a real width and the sheet stays centred.
        MaxWidth = 880;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Center;
        Build();
        // The cards show the current picks and the user's initial.
        FrameKit.RebuildOn(this, Build, Settings.Shared, SessionStore.Shared);
    }

    void Go(int step)
    {
        _step = step;
        Defaults.Standard.Set(StepKey, step);
        Build();
    }

    void Finish()
    {
        Defaults.Standard.Set(StepKey, 0);
        MainWindowModel.Shared.Overlay = null;
    }

    void Build()
    {
        var content = new StackPanel { Margin = new Thickness(26, 22) };
        content.Children.Add(FrameKit.CapsLabel(
            $"{MainTab.Style.Title()} · {(_step + 1).ToString(L.Culture)}/{StepCount.ToString(L.Culture)}"));
        var category = _step < StyleInfo.Categories.Length ? StyleInfo.Categories[_step] : (StyleCategory?)null;
        content.Children.Add(new TextBlock
        {
            Text = category is { } c ? c.Title() : L.T("style.cleanup.title"),
            FontFamily = Frame.Display, FontSize = Frame.SheetTitleSize, Foreground = Frame.Ink,
            Margin = new Thickness(0, 4, 36, 12),
            TextWrapping = TextWrapping.Wrap,
        });
        content.Children.Add(category is { } shelf ? CategoryStep(shelf) : CleanupStep());
        content.Children.Add(Footer().WithMargin(new Thickness(0, 20, 0, 0)));

        var overlay = new Panel();
        overlay.Children.Add(new ScrollViewer
        {
            Content = content,
            MaxHeight = 680,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        overlay.Children.Add(FrameKit.CloseButton(() => MainWindowModel.Shared.Overlay = null));
        Content = FrameKit.ModalSurface(overlay, 14);
    }

    /// <summary>The category's apps, then a card per choice; its example marks what the choice
    /// changes while the card is hovered.</summary>
    static Control CategoryStep(StyleCategory category)
    {
        var settings = Settings.Shared;
        var stack = new StackPanel();
        stack.Children.Add(PageKit.Text(category == StyleCategory.Other
            ? L.T("style.banner.other.body") : L.T("style.banner.apps"), 13, Frame.Text3));
        stack.Children.Add(StyleAppChips.Build(category, true).Spaced(top: 10, bottom: 18));
        stack.Children.Add(StyleCards.Row(category.Choices().Select(choice =>
        {
            var (text, marks) = choice.Example(category, StylePeople.Signer);
            return StyleCards.Card(choice.Title(), choice.Detail(category), text,
                settings.Styles[category] == choice, StylePeople.Initial,
                () => Settings.Shared.Styles = Settings.Shared.Styles.With(category, choice),
                marks: marks, minHeight: 230);
        })));
        return stack;
    }

    static Control CleanupStep()
    {
        var settings = Settings.Shared;
        var stack = new StackPanel();
        stack.Children.Add(StyleCards.Row(FormattingLevelInfo.All.Select(level => StyleCards.Card(
            level.Title(), StylePage.Short(level), level.Example(), settings.Formatting == level,
            avatar: null, action: () => Settings.Shared.Formatting = level, italic: true, minHeight: 230))));
        stack.Children.Add(PageKit.Text(settings.Formatting.Blurb(), 12.5, Frame.Muted, italic: true).Spaced(top: 14));
        return stack;
    }

    /// <summary>Where the walk stands as dots, with back and continue (done on the last step).</summary>
    Control Footer()
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var dots = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < StepCount; i++)
            dots.Children.Add(new Border
            {
                Width = i == _step ? 18 : 7, Height = 7,
                CornerRadius = new CornerRadius(3.5),
                Background = i <= _step ? Frame.Accent : Frame.SwitchOff,
            });
        grid.Children.Add(dots);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, [Grid.ColumnProperty] = 1 };
        if (_step > 0)
            buttons.Children.Add(FrameKit.Button(L.T("common.back"), () => Go(_step - 1)));
        buttons.Children.Add(_step < StepCount - 1
            ? FrameKit.Button(L.T("common.continue"), () => Go(_step + 1), FrameKit.ButtonKind.Dark)
            : FrameKit.Button(L.T("common.done"), Finish, FrameKit.ButtonKind.Dark));
        grid.Children.Add(buttons);
        return grid;
    }
}
