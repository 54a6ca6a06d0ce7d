using Avalonia;
using Avalonia.Controls;
namespace NorneVik.Ui;

/// <summary>
/// The fixed chrome: backdrop, title bar, sidebar, content well and the tooltip layer.
///
/// The tooltip layer is a Canvas; it is a chrome element, so it lives at this level above every tab.
/// </summary>
public sealed class FrameRoot : UserControl
{
    readonly MainWindowModel _model;

    readonly Border _sidebarPanel;

    internal Canvas TooltipLayer { get; }

    public FrameRoot()
    {
        _model = MainWindowModel.Shared;
        TooltipLayer = new Canvas();

        _sidebarPanel = FrameKit.GlassPanel(new FrameSidebar(), Frame.PanelRadius);

        var contentPanel = FrameKit.GlassPanel(new FrameContent(), Frame.PanelRadius);
        contentPanel.SetValue(Grid.ColumnProperty, 2);

        var column = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,14,*"), Margin = new Thickness(Frame.Gutter, 0, Frame.Gutter, Frame.Gutter) };
        column.Children.Add(_sidebarPanel);
        column.Children.Add(contentPanel);

        var grid = new Grid { RowDefinitions = new RowDefinitions("44,*") };
        grid.Children.Add(new FrameTitleBar());
        column.SetValue(Grid.RowProperty, 1);
        grid.Children.Add(column);

        // Children of a Panel stack in order, so the backdrop paints first and the tooltip layer
        // last, above the title bar and every page.
        var stack = new Panel();
        stack.Children.Add(FrameBackdrop.Build());
        stack.Children.Add(grid);
        stack.Children.Add(TooltipLayer);
        Content = stack;

        // Applied once here because the rebuild hook only runs on later model changes.
        ApplySidebarWidth();
        FrameKit.RebuildOn(this, ApplySidebarWidth, _model);

        // Below 1080 pixels wide the model is told the window is narrow; every resize re-evaluates
        // it.
        SizeChanged += (_, e) => _model.WindowIsNarrow = e.NewSize.Width < 1080;
    }

    /// <summary>
    /// Collapsed shows a 52-pixel icon rail, expanded 212; the grid's Auto column follows this
    /// width.
    /// </summary>
    void ApplySidebarWidth() => _sidebarPanel.Width = _model.SidebarShowsCollapsed ? Frame.SidebarCollapsedWidth : Frame.SidebarWidth;
}
