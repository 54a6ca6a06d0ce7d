/*
 * Builds the onboarding dialog where the user picks which kind of app to try dictation in first.
 * It shows a column of chips, an optional open button and an explore link beside a preview of that
 * app with the spoken sentence and its typed result. The constructor resolves the doors and their
 * optional apps once. Build then lays everything out, and each chip click stores the pick in _door
 * and calls Build again, which replaces the whole Content. DoorScene composes the preview from a
 * wallpaper, DoorAppScene's mock window, a caption and a pill, and every mock window gets its
 * reply text from Typed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using NorneVik.Core;
using AM = Avalonia.Media;
using AL = Avalonia.Layout;

namespace NorneVik.Ui;

public sealed class FirstDoorModal : Avalonia.Controls.UserControl
{
    /// <summary>
    /// The current pick. It is not readonly because chip clicks overwrite it just before
    /// rebuilding.
    /// </summary>
    private FirstDoor _door;
    private readonly Action<FirstDoor> _onTry;
    private readonly Action? _onExplore;
    /// <summary>
    /// Each door paired with the app that can open it, or null when there is none. It is fixed for
    /// the dialog's life and read by the chip loop, the open button and OnKey.
    /// </summary>
    private readonly IReadOnlyList<(FirstDoor Door, Platform.DoorApp? App)> _doors;

    public FirstDoorModal(FirstDoor door, Action<FirstDoor> onTry, Func<FirstDoor, Platform.DoorApp?>? appFor = null, Action? onExplore = null)
    {
        // When the caller passes no lookup, Platform.DoorApp.For decides the app for each door.
        _doors = FirstDoorInfo.Doors(appFor ?? Platform.DoorApp.For);
        // The requested door goes through FirstDoorInfo.Opening with the list, and if that yields
        // null the requested door is kept unchanged.
        _door = FirstDoorInfo.Opening(door, _doors) ?? door;
        _onTry = onTry;
        // A method group always converts to a non-null delegate, so without a callback the link
        // and Escape still reach the shared onboarding action.
        _onExplore = onExplore ?? OnboardingAfter.Shared.ExploreFirst;
        HorizontalAlignment = AL.HorizontalAlignment.Center;
        VerticalAlignment = AL.VerticalAlignment.Center;
        Build();
    }

    /// <summary>
    /// Rebuilds the whole card from _door. It runs once from the constructor and again on each chip
    /// click, so anything held only in the old controls is dropped.
    /// </summary>
    private void Build()
    {
        var panel = new Avalonia.Controls.StackPanel { Spacing = 10, Width = 290, VerticalAlignment = AL.VerticalAlignment.Center };
        panel.Children.Add(new Avalonia.Controls.TextBlock { Text = L.T("onboarding.door.title"), FontFamily = OB.Serif, FontSize = 30, Foreground = OB.Ink,
            TextAlignment = Avalonia.Media.TextAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        // The subtitle is formatted with the display string of the primary dictation setting, read
        // each time Build runs.
        var subtitle = OB.Text(L.T("onboarding.door.subtitle %@", Settings.Shared.PrimaryDictation.DisplayString),
            13, OB.Text3, Avalonia.Media.FontWeight.Normal, true, Avalonia.Media.TextAlignment.Center);
        subtitle.Margin = new Thickness(0, 0, 0, 8);
        panel.Children.Add(subtitle);

        // One chip per listed door, in list order, and only the chip whose door equals _door is
        // drawn selected. The click lambda captures item, which is a fresh variable per foreach
        // iteration, so each chip stores its own door before rebuilding.
        foreach (var (item, _) in _doors)
        {
            var chip = OB.Chip(FirstDoorInfo.Title(item), item == _door, () => { _door = item; Build(); }, false, FirstDoorInfo.Glyph(item));
            chip.Role = PressRole.RadioButton;
            chip.HorizontalAlignment = AL.HorizontalAlignment.Center;
            panel.Children.Add(chip);
        }

        // For an unlisted _door, FirstOrDefault returns the default tuple, whose App is null. So
        // both an unlisted door and a door without an app leave out the open button.
        var opener = _doors.FirstOrDefault(d => d.Door == _door).App;
        if (opener != null)
        {
            // _door is read at click time, and since every chip click rebuilds the card, it always
            // matches the door this button was built for.
            var open = OB.Button(L.T("onboarding.door.open %@", opener.Name), () => _onTry(_door), OB.ButtonKind.Dark,
                false, 36, true);
            open.HorizontalAlignment = AL.HorizontalAlignment.Center;
            open.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(open);
        }
        var explore = OB.Link(L.T("onboarding.door.explore"), _onExplore, OB.Text3, 13, null, Avalonia.Media.FontWeight.Medium);
        explore.HorizontalAlignment = AL.HorizontalAlignment.Center;
        panel.Children.Add(explore);

        // The scene goes in column 1, while the panel stays in column 0 by default.
        var scene = DoorScene(_door);
        Avalonia.Controls.Grid.SetColumn(scene, 1);
        var card = new Avalonia.Controls.Border
        {
            Padding = new Thickness(22),
            CornerRadius = new CornerRadius(16),
            Background = OB.White,
            BoxShadow = OB.Shadow(30, 80, 0.25)
        };
        // Both Auto columns size to content: the panel is fixed at 290 wide and the scene at 464
        // by DoorScene, with 24 between them.
        card.Child = new Avalonia.Controls.Grid
        {
            ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,Auto"),
            ColumnSpacing = 24,
            Children = { panel, scene }
        };
        Content = card;

        // Removing before adding keeps exactly one KeyDown handler across repeated Build calls;
        // removing an unattached handler does nothing. Without it, every chip click would add
        // another handler and one Return would call _onTry several times.
        KeyDown -= OnKey;
        KeyDown += OnKey;
    }

    /// <summary>
    /// Escape takes the explore path. Return calls _onTry only when _door is one of the listed
    /// doors; the double negative equals Any with ==. Unlike the open button, it does not look at
    /// whether that door has an app.
    /// </summary>
    private void OnKey(object? sender, Avalonia.Input.KeyEventArgs e)
    {
        if (e.Key == Avalonia.Input.Key.Escape) { _onExplore?.Invoke(); e.Handled = true; }
        else if (e.Key == Avalonia.Input.Key.Return && !_doors.All(d => d.Door != _door)) { _onTry(_door); e.Handled = true; }
    }

    /// <summary>
    /// Grid children draw in the order they are added, so the wallpaper is at the back, the mock
    /// window sits above it, and the caption and pill are on top. ClipToBounds with UniformToFill
    /// crops the art to the 464 by 420 frame.
    /// </summary>
    private static Avalonia.Controls.Control DoorScene(FirstDoor door)
    {
        var root = new Avalonia.Controls.Grid
        {
            Width = 464,
            Height = 420,
            ClipToBounds = true,
            Children = { OB.Art("ob-first-wall", AM.Stretch.UniformToFill), DoorAppScene(door) }
        };

        // Index 1 is the DoorAppScene result because it is the second child in the initializer;
        // reordering those children would size the wallpaper instead.
        var appWindow = root.Children[1];
        appWindow.Width = 384;
        appWindow.Height = 236;
        appWindow.Margin = new Thickness(0, 34, 0, 0);
        appWindow.VerticalAlignment = AL.VerticalAlignment.Top;
        appWindow.HorizontalAlignment = AL.HorizontalAlignment.Center;

        // The caption wraps the scene's spoken phrase in curly quotes, caps it at two lines and
        // holds it 58 above the bottom edge, above the pill at 12.
        var subtitle = new Avalonia.Controls.Border
        {
            Margin = new Thickness(24, 0, 24, 58),
            Padding = new Thickness(16, 9),
            CornerRadius = new CornerRadius(10),
            Background = OB.Hex(0x1F2F24, 0.92),
            VerticalAlignment = AL.VerticalAlignment.Bottom,
            HorizontalAlignment = AL.HorizontalAlignment.Center,
            Child = new Avalonia.Controls.TextBlock
            {
                Text = "“" + FirstDoorInfo.Scene(door).Spoken + "”",
                FontSize = 15,
                FontWeight = Avalonia.Media.FontWeight.Medium,
                Foreground = OB.White,
                TextAlignment = Avalonia.Media.TextAlignment.Center,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                MaxLines = 2
            }
        };
        root.Children.Add(subtitle);

        // RenderTransform scales the pill to 85 percent around its centre only when drawn; layout
        // still reserves its full unscaled size.
        root.Children.Add(new MiniPill
        {
            VerticalAlignment = AL.VerticalAlignment.Bottom,
            HorizontalAlignment = AL.HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 12),
            RenderTransform = new Avalonia.Media.ScaleTransform(0.85, 0.85)
        });

        // The outer border's corner radius plus clipping rounds the corners of everything in the
        // scene.
        return new Avalonia.Controls.Border
        {
            Child = root,
            CornerRadius = new CornerRadius(12),
            ClipToBounds = true
        };
    }
    /// <summary>
    /// One caret brush shared by every Typed result, whatever colour its caller picks for the text.
    /// </summary>
    private static readonly AM.IBrush Caret = OB.Hex(0x2F7042);

    /// <summary>
    /// Builds the reply as two runs: the scene's ReplyText, then a thin space and a bar character
    /// in Caret colour. Size and text colour come from the caller, while the caret keeps its own
    /// colour.
    /// </summary>
    private static Avalonia.Controls.TextBlock Typed(FirstDoor door, double size, AM.IBrush color)
    {
        var text = new Avalonia.Controls.TextBlock { FontSize = size, Foreground = color, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
        text.Inlines!.Add(new Avalonia.Controls.Documents.Run(FirstDoorInfo.Scene(door).ReplyText));
        text.Inlines.Add(new Avalonia.Controls.Documents.Run("\u2009▏") { Foreground = Caret });
        return text;
    }

    // The typed sentence lands inside an ordinary app, over a wallpaper-style backdrop.
    private static Avalonia.Controls.Control DoorAppScene(FirstDoor door)
    {
        // The window title is the first item of the same scene tuple that supplies the spoken and
        // reply text.
        var title = FirstDoorInfo.Scene(door).Item1;
        // Message, Email, Ai, Cursor and Note each get their own mock window, and any other value
        // falls to the default document layout.
        switch (door)
        {
            case FirstDoor.Message:
                // The bottom-docked input box is added first, so the bubble stack, as the last
                // child, fills the rest. Its 40 left margin keeps the typed reply bubble from
                // spanning the full width.
                return new DrawnWindow(title, new Avalonia.Controls.DockPanel
                {
                    Margin = new Thickness(12),
                    Children =
                    {
                        new Avalonia.Controls.Border { [Avalonia.Controls.DockPanel.DockProperty] = Avalonia.Controls.Dock.Bottom,
                            Padding = new Thickness(12, 6), CornerRadius = new CornerRadius(14), BorderBrush = OB.ChipLine, BorderThickness = new Thickness(1),
                            Child = OB.Text("Message", 13, OB.Faint, Avalonia.Media.FontWeight.Normal, false, Avalonia.Media.TextAlignment.Left) },
                        new Avalonia.Controls.StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                new Avalonia.Controls.Border { Padding = new Thickness(11, 7), CornerRadius = new CornerRadius(14),
                                    Background = OB.Hex(0xE9E9EB), HorizontalAlignment = AL.HorizontalAlignment.Left,
                                    Child = OB.Text("Dinner at seven tonight?", 13, OB.Ink, Avalonia.Media.FontWeight.Normal, false, Avalonia.Media.TextAlignment.Left) },
                                new Avalonia.Controls.Border { Padding = new Thickness(11, 7), CornerRadius = new CornerRadius(14),
                                    Background = OB.Hex(0x1F8BFF), HorizontalAlignment = AL.HorizontalAlignment.Right, Margin = new Thickness(40, 0, 0, 0),
                                    Child = Typed(door, 13, OB.White) }
                            }
                        }
                    }
                }, OB.Titlebar, null, true, true);
            // Braces scope this body variable, because the default case declares another with the
            // same name.
            case FirstDoor.Email:
            {
                var body = Typed(door, 13, OB.Ink);
                body.Margin = new Thickness(0, 12, 0, 0);
                return new DrawnWindow(title, new Avalonia.Controls.StackPanel
                {
                    Margin = new Thickness(14, 4, 14, 12),
                    Children =
                    {
                        Field("To:", "Priya Shah"),
                        Field("Subject:", "Launch plan"),
                        body
                    }
                }, OB.Titlebar, null, true, true);
            }
            // A 24 by 24 border with radius 12 draws the send button as a circle. The star column
            // lets the typed text take the remaining width.
            case FirstDoor.Ai:
            {
                var glyph = OB.Glyph("\uE74A", 11, OB.White);
                glyph.HorizontalAlignment = AL.HorizontalAlignment.Center;
                return new DrawnWindow(title, new Avalonia.Controls.StackPanel
                {
                    Spacing = 14,
                    Margin = new Thickness(18, 0),
                    VerticalAlignment = AL.VerticalAlignment.Center,
                    Children =
                    {
                        OB.Text("What can I help with?", 17, OB.Ink, Avalonia.Media.FontWeight.SemiBold, true, Avalonia.Media.TextAlignment.Center),
                        new Avalonia.Controls.Border
                        {
                            Padding = new Thickness(12), CornerRadius = new CornerRadius(16), Background = OB.White,
                            BorderBrush = OB.ChipLine, BorderThickness = new Thickness(1), BoxShadow = OB.Shadow(2, 12, 0.05),
                            Child = new Avalonia.Controls.Grid
                            {
                                ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto"),
                                ColumnSpacing = 8,
                                Children =
                                {
                                    Typed(door, 13, OB.Ink),
                                    new Avalonia.Controls.Border
                                    {
                                        [Avalonia.Controls.Grid.ColumnProperty] = 1,
                                        Width = 24, Height = 24, CornerRadius = new CornerRadius(12), Background = OB.Ink,
                                        VerticalAlignment = AL.VerticalAlignment.Bottom,
                                        Child = glyph
                                    }
                                }
                            }
                        }
                    }
                }, OB.White, null, true, true);
            }
            case FirstDoor.Cursor:
                // Auto,1,* gives a code gutter sized to CodeLines' 168 width, a one-pixel divider
                // border in column 1, and a bottom-aligned chat box filling the rest.
                return new DrawnWindow(title, new Avalonia.Controls.Grid
                {
                    ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,1,*"),
                    Background = OB.Hex(0x1E1E1E),
                    Children =
                    {
                        CodeLines(
                            ("export async", 0x569CD6),
                            ("function upload(", 0xDCDCAA),
                            ("  file: Blob", 0x9CDCFE),
                            (") {", 0xCCCCCC),
                            ("  return put(file)", 0xCCCCCC),
                            ("}", 0xCCCCCC)),
                        new Avalonia.Controls.Border { [Avalonia.Controls.Grid.ColumnProperty] = 1, Background = OB.Hex(0x333333) },
                        new Avalonia.Controls.Border
                        {
                            [Avalonia.Controls.Grid.ColumnProperty] = 2,
                            Margin = new Thickness(10),
                            Padding = new Thickness(9),
                            CornerRadius = new CornerRadius(8),
                            Background = OB.Hex(0x2D2D2D),
                            BorderBrush = OB.Hex(0x444444),
                            BorderThickness = new Thickness(1),
                            VerticalAlignment = AL.VerticalAlignment.Bottom,
                            Child = Typed(door, 11.5, OB.Hex(0xE6E6E6))
                        }
                    }
                }, OB.Hex(0x252526), OB.Hex(0xCCCCCC), true, true);
            case FirstDoor.Note:
                // A 104-wide sidebar holds one tinted block and three placeholder bars, and the
                // second column holds a heading and the typed reply.
                return new DrawnWindow(title, new Avalonia.Controls.Grid
                {
                    ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("Auto,*"),
                    Children =
                    {
                        new Avalonia.Controls.Border
                        {
                            Background = OB.Hex(0xF6F5F2),
                            Child = new Avalonia.Controls.StackPanel
                            {
                                Spacing = 8, Width = 104, Margin = new Thickness(10),
                                Children =
                                {
                                    new Avalonia.Controls.Border { Height = 30, CornerRadius = new CornerRadius(5), Background = OB.Hex(0xF5D76E, 0.55) },
                                    Bar(70), Bar(54), Bar(64)
                                }
                            }
                        },
                        new Avalonia.Controls.StackPanel
                        {
                            [Avalonia.Controls.Grid.ColumnProperty] = 1,
                            Spacing = 8,
                            Margin = new Thickness(14),
                            Children =
                            {
                                OB.Text("Saturday", 15, OB.Ink, Avalonia.Media.FontWeight.Bold, true, Avalonia.Media.TextAlignment.Left),
                                Typed(door, 13, OB.Ink)
                            }
                        }
                    }
                }, OB.Titlebar, null, false, true);
            // A document page: a 290-wide centred sheet with a heading, two placeholder bars and
            // the typed reply, over a tinted backdrop.
            default:
            {
                var body = Typed(door, 12.5, OB.Ink);
                body.Margin = new Thickness(0, 4, 0, 0);
                return new DrawnWindow(title, new Avalonia.Controls.Border
                {
                    Background = OB.Hex(0xEDEBE6),
                    Child = new Avalonia.Controls.Border
                    {
                        Width = 290,
                        Margin = new Thickness(0, 12, 0, 0),
                        Padding = new Thickness(22, 16, 22, 0),
                        Background = OB.White,
                        BoxShadow = OB.Shadow(0, 6, 0.08),
                        HorizontalAlignment = AL.HorizontalAlignment.Center,
                        Child = new Avalonia.Controls.StackPanel
                        {
                            Spacing = 8,
                            Children =
                            {
                                OB.Text("Launch plan", 16, OB.Ink, Avalonia.Media.FontWeight.Bold, true, Avalonia.Media.TextAlignment.Left),
                                Bar(220),
                                Bar(190),
                                body
                            }
                        }
                    }
                }, OB.Titlebar, null, true, true);
            }
        }

        // Each tuple becomes one line with its 1-based number and two spaces in a fixed colour,
        // then its text in the tuple's colour through OB.Hex. So the third entry renders as "3  "
        // followed by "  file: Blob".
        static Avalonia.Controls.Control CodeLines(params (string Text, uint Color)[] lines)
        {
            var code = new Avalonia.Controls.StackPanel { Spacing = 5, Margin = new Thickness(10), Width = 168 };
            for (var i = 0; i < lines.Length; i++)
            {
                var line = new Avalonia.Controls.TextBlock { FontFamily = new AM.FontFamily("Cascadia Mono, Consolas, monospace"), FontSize = 10 };
                line.Inlines!.Add(new Avalonia.Controls.Documents.Run($"{i + 1}  ") { Foreground = OB.Hex(0x6E7681) });
                line.Inlines.Add(new Avalonia.Controls.Documents.Run(lines[i].Text) { Foreground = OB.Hex(lines[i].Color) });
                code.Children.Add(line);
            }
            return code;
        }

        // A placeholder text line. Left alignment matters because an explicit Width under the
        // default Stretch alignment would be centred.
        static Avalonia.Controls.Control Bar(double width) => new Avalonia.Controls.Border
        { Width = width, Height = 7, CornerRadius = new CornerRadius(3), Background = OB.Well, HorizontalAlignment = AL.HorizontalAlignment.Left };

        // A header row with only a bottom hairline. The label run gets a trailing space and the
        // faint brush, and the value run gets ink.
        static Avalonia.Controls.Control Field(string label, string value) => new Avalonia.Controls.Border
        {
            Padding = new Thickness(0, 6),
            BorderBrush = OB.Hairline,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Avalonia.Controls.TextBlock
            {
                FontSize = 12,
                Inlines = { new Avalonia.Controls.Documents.Run(label + " ") { Foreground = OB.Faint }, new Avalonia.Controls.Documents.Run(value) { Foreground = OB.Ink } }
            }
        };
    }
}
