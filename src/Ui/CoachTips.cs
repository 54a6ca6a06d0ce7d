/*
 * Builds the coach tips page from the shared history store's suggestions. When the store isn't
 * loaded or holds no suggestions, it returns an empty-state page instead. Otherwise it groups the
 * suggestions by the day of CreatedAt and shows each group under its label as a list of clickable
 * rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

public static class CoachTips
{
    public static Control Build()
    {
        var store = HistoryStore.Shared;
        // The signed-out message is shown whenever the store isn't loaded, before any suggestions
        // are read.
        if (!store.IsLoaded) return PageKit.Empty(L.T("coach.signedOut"));
        var tips = store.Suggestions;
        if (tips.Count == 0) return PageKit.Empty(L.T("win.coach.tips.empty"));
        var panel = new StackPanel { Spacing = 18 };
        // Each day group becomes one captioned list, in the order DayGroup.Group returns them.
        foreach (var group in DayGroup.Group(tips, t => t.CreatedAt))
        {
            panel.Children.Add(new StackPanel
            {
                Children =
                {
                    PageKit.ListCaption(group.Label, top: 4),
                    PageKit.List(group.Items.Select(Row)),
                },
            });
        }
        return panel;
    }

    private static Control Row(HistoryStore.Suggestion tip)
    {
        // The chip sizes to its content, the before/after text takes the remaining width, and the
        // time sits at the right.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), Margin = new Thickness(16, 13) };
        grid.Children.Add(PageKit.TipChip(tip.Kind, tip.Before, tip.After));
        grid.Children.Add(PageKit.Spaced(PageKit.Column(PageKit.BeforeAfter(tip.Before, tip.After), 1), left: 12, right: 12));
        grid.Children.Add(PageKit.Column(new TextBlock
        {
            Text = PageKit.Time(tip.CreatedAt),
            FontSize = 12,
            Foreground = Frame.Muted,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 2, 0, 0),
        }, 2));
        // Children[0] is the chip added first; aligning it to the top keeps it level with the time
        // when the middle text wraps.
        grid.Children[0].VerticalAlignment = VerticalAlignment.Top;
        // Clicking the row opens the suggestions card for the tip's EntryId, and the same help
        // text is also set as the tooltip.
        var row = PageKit.HoverRow(grid, () => MainWindowModel.Shared.ShowSuggestionsCard(tip.EntryId), help: L.T("history.row.suggestions.help"));
        ToolTip.SetTip(row, L.T("history.row.suggestions.help"));
        return row;
    }
}
