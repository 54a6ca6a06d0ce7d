/*
 * Builds the style page as a tree of controls read from shared settings, session and window-model
 * state, and rebuilds that tree when this state changes. Build lays out a header, an underline tab
 * strip and one panel for the selected tab. A category panel has a banner, an optional note that
 * cleanup is off, and one card per style choice. The cleanup panel has one card per formatting
 * level and a list of what the chosen level does. Cards write their choice straight into
 * Settings.Shared, one of the sources the page rebuilds on. StylePeople supplies the avatar letter
 * and the signer name used in the examples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// The style page. Each style category has a tab with its apps and a row of style cards.
/// The Cleanup tab has one card per cleanup level, plus a note on what the chosen level does.
/// </summary>
public sealed class StylePage : UserControl
{
    /// <summary>
    /// Records the tab the current content was built for, so the window-model handler can skip
    /// rebuilding unless the selected tab has changed.
    /// </summary>
    private StyleTab? _built;

    public StylePage()
    {
        Build();
        // This handler rebuilds only when the style tab differs from _built, so other window-model
        // changes leave the page as it is.
        FrameKit.RebuildOn(this, () => { if (_built != MainWindowModel.Shared.StyleTab) Build(); },
            MainWindowModel.Shared);
        // Settings and session changes always rebuild, because selections, the cleanup level and
        // the user's name and initial all come from them.
        FrameKit.RebuildOn(this, Build, Settings.Shared, SessionStore.Shared);
    }

    private void Build()
    {
        var model = MainWindowModel.Shared;
        // This is set before building, so the constructor's handler compares against the tab that
        // is now shown.
        _built = model.StyleTab;

        var stack = new StackPanel();
        stack.Children.Add(PageKit.PageHeader(MainTabInfo.Title(MainTab.Style), null,
            FrameKit.Button(L.T("style.guide.open"), () => model.OpenStyleGuide(),
                FrameKit.ButtonKind.Soft)));

        stack.Children.Add(PageKit.UnderlineTabs(StyleTab.All, model.StyleTab, t => t.Title,
            t => model.StyleTab = t));

        // A tab with a category shows that category's panel; a tab without one shows the cleanup
        // panel.
        stack.Children.Add(model.StyleTab.Category is { } category
            ? CategoryPanel(category)
            : CleanupPanel());

        Content = PageKit.Page(stack);
    }

    // ---- style categories ----------------------------------------------------

    /// <summary>Each category has a wash of its own.</summary>
    private static PageKit.Wash WashOf(StyleCategory category) => category switch
    {
        StyleCategory.Personal => PageKit.Wash.Golden,
        StyleCategory.Work => PageKit.Wash.Coast,
        StyleCategory.Email => PageKit.Wash.Fogbank,
        _ => PageKit.Wash.Redwood,
    };

    private static Control CategoryPanel(StyleCategory category)
    {
        var settings = Settings.Shared;
        // Personal, Work and Email share the apps body text; any other category gets its own
        // headline and body.
        var (headline, body) = category switch
        {
            StyleCategory.Personal => (L.T("style.banner.personal"), L.T("style.banner.apps")),
            StyleCategory.Work => (L.T("style.banner.work"), L.T("style.banner.apps")),
            StyleCategory.Email => (L.T("style.banner.email"), L.T("style.banner.apps")),
            _ => (L.T("style.banner.other"), L.T("style.banner.other.body")),
        };

        var stack = new StackPanel();
        stack.Children.Add(PageKit.Spaced(
            PageKit.Banner(WashOf(category), null,
                PageKit.BannerTitle(headline),
                PageKit.BannerBody(body),
                PageKit.Spaced(StyleAppChips.Build(category, true), top: 12)),
            bottom: 18));

        // Cleanup is off: say so, and offer the way to the Cleanup tab.
        if (settings.Formatting == FormattingLevel.Off)
        {
            // The note has three columns: an icon, the note text taking the remaining width, and a
            // button that switches to the Cleanup tab.
            var note = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Margin = new Thickness(0, 0, 0, 14),
            };
            note.Children.Add(PageKit.Spaced(Icons.Glyph("\uE946", 12, Frame.Muted, 16), top: 1, right: 8));
            note.Children.Add(PageKit.Column(PageKit.Text(L.T("style.cleanupOff"), 12.5, Frame.Text3,
                italic: true), 1));
            note.Children.Add(PageKit.Spaced(
                PageKit.Column(
                    FrameKit.Button(L.T("style.cleanupOff.open"),
                        () => MainWindowModel.Shared.StyleTab = StyleTab.Cleanup,
                        FrameKit.ButtonKind.Soft, wide: true),
                    2),
                left: 8));
            // Aligns the icon, the grid's first child, to the top of the row rather than letting
            // it stretch beside wrapped note text.
            note.Children[0].VerticalAlignment = VerticalAlignment.Top;
            stack.Children.Add(note);
        }

        var choices = StyleInfo.Choices(category);
        stack.Children.Add(StyleCards.Row(
            choices.Select(choice =>
            {
                // Only the example text is used; the second part of the tuple is discarded, so no
                // marks are passed and hover highlighting stays off on these cards.
                var (text, _) = StyleInfo.Example(choice, category, StylePeople.Signer);
                // A card is selected when its choice is the one stored for this category; clicking
                // it stores Styles.With(category, choice) back into the settings.
                return StyleCards.Card(
                    StyleInfo.Title(choice),
                    StyleInfo.Detail(choice, category),
                    text,
                    settings.Styles[category] == choice,
                    StylePeople.Initial,
                    () => Settings.Shared.Styles = Settings.Shared.Styles.With(category, choice),
                    minHeight: 250);
            })));

        return stack;
    }

    // ---- cleanup -------------------------------------------------------------

    /// <summary>
    /// The Cleanup tab: one card per cleanup level, the chosen level's blurb, and a list of
    /// what that level does.
    /// </summary>
    private static Control CleanupPanel()
    {
        var settings = Settings.Shared;

        // The banner body is one text block built from three runs, so the as-spoken label can be
        // set bold inline within the sentence.
        var asSpoken = new TextBlock
        {
            FontSize = 13.5,
            Foreground = Frame.Text3,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 470,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        asSpoken.Inlines!.Add(new Run(L.T("style.cleanup.body.before") + " "));
        asSpoken.Inlines.Add(new Run(L.T("history.row.asSpoken")) { FontWeight = FontWeight.SemiBold });
        asSpoken.Inlines.Add(new Run(L.T("style.cleanup.body.after")));

        var stack = new StackPanel();
        stack.Children.Add(PageKit.Spaced(
            PageKit.Banner(PageKit.Wash.Redwood, null, PageKit.BannerTitle(L.T("style.cleanup.title")), asSpoken),
            bottom: 18));

        // Adds one card per formatting level, in FormattingLevelInfo.All order, each with an
        // italic example and no avatar; clicking a card sets that level in settings.
        stack.Children.Add(StyleCards.Row(
            FormattingLevelInfo.All.Select(level => StyleCards.Card(
                FormattingLevelInfo.Title(level),
                StylePage.Short(level),
                FormattingLevelInfo.Example(level),
                settings.Formatting == level,
                avatar: null,
                action: () => Settings.Shared.Formatting = level,
                italic: true,
                minHeight: 250))));

        // The blurb and the list below it describe the level currently stored in settings, not the
        // card being hovered.
        stack.Children.Add(PageKit.Spaced(
            PageKit.Text(FormattingLevelInfo.Blurb(settings.Formatting), 12.5, Frame.Muted,
                italic: true), top: 14));
        stack.Children.Add(new StackPanel
        {
            Margin = new Thickness(0, 18, 0, 0),
            Children =
            {
                PageKit.ListCaption(L.T("style.cleanup.does.caption %@",
                    FormattingLevelInfo.Title(settings.Formatting)), bottom: 4),
                PageKit.List(FormattingLevelInfo.Does(settings.Formatting).Select(line =>
                {
                    // Each list item gets a bold accent glyph, aligned to the top with a 2-pixel
                    // drop so it sits beside the first line of wrapped text.
                    var glyph = Icons.Glyph("\uE73E", 11, Frame.Accent, 14);
                    glyph.FontWeight = FontWeight.Bold;
                    glyph.VerticalAlignment = VerticalAlignment.Top;
                    glyph.Margin = new Thickness(0, 2, 0, 0);
                    return PageKit.Spaced(PageKit.GlyphRow(glyph, PageKit.Text(line, 13, Frame.Ink, italic: true)),
                        left: 16, top: 9, right: 16, bottom: 9);
                })),
            },
        });

        return stack;
    }

    /// <summary>The short name of a level, shown under its title on the level's card.</summary>
    public static string Short(FormattingLevel level) => level switch
    {
        FormattingLevel.Off => L.T("style.cleanup.off.short"),
        FormattingLevel.Light => L.T("style.cleanup.light.short"),
        FormattingLevel.Medium => L.T("style.cleanup.medium.short"),
        _ => L.T("style.cleanup.high.short"),
    };
}

/// <summary>The names the style cards use for the signed-in user.</summary>
public static class StylePeople
{
    /// <summary>
    /// The first letter of the user's display name, or of the e-mail when there is no display
    /// name, for the card's avatar circle; "Y" when there is neither.
    /// </summary>
    public static string Initial =>
        (SessionStore.Shared.State.User?.DisplayName ?? SessionStore.Shared.State.User?.Email ?? "")
        is { Length: > 0 } name
            ? name.Substring(0, 1).ToUpper(L.Culture)
            : "Y";

    /// <summary>The user's first name for the style examples; "Sam" when there is none.</summary>
    public static string Signer =>
        SessionStore.Shared.State.User?.DisplayName?.Split(' ').FirstOrDefault(s => s.Length > 0) ?? "Sam";
}
