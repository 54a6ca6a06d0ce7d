using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;
using NorneVik.Platform;

namespace NorneVik.Ui;

/// <summary>
/// One transform's sheet (app.openTransform): what it does, its example with the rewrite it
/// gets from the transform itself, and the shortcut that runs it on a selection — the only place
/// the transform shortcuts are set, since Settings lists just the dictation ones.
/// </summary>
public sealed class TransformSheet : UserControl
{
    readonly TransformKind _kind;

    /// <summary>A shortcut conflict from the slots; kept until the sheet closes.</summary>
    string? _conflict;

    /// <summary>The example's rewrite, or the error that stood in its way; null until tried.</summary>
    string? _result, _failure;

    bool _trying;

    public TransformSheet(TransformKind kind)
    {
        _kind = kind;
        Width = 540;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Center;
        Build();
        // Settings carries the shortcuts, the capture its refusals, the session whether a try can run.
        FrameKit.RebuildOn(this, Build, Settings.Shared, ShortcutCapture.Shared, SessionStore.Shared);
    }

    void Build()
    {
        var content = new StackPanel { Margin = new Thickness(24, 22) };
        var head = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(0, 0, 36, 0) };
        head.Children.Add(Icons.Glyph(FloatBarSheets.Glyph(_kind), 18, Frame.Accent, 22));
        head.Children.Add(new TextBlock
        {
            Text = _kind.Title(), FontFamily = Frame.Display, FontSize = Frame.SheetTitleSize,
            Foreground = Frame.Ink, VerticalAlignment = VerticalAlignment.Center,
        });
        content.Children.Add(head);
        content.Children.Add(PageKit.Text(_kind.Tagline(), 13.5, Frame.Muted).Spaced(top: 2, bottom: 10));
        content.Children.Add(PageKit.Text(_kind.Blurb(), 13, Frame.Text3));
        content.Children.Add(PageKit.GlyphRow(Icons.Glyph("\uE946", 11, Frame.Muted, 14).WithMargin(new Thickness(0, 2, 0, 0)),
            PageKit.Text(L.T("bar.tip.transform.how"), 12.5, Frame.Muted), 6).Spaced(top: 8, bottom: 16));
        content.Children.Add(Example());

        var binding = _kind.Binding();
        var warnings = CollisionWarning.For(binding, SetConflict).ToList();
        Control? below = null;
        if (warnings.Count > 0)
        {
            var stack = new StackPanel { Spacing = 6 };
            foreach (var w in warnings) stack.Children.Add(w);
            below = stack;
        }
        content.Children.Add(FrameKit.GroupOf(
            FrameKit.Row(L.T("settings.section.shortcuts"), null, ShortcutSlots.Build(binding, SetConflict), below))
            .WithMargin(new Thickness(0, 18, 0, 0)));
        if (_conflict is { Length: > 0 }) content.Children.Add(Widgets.ErrorBanner(_conflict).WithMargin(new Thickness(0, 10, 0, 0)));
        if (ShortcutCapture.Shared.Rejection is { Length: > 0 } rejection)
            content.Children.Add(Widgets.ErrorBanner(rejection).WithMargin(new Thickness(0, 10, 0, 0)));
        // As in Settings' shortcuts: a bare letter swallows that letter everywhere.
        if (binding.Current().Any(s => s.SwallowsPlainTyping))
            content.Children.Add(FrameKit.GroupNote(L.T("shortcuts.warning.noModifier"), "\uE7BA").WithMargin(new Thickness(0, 10, 0, 0)));

        var overlay = new Panel();
        overlay.Children.Add(new ScrollViewer
        {
            Content = content,
            MaxHeight = 620,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });
        overlay.Children.Add(FrameKit.CloseButton(() => MainWindowModel.Shared.Overlay = null));
        Content = FrameKit.ModalSurface(overlay, 14);
    }

    void SetConflict(string message)
    {
        _conflict = message;
        Build();
    }

    /// <summary>
    /// The example as spoken, and under it the transform's own rewrite once tried. Trying needs a
    /// session that may dictate, the same gate a transform from the keyboard passes.
    /// </summary>
    Control Example()
    {
        var stack = new StackPanel { Spacing = 8 };
        stack.Children.Add(new Border
        {
            Background = PageKit.Solid(0xF2F6F1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Child = PageKit.Text(_kind.Example(), 13, Frame.Ink, italic: true),
        });
        if (_result is { } rewrite)
            stack.Children.Add(new Border
            {
                Background = Frame.AccentTint,
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12),
                Child = PageKit.Text(rewrite, 13, Frame.AccentText),
            });
        if (_failure is { } failure)
            stack.Children.Add(PageKit.Text(failure, 12, Frame.Danger));
        if (_result is null && SessionStore.Shared.State.CanDictate)
            stack.Children.Add(FrameKit.Button(L.T("onboarding.stage.tryIt"), () => _ = TryAsync(),
                FrameKit.ButtonKind.Soft, compact: true, enabled: !_trying));
        return stack;
    }

    async Task TryAsync()
    {
        _trying = true;
        _failure = null;
        Build();
        try
        {
            var example = _kind.Example();
            var result = await ServerClient.Shared.TransformAsync(example, _kind);
            // An empty rewrite leaves the example as it was, as it would leave a selection.
            _result = TransformRules.Replacement(example, example, result) ?? example;
        }
        catch (Exception ex)
        {
            Log.Info("Transform", "Example try failed: " + ex.Message);
            _failure = DictationSession.TransformErrorMessage(ex);
        }
        _trying = false;
        Build();
    }
}
