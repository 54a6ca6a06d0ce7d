/*
 * Builds the styled Avalonia controls for the onboarding screens out of shared constants: a type
 * scale, a palette of solid brushes made by Hex, code points for the embedded icon font, and
 * factory methods that return configured TextBlocks, Borders, Images and Pressables. The
 * interactive factories attach the caller's action to Pressable.Click and set a Paint delegate
 * that recolours the control from the state it is handed. Selection and on/off are fixed when the
 * control is built, so showing a new value means building a new control. The text composers split
 * a string on markers (`*`, `**`, Slot, and a `[label](target)` pattern) into Run and
 * InlineUIContainer inlines of one TextBlock. Decoded art is kept in one static cache keyed by
 * name and shared by all callers.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Threading;
using NorneVik.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace NorneVik.Ui;

/// <summary>Shared visual vocabulary for the onboarding surfaces — type scale,
/// palette, and small composers.</summary>
public static class OB
{
    // ---- type scale -------------------------------------------------------
    public const double H2 = 28;
    public const double Sub = 15;
    /// <summary>
    /// Body also serves as the bottom margin under CardQuestion, so changing it moves that gap as
    /// well as the body text size.
    /// </summary>
    public const double Body = 14;
    /// <summary>
    /// Selects Button's fill, text and border colours inside its Paint delegate; Light is reached
    /// only through the default arm of those switches.
    /// </summary>
    public enum ButtonKind { Dark, White, Soft, Light }

    // ---- palette (the design system) --------------------------------------
    public static readonly IBrush Ink = Hex(0x1F2F24), InkDeep = Hex(0x0C1610);
    /// <summary>
    /// Each brush is built once, when the type is initialised, and the same instance is shared by
    /// every control that uses it.
    /// </summary>
    public static readonly IBrush Text2 = Hex(0x3B433C), Text3 = Hex(0x4A524B);
    public static readonly IBrush Muted = Hex(0x6B716B), Faint = Hex(0x8A908A);
    public static readonly IBrush Line = Hex(0xE2E0DA), GroupFill = Hex(0xF4F2EE), Soft = Hex(0xECEAE4);
    public static readonly IBrush Accent = Hex(0x2F7042), AccentTint = Hex(0xDCEBDF), AccentText = Hex(0x245934);
    public static readonly IBrush Danger = Hex(0xB0491C);
    public static readonly IBrush Sand = Hex(0xF3EFE6), StudySand = Hex(0xF6EEE2);
    public static readonly IBrush Study = Hex(0xB45309), StudyTint = Hex(0xFBEBD9), GreenTint = Hex(0xE4EEE6);
    public static readonly IBrush Titlebar = Hex(0xF9F8F5);
    public static readonly IBrush Hairline = Hex(0xE6E3DC), ChipLine = Hex(0xDCD9D2);
    public static readonly IBrush Well = Hex(0xF2F0EB);
    public static readonly IBrush Grey = Hex(0x9AA09A), Slate = Hex(0x3D6584), SlateTint = Hex(0xE3EBF2);
    public static readonly IBrush MarkLine = Hex(0xB8BCB6), DisabledFill = Hex(0xCFD3CC);
    /// <summary>
    /// The framework's stock white brush rather than one made by Hex.
    /// </summary>
    public static readonly IBrush White = Brushes.White;

    // ---- icon glyphs (embedded icon font) ----
    public const string GlyphBack = "\uE72B";
    /// <summary>
    /// These strings only draw as icons in Icons.Font, which Glyph sets; in any other font they
    /// show as unrelated characters.
    /// </summary>
    public const string GlyphForward = "\uE72A";
    public const string GlyphCheck = "\uE73E";
    public const string GlyphClose = "\uE711";
    public const string GlyphChevronDown = "\uE70D";
    public const string GlyphPencil = "\uE70F";
    public const string GlyphRefresh = "\uE72C";
    public const string GlyphMail = "\uE715";
    public const string GlyphMessage = "\uE8BD";
    public const string GlyphDocument = "\uE8A5";
    public const string GlyphNotes = "\uE70B";
    public const string GlyphPosts = "\uE710";
    public const string GlyphSparkle = "\uE734";
    public const string GlyphCode = "\uE943";
    public const string GlyphBook = "\uE82D";
    public const string GlyphMic = "\uE720";
    public const string GlyphSend = "\uE724";
    public const string GlyphAttach = "\uE723";
    public const string GlyphUp = "\uE74A";
    public const string GlyphMinimize = "\uE921";
    public const string GlyphMaximize = "\uE922";
    public const string GlyphChromeClose = "\uE8BB";
    /// <summary>
    /// Holds the same code point as GlyphPosts, so the two draw identically.
    /// </summary>
    public const string GlyphAdd = "\uE710";
    public const string GlyphPc = "\uE7F8";
    public const string GlyphVideo = "\uE714";
    public const string GlyphHangUp = "\uE778";
    public const string GlyphSliders = "\uE9E9";
    public const string GlyphCopy = "\uE8C8";
    /// <summary>Open in new window.</summary>
    public const string GlyphWindow = "\uE8A7";
    /// <summary>Hand — for the hover/point-here legends.</summary>
    public const string GlyphPointer = "\uE962";
    public const string GlyphQuote = "\uE90A";

    /// <summary>Private-Use-Area marker in onboarding sentences replaced by the
    /// per-window "hotkey key" badge.</summary>
    public const string Slot = "\uE000";

    /// <summary>
    /// Takes a 0xRRGGBB value: the shifts and byte casts keep the top, middle and low bytes, so
    /// 0x2F7042 gives R 0x2F, G 0x70, B 0x42, and any bits above 24 are dropped. alpha becomes the
    /// brush opacity, so Hex(0xFFFFFF, 0.85) is 85% white. Every call allocates a new brush,
    /// including calls made inside Paint delegates on each repaint.
    /// </summary>
    public static IBrush Hex(uint rgb, double alpha = 1)
        => new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb), alpha);

    /// <summary>
    /// Forward to the fonts defined on Style, so these helpers and the rest of the UI share one
    /// serif and one sans.
    /// </summary>
    public static FontFamily Serif => Style.Serif;
    public static FontFamily Sans => Style.Sans;

    // ---- primitives --------------------------------------------------------

    public static TextBlock Glyph(string code, double size, IBrush brush) => new()
    {
        Text = code, FontFamily = Icons.Font, FontSize = size, Foreground = brush,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>A plain text line; with <paramref name="markdown"/> it is composed as
    /// <see cref="Prose"/> (always wrapped), its plain runs in <paramref name="weight"/>.</summary>
    public static TextBlock Text(string text, double size, IBrush brush,
                                 FontWeight weight = FontWeight.Normal, bool wrap = true,
                                 TextAlignment align = TextAlignment.Left, bool markdown = false)
        => markdown ? Prose(text, size, brush, Accent, align, weight) : new()
    {
        Text = text, FontSize = size, FontWeight = weight, Foreground = brush,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap, TextAlignment = align
    };

    /// <summary>
    /// Uppercases with L.Culture, so casing follows that culture's rules. With no brush given it
    /// uses Muted, and unlike Text it always wraps.
    /// </summary>
    public static TextBlock Caps(string text, IBrush? brush = null, double size = 10.5,
                                 double tracking = 0.7) => new()
    {
        Text = text.ToUpper(L.Culture), FontSize = size, FontWeight = FontWeight.SemiBold,
        LetterSpacing = tracking, Foreground = brush ?? Muted, TextWrapping = TextWrapping.Wrap
    };

    /// <summary>A heading whose `*starred*` parts are set in the italic serif
    /// (in <paramref name="emphasis"/> when given); the rest is bold sans, or regular
    /// serif when <paramref name="serif"/> is on.</summary>
    public static TextBlock Title(string text, double size = H2, IBrush? color = null, bool serif = false,
                                  IBrush? emphasis = null, TextAlignment align = TextAlignment.Left)
    {
        // Runs inherit size, colour, wrapping and alignment from the block; each run then sets
        // only its own font family, style and weight.
        var block = new TextBlock { FontSize = size, Foreground = color ?? Ink,
                                    TextWrapping = TextWrapping.Wrap, TextAlignment = align };
        // Splitting on '*' puts starred text at odd indices: "Meet *your* notes" gives ["Meet ",
        // "your", " notes"], and index 1 is emphasised. With an unmatched star, as in "a *b", the
        // trailing text lands at index 1 and is emphasised too.
        string[] parts = text.Split('*');
        for (int i = 0; i < parts.Length; i++)
        {
            // Empty pieces from a leading star or "**" are skipped, but they still count toward i,
            // so the odd/even alternation stays correct.
            if (parts[i].Length == 0) continue;
            var run = new Run(parts[i]);
            if (i % 2 == 1)
            {
                run.FontFamily = Serif;
                run.FontStyle = Style.Italic;
                run.FontWeight = FontWeight.Normal;
                // Beside bold sans the italic serif is enlarged by 12% (28 becomes 31.36 at H2);
                // in an all-serif title it keeps the base size.
                run.FontSize = serif ? size : size * 1.12;
                if (emphasis != null) run.Foreground = emphasis;
            }
            else
            {
                // Plain parts are bold sans by default, or regular serif when serif is set, so the
                // emphasis then comes only from the italic.
                run.FontFamily = serif ? Serif : Sans;
                run.FontWeight = serif ? FontWeight.Normal : FontWeight.Bold;
            }
            block.Inlines.Add(run);
        }
        return block;
    }

    // ---- onboarding art ---------------------------------------------------

    /// <summary>Decoded .png's, memoised — cards rebuild on every step change.</summary>
    private static readonly Dictionary<string, Bitmap?> ArtCache = new();
    /// <summary>
    /// The lookup comes first, and failures are cached as null too, so a missing or broken file is
    /// logged once and later calls skip the disk entirely.
    /// </summary>
    public static Bitmap? ArtBitmap(string name)
    {
        if (ArtCache.TryGetValue(name, out var cached)) return cached;
        Bitmap? decoded = null;
        // Resolved against the application's base directory rather than the working directory, as
        // Assets/Onboarding/<name>.png.
        string path = Path.Combine(AppContext.BaseDirectory, "Assets", "Onboarding", name + ".png");
        try
        {
            // A missing file is logged rather than thrown; a decode failure is caught below. In
            // both cases decoded stays null.
            if (File.Exists(path)) decoded = new Bitmap(path);
            else Log.Error("Onboarding", $"Missing Assets/Onboarding/{name}.png — copy it from scripts/onboarding-art");
        }
        catch (Exception ex) { Log.Error("Onboarding", $"Couldn't load {name}: {ex.Message}"); }
        // Stored whether or not decoding worked, so every later Art call with this name gets the
        // same Bitmap instance or the same null.
        ArtCache[name] = decoded;
        return decoded;
    }

    /// <summary>An onboarding image by art name: missing/unreadable image = empty space, never an error.</summary>
    public static Image Art(string name, Stretch stretch = Stretch.Uniform)
    {
        // A null Source leaves the Image drawing nothing, which is what makes missing art show as
        // empty space.
        var image = new Image { Source = ArtBitmap(name), Stretch = stretch };
        // The art is scaled to fit its box, so high-quality interpolation keeps downscaled images
        // smooth.
        RenderOptions.SetBitmapInterpolationMode(image, BitmapInterpolationMode.HighQuality);
        return image;
    }

    /// <summary>
    /// One black shadow cast straight down. alpha runs 0 to 1 and is truncated to a byte: 0.07 ×
    /// 255 = 17.85, which becomes 17.
    /// </summary>
    public static BoxShadows Shadow(double y, double blur, double alpha) => new(new BoxShadow
    {
        OffsetX = 0, OffsetY = y, Blur = blur, Spread = 0,
        Color = Color.FromArgb((byte)(alpha * 255), 0, 0, 0)
    });

    /// <summary>A white card — Surface 1: the one elevation level in the system
    /// (shadow + hairline; deepen the shadow, never the border contrast).</summary>
    public static Border Card(Control content, double width = 440) => new()
    {
        Width = width, Padding = new Thickness(20),
        CornerRadius = new CornerRadius(14),
        Background = White, BorderBrush = Hairline, BorderThickness = new Thickness(1),
        BoxShadow = Shadow(10, 36, 0.07),
        HorizontalAlignment = HorizontalAlignment.Center, Child = content
    };

    /// <summary>The same question heading every Card screen asks.</summary>
    public static TextBlock CardQuestion(string text)
    {
        // Uses the Sub size in semibold Ink and keeps Text's default wrapping.
        var question = Text(text, Sub, Ink, FontWeight.SemiBold);
        // The bottom gap equals Body (14), which separates the question from the options below it.
        question.Margin = new Thickness(0, 0, 0, Body);
        return question;
    }

    /// <summary>The shared "this is sent" box: a well (sunk surface) with a read-only body.</summary>
    public static Border WellBox(Control content, double? minHeight = null) => new()
    {
        Padding = new Thickness(14), CornerRadius = new CornerRadius(10),
        Background = Well, MinHeight = minHeight ?? 0, Child = content
    };

    /// <summary>Onboarding button. Dark = primary, White = raised, Soft = secondary,
    /// Light = the quiet tone.</summary>
    public static Pressable Button(string title, Action onClick, ButtonKind kind = ButtonKind.Dark,
                                   bool wide = false, double height = 40, bool enabled = true,
                                   string? glyph = null, Control? leading = null)
    {
        // The label is ellipsis-trimmed because the button has a fixed height and may be narrower
        // than its title.
        var label = new TextBlock
        {
            Text = title, FontSize = wide ? Sub : Body,
            FontWeight = FontWeight.Medium, VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        // Without a glyph or leading control, the label is the whole content.
        Control inner = label;
        TextBlock? icon = null;
        // Either extra puts the label in a centred horizontal row after that extra.
        if (glyph != null || leading != null)
        {
            // The icon starts in Ink but is recoloured together with the label in Paint.
            if (glyph != null) icon = Glyph(glyph, 12, Ink);
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                                       HorizontalAlignment = HorizontalAlignment.Center };
            // leading takes precedence: when both are given, the glyph icon is built but not added
            // to the row. The `!` holds because reaching this with leading null means glyph was
            // set.
            row.Children.Add(leading ?? icon!);
            row.Children.Add(label);
            inner = row;
        }
        // MinWidth equal to height keeps a short button at least square. A wide button stretches,
        // uses Sub text and narrower side padding (12 rather than 18).
        var button = new Pressable
        {
            Height = height, MinWidth = height, CornerRadius = new CornerRadius(9),
            Padding = new Thickness(wide ? 12 : 18, 0),
            HorizontalAlignment = wide ? HorizontalAlignment.Stretch : HorizontalAlignment.Left,
            Child = new Panel { HorizontalAlignment = HorizontalAlignment.Center,
                                VerticalAlignment = VerticalAlignment.Center, Children = { inner } },
            IsEnabled = enabled
        };
        // The title doubles as the accessible name, so an icon-led button still announces its
        // text.
        AutomationProperties.SetName(button, title);
        // The caller's action runs on every Click raised by the Pressable.
        button.Click += onClick;
        // Paint receives the Pressable's current state and repaints from it. The closure captures
        // kind, label and icon, so the colours follow the state without the button being rebuilt.
        button.Paint = state =>
        {
            IBrush fg, bg; IBrush? border = null;
            // When disabled, Dark keeps light text (white at 85%) on DisabledFill, while the other
            // kinds keep their resting fill and switch to Faint text. Hover and press have no
            // effect in this branch.
            if (!state.Enabled)
            {
                fg = kind == ButtonKind.Dark ? Hex(0xFFFFFF, 0.85) : Faint;
                bg = kind switch { ButtonKind.Dark => DisabledFill, ButtonKind.White => White,
                                   ButtonKind.Soft => Soft, _ => Hex(0xF2EFE8) };
            }
            else
            {
                fg = kind == ButtonKind.Dark ? White : Ink;
                // Pressed is tested before hover, so a pressed button under the pointer shows the
                // pressed shade.
                bg = kind switch
                {
                    ButtonKind.Dark => state.Pressed ? InkDeep : state.Hover ? Hex(0x2A3D30) : Ink,
                    ButtonKind.White => state.Pressed ? Well : state.Hover ? Hex(0xFAF9F6) : White,
                    ButtonKind.Soft => state.Pressed ? Line : state.Hover ? Hex(0xE6E4DD) : Soft,
                    _ => state.Pressed ? Hex(0xE4E1D8) : state.Hover ? Hex(0xEBE8E0) : Hex(0xF2EFE8)
                };
            }
            // Only the White kind gets a border, in every state; all other kinds set the thickness
            // to zero.
            if (kind == ButtonKind.White) border = ChipLine;
            button.Background = bg; button.BorderBrush = border;
            button.BorderThickness = new Thickness(border != null ? 1 : 0);
            label.Foreground = fg;
            if (icon != null) icon.Foreground = fg;
        };
        return button;
    }

    /// <summary>Text-only link button.</summary>
    public static Pressable Link(string title, Action onClick, IBrush? color = null, double size = 14,
                                 string? leadingGlyph = null,
                                 FontWeight weight = FontWeight.Normal)
    {
        // Links never wrap, so the label stays on one line beside its glyph.
        var label = Text(title, size, color ?? Ink, weight, wrap: false);
        label.VerticalAlignment = VerticalAlignment.Center;
        Control content = label;
        if (leadingGlyph != null)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            // The glyph is 3 points smaller than the text (14 becomes 11) and uses the same
            // colour.
            row.Children.Add(Glyph(leadingGlyph, size - 3, color ?? Ink));
            row.Children.Add(label);
            content = row;
        }
        // The transparent background, rather than none, makes the whole area hit-testable,
        // including the gap between glyph and text.
        var link = new Pressable
        {
            Role = PressRole.Link, Background = Brushes.Transparent,
            Child = content,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(link, title);
        link.Click += onClick;
        // Feedback comes from opacity alone: 0.45 when disabled, then 0.6 when pressed, 0.78 when
        // hovered, and 1 otherwise.
        link.Paint = state => link.Opacity = !state.Enabled ? 0.45 : state.Pressed ? 0.6
                                                 : state.Hover ? 0.78 : 1;
        return link;
    }

    /// <summary>Multi-select chip. <paramref name="study"/> = the orange study tone.</summary>
    public static Pressable Chip(string title, bool selected, Action onClick, bool study = false,
                                 string? glyph = null)
    {
        // Chip text is always Ink at Body size and does not wrap; selection changes only the fill
        // and border.
        var label = Text(title, Body, Ink, wrap: false);
        label.VerticalAlignment = VerticalAlignment.Center;
        Control content = label;
        if (glyph != null)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            row.Children.Add(Glyph(glyph, 12, Ink));
            row.Children.Add(label);
            content = row;
        }
        // IsChecked is fixed from selected at build time; the chip does not toggle itself when
        // clicked.
        var chip = new Pressable
        {
            Role = PressRole.CheckBox, IsChecked = selected,
            Padding = new Thickness(12, 7), CornerRadius = new CornerRadius(8),
            Child = content, HorizontalAlignment = HorizontalAlignment.Left
        };
        AutomationProperties.SetName(chip, title);
        chip.Click += onClick;
        // This Paint reads only hover, and only when the chip is unselected; pressed and disabled
        // states do not change its look.
        chip.Paint = state =>
        {
            chip.Background = selected ? (study ? StudyTint : GreenTint)
                              : (state.Hover ? Hex(0xFAF9F6) : White);
            // Selected chips use the accent border and tint, or Study and StudyTint when study is
            // set; unselected chips use ChipLine on white.
            chip.BorderBrush = selected ? (study ? Study : Accent) : ChipLine;
            chip.BorderThickness = new Thickness(selected ? 1.5 : 1);
        };
        return chip;
    }

    /// <summary>A wrapping flow layout (for rows of chips).</summary>
    public static WrapPanel Flow(double spacing = 10) => new()
    {
        ItemSpacing = spacing, LineSpacing = spacing, Orientation = Orientation.Horizontal
    };

    /// <summary>A choice indicator: radio dot or square checkmark, filled when on.</summary>
    public enum Mark { Checkbox, Radio }
    public static Control MarkView(Mark mark, bool selected)
    {
        // A corner radius of 9 on an 18×18 box makes a circle for Radio; 4 gives a rounded square
        // for Checkbox.
        var box = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(mark == Mark.Radio ? 9 : 4),
            Background = selected ? Ink : White,
            BorderBrush = selected ? Ink : MarkLine, BorderThickness = new Thickness(1.5),
            VerticalAlignment = VerticalAlignment.Top
        };
        // The check glyph is added only when selected. It is smaller inside the radio circle (8)
        // than inside the square (9.5).
        if (selected)
        {
            var check = Glyph(GlyphCheck, mark == Mark.Radio ? 8 : 9.5, White);
            check.HorizontalAlignment = HorizontalAlignment.Center;
            check.FontWeight = FontWeight.Bold;
            box.Child = check;
        }
        return box;
    }

    /// <summary>A rich choice card: title + detail line(s) on white (or a pastel
    /// <paramref name="tint"/> when selected), accent border when on, indicator at leading.</summary>
    public static Pressable ChoiceCard(string title, bool selected, Action onClick,
                                       bool study = false, Mark mark = Mark.Checkbox,
                                       string? detail = null, (IBrush Fill, IBrush Border)? tint = null)
    {
        // The title is Sub semibold and the optional detail is 13.5, both wrapping within the star
        // column.
        var column = new StackPanel { Spacing = 3 };
        column.Children.Add(Text(title, Sub, Text2, FontWeight.SemiBold));
        if (detail != null) column.Children.Add(Text(detail, 13.5, Text3));

        // The 1-pixel top margin, together with MarkView's top alignment, lines the mark up with
        // the title's first line rather than centring it on a multi-line card.
        var indicator = MarkView(mark, selected);
        indicator.Margin = new Thickness(0, 1, 0, 0);
        // The Auto column sizes to the indicator; the star column gives the text the remaining
        // width.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 14 };
        row.Children.Add(indicator);
        Grid.SetColumn(column, 1);
        row.Children.Add(column);

        // The accessibility role follows the mark shape: radio for Radio, checkbox otherwise.
        var card = new Pressable
        {
            Role = mark == Mark.Radio ? PressRole.RadioButton : PressRole.CheckBox,
            IsChecked = selected, Padding = new Thickness(14, 13), CornerRadius = new CornerRadius(11),
            Child = row, HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(card, title);
        card.Click += onClick;
        card.Paint = state =>
        {
            // tint replaces both the fill and the border, but only while selected; unselected
            // cards look the same whether or not a tint was given.
            card.Background = selected ? (tint?.Fill ?? (study ? StudyTint : GreenTint))
                              : state.Hover ? Hex(0xFAF9F6) : White;
            card.BorderBrush = selected ? (tint?.Border ?? (study ? Study : Accent)) : ChipLine;
            card.BorderThickness = new Thickness(selected ? 1.5 : 1);
        };
        return card;
    }

    /// <summary>A toggle switch drawn as track + knob, so its hit area is exact —
    /// never a swollen platform switch.</summary>
    public static Pressable Switch(bool on, Action<bool> onChange, string name)
    {
        // The knob's side comes from on at build time; nothing here moves it later.
        var knob = new Border
        {
            Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
            Background = White, BoxShadow = Shadow(1, 2, 0.15),
            HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(2)
        };
        // A 34×20 control with a 16-pixel knob and a 2-pixel margin leaves the knob flush with
        // either end of the track.
        var toggle = new Pressable
        {
            Role = PressRole.CheckBox, IsChecked = on, Width = 34, Height = 20,
            CornerRadius = new CornerRadius(10), Background = on ? Accent : Line,
            Child = knob, VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(toggle, name);
        // A click reports the opposite value and does not flip the switch itself; the caller must
        // rebuild it with the new value to show the change. No Paint is assigned, so hover and
        // press leave it unchanged.
        toggle.Click += () => onChange(!on);
        return toggle;
    }

    /// <summary>
    /// A non-interactive picture of the same switch geometry, with no hit area, role or callback.
    /// </summary>
    public static Control SwitchDrawing(bool on, IBrush? onFill = null)
    {
        var track = new Border
        {
            Width = 34, Height = 20, CornerRadius = new CornerRadius(10),
            Background = on ? onFill ?? Accent : Line, VerticalAlignment = VerticalAlignment.Center
        };
        track.Child = new Border { Width = 16, Height = 16, CornerRadius = new CornerRadius(8),
            Background = White,
            HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(2) };
        return track;
    }

    /// <summary>An inline keycap: white rounded box with a hairline border, medium weight.
    /// <paramref name="size"/> is the font size.</summary>
    public static Border InlineKey(string text, double size = 14) => new()
    {
        Padding = new Thickness(8, 2), CornerRadius = new CornerRadius(6),
        Background = White, BorderBrush = ChipLine, BorderThickness = new Thickness(1),
        Child = new TextBlock { Text = text, FontSize = size, FontWeight = FontWeight.Medium,
                                Foreground = Ink }
    };

    /// <summary>One onboarding sentence: its <see cref="Slot"/> markers rendered as inline
    /// keycaps (at <paramref name="keySize"/>) inside one centred, clip-free TextBlock.</summary>
    public static TextBlock SentenceWithKey(string sentence, string key,
                                            double size = 15, IBrush? color = null,
                                            FontWeight weight = FontWeight.Normal,
                                            double keySize = 14,
                                            TextAlignment align = TextAlignment.Center)
    {
        // ClipToBounds is off so the key badges, which are shifted down after layout, are not cut
        // off at the block's edge.
        var block = new TextBlock
        {
            FontSize = size, FontWeight = weight,
            Foreground = color ?? Text3, TextWrapping = TextWrapping.Wrap,
            TextAlignment = align, ClipToBounds = false,
        };
        // n markers give n + 1 chunks, and a badge goes before every chunk after the first. "Press
        // {Slot} twice" becomes ["Press ", " twice"], which renders as Run, badge, Run.
        string[] chunks = sentence.Split(Slot);
        for (int i = 0; i < chunks.Length; i++)
        {
            if (i > 0)
            {
                var badge = InlineKey(key, keySize);
                // The 5-pixel side margins keep the badge clear of the words on either side.
                badge.Margin = new Thickness(5, 0);
                // Line up with the CAP height, not the ascender (flat, no bob).
                badge.RenderTransform = new TranslateTransform(
                    0, size >= 24 ? 5 : 4);
                block.Inlines.Add(new InlineUIContainer(badge)
                { BaselineAlignment = BaselineAlignment.Baseline });
            }
            // Empty chunks, such as those from a sentence that starts or ends with Slot, add no
            // Run, but the badge before them has already been added.
            if (chunks[i].Length > 0) block.Inlines.Add(new Run(chunks[i]));
        }
        return block;
    }

    /// <summary>Body text with light markdown: `**bold**` runs in semibold and
    /// `[label](url)` as a tappable link in <paramref name="linkColor"/>.
    /// One TextBlock with inline composition, word-wrapped.</summary>
    public static TextBlock Prose(string markdown, double size, IBrush color, IBrush linkColor,
                                  TextAlignment align = TextAlignment.Left,
                                  FontWeight weight = FontWeight.Normal)
    {
        // Link inlines get the size but not the weight passed in; the text runs get weight through
        // AddText.
        var block = new TextBlock { FontSize = size, Foreground = color,
                                    TextWrapping = TextWrapping.Wrap, TextAlignment = align };
        void AddText(string text)
        {
            // This uses the same odd-index rule as Title: "a **b** c" splits into ["a ", "b", "
            // c"], and index 1 is bold.
            string[] bold = text.Split("**");
            for (int i = 0; i < bold.Length; i++)
            {
                if (bold[i].Length == 0) continue;
                // A bold run never reads lighter than the text around it.
                block.Inlines.Add(new Run(bold[i]) { FontWeight = i % 2 == 1
                    ? (weight > FontWeight.SemiBold ? weight : FontWeight.SemiBold) : weight });
            }
        }
        // at marks the end of the last consumed match, so the text between links is passed to
        // AddText exactly once.
        int at = 0;
        // Matches come back in order from left to right, so the slices below never overlap.
        foreach (Match m in MarkdownLink.Matches(markdown))
        {
            // Adds the text before this link, with any bold markers in it handled.
            AddText(markdown[at..m.Index]);
            string label = m.Groups[1].Value;
            // Only absolute URIs become links. A relative or malformed target is dropped and only
            // the label remains, as ordinary text that can still contain bold.
            if (System.Uri.TryCreate(m.Groups[2].Value, UriKind.Absolute, out var url))
            {
                var link = new TextBlock { Text = label, FontSize = size,
                                           Foreground = linkColor,
                                           TextDecorations = TextDecorations.Underline,
                                           Cursor = new global::Avalonia.Input.Cursor(
                                               global::Avalonia.Input.StandardCursorType.Hand) };
                // A press hands the URL to SignInPage.OpenUrl. Handled stops the press from also
                // reaching parent controls.
                link.PointerPressed += (_, e) =>
                {
                    SignInPage.OpenUrl(url);
                    e.Handled = true;
                };
                // Baseline alignment keeps the link's text level with the surrounding runs.
                block.Inlines.Add(new InlineUIContainer(link) { BaselineAlignment = BaselineAlignment.Baseline });
            }
            else AddText(label);
            // Moves past the whole `[label](target)` match.
            at = m.Index + m.Length;
        }
        // Adds whatever follows the last link, or the entire string when there are no links.
        AddText(markdown[at..]);
        return block;
    }

    /// <summary>The signed-in user's first name, or null when nobody is signed in.</summary>
    public static string? FirstName
        => SessionStore.Shared.State.User?.DisplayName?
               .Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();

    /// <summary>
    /// Group 1 is the label (one or more characters other than ']'), and group 2 is the target (one
    /// or more characters that are not ')' or whitespace). A target containing a space or ')' does
    /// not match and stays literal text.
    /// </summary>
    private static readonly Regex MarkdownLink = new(@"\[([^\]]+)\]\(([^)\s]+)\)");
}
