using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>
/// The icon MAP — names → glyph codes — mirroring Mac's `Icon.swift` (the
/// SOLE source of every symbol; Mac's views only ever *name* a symbol).
///
/// Our own glyph set rendered in <c>Segoe Fluent Icons</c> (the chrome
/// icon font every Windows 11 surface — File Explorer, the settings
/// pages, the taskbar — renders its glyphs in), with Segoe MDL2 Assets as
/// the fallback.
/// </summary>
public static class Icons {
    /// <summary>The fallback chain — Segoe Fluent Icons (Windows 11+),
    /// Segoe MDL2 Assets (older).</summary>
    public static readonly FontFamily Font = new("Segoe Fluent Icons, Segoe MDL2 Assets");

    // MARK: The sidebar sections (Mac's product tabs)

    public const string Home = "\uE80F";
    /// <summary>
    /// Each constant is a one-character string holding a private-use codepoint; it renders as a
    /// symbol only in the Font chain and shows as a box or blank in any other font.
    /// </summary>
    public const string History = "\uE81C";
    public const string Coaching = "\uE7BE";
    public const string General = "\uE713";
    public const string Dictation = "\uE720";
    /// <summary>
    /// Feedback and Phrasing share this codepoint, so a change here changes only this name; both
    /// stay listed in All and both show on the glyph sheet.
    /// </summary>
    public const string Feedback = "\uE90A";
    public const string Shortcuts = "\uE765";

    /// <summary>Experimental — the sidebar's last fixed row, the flask Mac
    /// puts in every section list (the "also beta" pop, in practice).</summary>
    public const string Report = "\uE9D2";
    /// <summary>
    /// Each new constant must also be added to All, or the glyph sheet never draws it and an
    /// unrenderable codepoint goes unnoticed.
    /// </summary>
    public const string Skills = "\uE1D2";
    public const string Vocabulary = "\uE734";

    /// <summary>quote.bubble — the academy tab's sibling symbol.</summary>
    public const string Phrasing = "\uE90A";
    /// <summary>
    /// Meaning and Repeat share a codepoint, as do InEnglish and Translate; editing one of a pair
    /// leaves the other as it was.
    /// </summary>
    public const string Meaning = "\uE8AB";
    public const string Grammar = "\uE9D5";
    public const string InEnglish = "\uE8C1";
    public const string Translate = "\uE8C1";

    // MARK: Generic

    public const string Search = "\uE721";
    public const string Copy = "\uE8C8";
    public const string Trash = "\uE74D";
    public const string Warning = "\uE7BA";
    public const string Check = "\uE73E";
    public const string Close = "\uE711";
    public const string ChevronRight = "\uE76C";
    public const string ChevronDown = "\uE70D";
    public const string Share = "\uE72D";
    public const string Refresh = "\uE72C";
    public const string Play = "\uE768";
    public const string Stop = "\uE71A";
    public const string ChevronUp = "\uE70E";
    /// <summary>
    /// ArrowRight lies outside the E7xx to E9xx range the other symbols use, so it is the most
    /// likely to be missing from the older fallback font; the glyph sheet shows whether it renders.
    /// </summary>
    public const string ArrowRight = "\uF0AF";
    public const string Repeat = "\uE8AB";
    public const string Info = "\uE946";

    /// <summary>mic.slash — the coach's idle glyph.</summary>
    public const string MicOff = "\uE74F";
    public const string Arrow = "\uE72A";

    // MARK: sign-in / privacy surfaces

    public const string Lock = "\uE72E";
    public const string Person = "\uE77B";
    public const string Speaker = "\uE767";
    public const string Formatting = "\uE70F";
    public const string Globe = "\uE774";
    public const string Tune = "\uE9E9";
    public const string Alert = "\uE783";

    // MARK: Windows-specific status glyphs

    /// <summary>Wi-Fi — shown when a fetch fails, the platform's own icon
    /// vocabulary for "no connection".</summary>
    public const string Wifi = "\uE701";

    /// <summary>Battery — reserved for an on-device indicator symbol.</summary>
    public const string Battery = "\uE83F";

    /// <summary>book.closed — the dictionary surfaces' entry glyph.</summary>
    public const string Dictionary = "\uE82D";

    /// <summary>paintbrush.pointed — the style surfaces' entry glyph.</summary>
    public const string Style = "\uE8D2";

    /// <summary>applescript — the host integration card's title glyph.</summary>
    public const string Code = "\uE8EC";

    /// <summary>questionmark.circle.</summary>
    public const string Help = "\uE897";

    /// <summary>sidebar.left.</summary>
    public const string Sidebar = "\uE700";

    /// <summary>ellipsis — the "condensed to keep it fast" marker.</summary>
    public const string More = "\uE712";
    /// <summary>
    /// Sort is the last constant before the input-device block; the device kinds also reach the
    /// sheet through MicKindGlyphs, separately from All.
    /// </summary>
    public const string Sort = "\uE8CB";

    /// <summary>pause.fill — the floater's transient pause state.</summary>
    public const string Pause = "\uE769";

    // MARK: Input devices (the *resolved* microphone's kind)

    /// <summary>The input-device symbols; the sheet draws each kind through
    /// <c>MicKindGlyphs</c>.</summary>
    public const string Headphones = "\uE7F6";
    public const string Headset = "\uE95B";
    public const string Laptop = "\uE7F8";
    public const string Desktop = "\uE977";
    public const string Phone = "\uE8EA";
    public const string Display = "\uE7F4";
    public const string Webcam = "\uE960";
    public const string TouchPointer = "\uE815";
    public const string Mouse = "\uE962";

