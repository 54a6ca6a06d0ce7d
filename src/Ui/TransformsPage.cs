using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// The transforms section: how a selection transform is used, then one card per transform in
/// <see cref="TransformInfo.All"/> order — its glyph, title, tagline, blurb, the example it is made
/// for and its shortcut. A card opens the transform's sheet, where the shortcut is set and the example tried.
/// </summary>
public sealed class TransformsPage : UserControl
{
    public TransformsPage()
    {
        Build();
        // A shortcut set in a sheet shows on its card as soon as the sheet closes.
        FrameKit.RebuildOn(this, Build, Settings.Shared);
    }

    void Build()
    {
        var stack = new StackPanel();
        stack.Children.Add(PageKit.PageHeader(MainTab.Transforms.Title()));
        stack.Children.Add(PageKit.Spaced(PageKit.Banner(PageKit.Wash.Coast, null,
            PageKit.BannerTitle(L.T("pill.protip.transforms.title")),
            PageKit.BannerBody(L.T("win.pill.protip.transforms.body"), 520)), bottom: 18));
        stack.Children.Add(PageKit.Columns(14, TransformInfo.All.Select(Card).ToArray()));
        Content = PageKit.Page(stack);
    }

    static Control Card(TransformKind kind)
    {
        var column = new StackPanel { Spacing = 4 };
        column.Children.Add(Icons.Glyph(FloatBarSheets.Glyph(kind), 16, Frame.Accent, 20)
            .WithMargin(new Thickness(0, 0, 0, 6)).With(g => g.HorizontalAlignment = HorizontalAlignment.Left));
        column.Children.Add(PageKit.Serif(kind.Title(), 24));
        column.Children.Add(PageKit.Text(kind.Tagline(), 13, Frame.Muted));
        column.Children.Add(PageKit.Text(kind.Blurb(), 13, Frame.Text3).Spaced(top: 8));
        column.Children.Add(new Border
        {
            Margin = new Thickness(0, 12, 0, 0),
            Background = PageKit.Solid(0xF2F6F1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = PageKit.Text(kind.Example(), 12.5, Frame.Ink, italic: true),
        });
        column.Children.Add(Keys(kind).Spaced(top: 14));

        var card = PageKit.Card(column, padding: new Thickness(18, 16));
        card.Role = PressRole.Link;
        return FrameKit.Pressable(card, () => MainWindowModel.Shared.OpenTransform(kind),
            hover: PageKit.RowHoverFill, name: kind.Title());
    }

    /// <summary>The transform's shortcuts as key caps, or the not-set note when it has none.</summary>
    public static Control Keys(TransformKind kind)
    {
        var keys = new WrapPanel();
        var shortcuts = ShortcutBindingInfo.Current(kind.Binding());
        foreach (var shortcut in shortcuts)
            keys.Children.Add(FrameKit.KeyCap(shortcut.DisplayString).WithMargin(new Thickness(0, 0, 6, 0)));
        if (shortcuts.Count == 0)
            keys.Children.Add(PageKit.Text(L.T("shortcuts.recorder.notSet"), 12.5, Frame.Faint));
        return keys;
    }
}
