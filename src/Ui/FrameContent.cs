using Avalonia.Controls;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// The content well: a page swapped by tab, with the "Get started" chip and the overlay host over it.
///
/// Only the active page is in the tree, so the other tabs cost nothing while they are away.
/// </summary>
public sealed class FrameContent : UserControl
{
    readonly MainWindowModel _model;

    readonly ContentControl _page;

    (MainTab Tab, string? HabitId)? _shown;

    public FrameContent()
    {
        _model = MainWindowModel.Shared;
        _page = new ContentControl();

        var stack = new Panel();
        stack.Children.Add(_page);
        stack.Children.Add(new GetStartedChip());
        stack.Children.Add(new FrameOverlayHost());
        Content = stack;

        ShowPage();
        FrameKit.RebuildOn(this, ShowPage, _model);
    }

    void ShowPage()
    {
        var target = (_model.Tab, _model.HabitId);
        // Skips a rebuild when neither tab nor habit changed, so unrelated model changes keep the
        // live page and its state.
        if (_shown is { } s && s.Tab == target.Tab && s.HabitId == target.HabitId)
            return;

        _shown = target;
        // A habit id takes precedence over the tab; with one set, the tab is ignored for the page
        // shown.
        _page.Content = _model.HabitId is { } id ? (Control)new HabitPage(id) : PageFor(_model.Tab);
    }

    /// <summary>The page for a sidebar section.</summary>
    public static Control PageFor(MainTab tab) => tab switch
    {
        MainTab.Home => new HomePage(),
        MainTab.Coach => new CoachPage(),
        MainTab.Dictionary => new DictionaryPage(),
        MainTab.Style => new StylePage(),
        _ => new TransformsPage(),
    };
}
