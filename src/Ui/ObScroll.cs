using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>
/// The onboarding panes' scroller: vertical only, so text wraps to the pane's width, and
/// transparent unless given a Background, so the whole pane (not only its content) takes the
/// wheel while the wash or the contour pattern beneath still shows through.
/// </summary>
public sealed class ObScroll : ScrollViewer
{
    public ObScroll(Control content)
    {
        Content = content;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        Background = Brushes.Transparent;
    }

    /// <summary>Styled as the theme's own ScrollViewer, which a subclass would otherwise lose.</summary>
    protected override Type StyleKeyOverride => typeof(ScrollViewer);
}
