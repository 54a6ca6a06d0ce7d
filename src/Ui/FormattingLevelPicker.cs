/*
 * Builds the level choice by passing FormattingLevelInfo.All, the current selection and the
 * chooser callback to Widgets.ChoiceRows, plus a factory that turns each level into a padded,
 * rounded example box on the page background. The example text is small, italic, secondary-colored
 * and wraps.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>The formatting-level choice — each level shown with its title, its blurb and an example.</summary>
public sealed class FormattingLevelPicker : UserControl
{
    /// <summary>
    /// The picker keeps no field of its own: selection state and the reaction to a choice stay with
    /// the caller through these two arguments.
    /// </summary>
    public FormattingLevelPicker(FormattingLevel selected, Action<FormattingLevel> onChoose)
    {
        // Every text shown comes from a FormattingLevelInfo lookup keyed by the level.
        Content = Widgets.ChoiceRows(FormattingLevelInfo.All,
            selected,
            level => FormattingLevelInfo.Title(level),
            level => FormattingLevelInfo.Blurb(level),
            onChoose,
            level => new Border
            {
                // Named so assistive tech reads the example box as the level's preview.
                [AutomationProperties.NameProperty] = FormattingLevelInfo.AccessibilityLabel(level),
                Padding = new Thickness(12),
                Margin = new Thickness(0, 2, 0, 0),
                CornerRadius = new CornerRadius(8),
                Background = Palette.Page,
                Child = new TextBlock
                {
                    Text = FormattingLevelInfo.Example(level),
                    FontSize = 12,
                    FontStyle = FontStyle.Italic,
                    Foreground = Palette.Secondary,
                    TextWrapping = TextWrapping.Wrap
                }
            },
            true);
    }
}