    /// <summary>network — indicates a layer processes off-device (Advanced
    /// Correction's layer-3 row): device vocabulary, the net is the
    /// platform's own metaphor for leaving it.</summary>
    public const string Cloud = "\uE753";

    /// <summary>doc.on.clipboard — the feedback screenshot CTA's idle
    /// glyph, the corner keyboard tip line.</summary>
    public const string Paste = "\uE77F";

    /// <summary>creditcard — the upgrade panel's top header and the
    /// learner-data group title in the Settings window.</summary>
    public const string PaymentCard = "\uE8C7";

    /// <summary>Every named symbol, exercised by the harness's glyph sheet so
    /// a missing/unrenderable codepoint fails loudly (plus the input-device
    /// set, drawn from MicKind in the sheet itself).</summary>
    public static readonly (string Name, string Glyph)[] All = new[]
    {
        (nameof(Home), Home), (nameof(History), History), (nameof(Coaching), Coaching),
        (nameof(General), General), (nameof(Dictation), Dictation),
        (nameof(Feedback), Feedback), (nameof(Shortcuts), Shortcuts), (nameof(Report), Report),
        (nameof(Skills), Skills), (nameof(Vocabulary), Vocabulary),
        (nameof(Phrasing), Phrasing), (nameof(Meaning), Meaning), (nameof(Grammar), Grammar),
        (nameof(InEnglish), InEnglish), (nameof(Translate), Translate),
        (nameof(Search), Search), (nameof(Copy), Copy), (nameof(Trash), Trash),
        (nameof(Warning), Warning), (nameof(Check), Check), (nameof(Close), Close),
        (nameof(ChevronRight), ChevronRight), (nameof(ChevronDown), ChevronDown),
        (nameof(Share), Share), (nameof(Refresh), Refresh), (nameof(Play), Play),
        (nameof(Stop), Stop), (nameof(ChevronUp), ChevronUp), (nameof(ArrowRight), ArrowRight),
        (nameof(Info), Info), (nameof(Arrow), Arrow), (nameof(MicOff), MicOff),
        (nameof(Lock), Lock), (nameof(Person), Person),
        (nameof(Speaker), Speaker), (nameof(Wifi), Wifi), (nameof(Battery), Battery),
        (nameof(Formatting), Formatting), (nameof(Globe), Globe),
        (nameof(Tune), Tune), (nameof(Alert), Alert),
        (nameof(Dictionary), Dictionary), (nameof(Style), Style), (nameof(Code), Code),
        (nameof(Help), Help), (nameof(Sidebar), Sidebar), (nameof(More), More),
        (nameof(Sort), Sort), (nameof(Pause), Pause),
        (nameof(Headphones), Headphones), (nameof(Headset), Headset), (nameof(Laptop), Laptop),
        (nameof(Desktop), Desktop), (nameof(Phone), Phone),
        (nameof(Display), Display), (nameof(Webcam), Webcam), (nameof(TouchPointer), TouchPointer),
        (nameof(Mouse), Mouse), (nameof(Cloud), Cloud),
        (nameof(Paste), Paste), (nameof(PaymentCard), PaymentCard)
    };

    /// <summary>A single icon: the symbol in <see cref="Font"/> (the chrome
    /// font every Windows 11 surface renders its symbols in), theme-aware
    /// (<see cref="Palette.Secondary"/> unless told otherwise, the Mac's
    /// default), padded to a fixed <paramref name="box"/> width so
    /// sibling glyphs line up.</summary>
    public static TextBlock Glyph(
        string code, double size = 14, IBrush? brush = null, double box = 18) => new()
    {
        Text = code,
        FontFamily = Font,
        FontSize = size,
        Foreground = brush ?? Palette.Secondary,
        Width = box,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>The glyph sheet: every named symbol, labelled, plus the
    /// input-device kinds — exercised by the harness.</summary>
    public static Control Sheet()
    {
        // The fixed 96 by 76 cells hold a 28-point glyph over a 10-point label, so long names wrap
        // or clip instead of widening the grid.
        var grid = new WrapPanel { ItemWidth = 96, ItemHeight = 76 };
        // All is walked in its declared order, so the sheet lists shared codepoints under each of
        // their names.
        foreach (var (name, code) in All)
        {
            grid.Children.Add(new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(4),
                Children =
                {
                    new TextBlock
                    {
                        // Set in the icon Font at full ink so that a missing codepoint shows up as
                        // an empty or boxed cell.
                        Text = code,
                        FontFamily = Font,
                        FontSize = 28,
                        Foreground = Palette.Ink,
                        HorizontalAlignment = HorizontalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = name,
                        FontSize = 10,
                        Foreground = Palette.Secondary,
                        TextAlignment = TextAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            });
        }
        // The input-device symbols, in the kind's own colour
        foreach (var kind in MicKindGlyphs.All)
            grid.Children.Add(new StackPanel
            {
                Spacing = 6,
                Margin = new Thickness(4),
                Children =
                {
                    new Border
                    {
                        // The device glyph comes from MicKindGlyphs in the ink colour passed here,
                        // with the numbers 32, 32 and 28 giving its size, matching the 28-point
                        // named glyphs above.
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = MicKindGlyphs.View(kind, Palette.Ink, 32, 32, 28)
                    },
                    new TextBlock
                    {
                        Text = $"mic:{kind}",
                        FontSize = 10,
                        Foreground = Palette.Secondary,
                        TextAlignment = TextAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                }
            });
        // Page background and padding let the sheet be captured on its own, without a host
        // window's theme.
        return new Border { Background = Palette.Page, Padding = new Thickness(16), Child = grid };
    }
}
