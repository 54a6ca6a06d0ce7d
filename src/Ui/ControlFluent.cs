using System;
using Avalonia;
using Avalonia.Controls;

namespace NorneVik.Ui;

/// <summary>
/// Inline setters for controls built in code: each sets one thing and hands the control back, so
/// a control can be configured where it is added to its parent rather than in a local first.
/// </summary>
public static class ControlFluent
{
    /// <summary>Sets any Avalonia property, attached ones included (a grid column, say).</summary>
    public static T Set<T>(this T target, AvaloniaProperty property, object? value) where T : AvaloniaObject
    {
        target.SetValue(property, value);
        return target;
    }

    public static T WithMargin<T>(this T control, Thickness margin) where T : Control
    {
        control.Margin = margin;
        return control;
    }

    /// <summary>Runs <paramref name="configure"/> on the control, for the steps no property
    /// initializer can express (adding children, wiring events).</summary>
    public static T With<T>(this T target, Action<T> configure)
    {
        configure(target);
        return target;
    }
}
