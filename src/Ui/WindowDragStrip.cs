/*
 * Moves or maximises the window from a left-button press that no other control has handled.
 */
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Input;

namespace NorneVik.Ui;

/// <summary>A transparent, draggable strip: any region can move the window without giving up its own buttons.</summary>
public sealed class WindowDragStrip : Border
{
    public WindowDragStrip()
    {
        Background = Brushes.Transparent;
        PointerPressed += (_, e) => Drag(this, e);
    }

    public static void Drag(Control from, PointerPressedEventArgs e)
    {
        // Returns if a child already handled the press or if the control is not inside a Window.
        if (e.Handled || TopLevel.GetTopLevel(from) is not Window window)
            return;
        if (!e.GetCurrentPoint(from).Properties.IsLeftButtonPressed)
            return;

        // A double click toggles between maximised and normal, and a single press starts a move
        // drag; either way the press is marked handled.
        if (e.ClickCount == 2)
            window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        else
            window.BeginMoveDrag(e);
        e.Handled = true;
    }
}
