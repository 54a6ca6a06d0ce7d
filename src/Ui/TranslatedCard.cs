using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>
/// The pill's card for a takeaway read back the other way: the translation, what was said, the
/// phrase to try next, with the dwell's ring and the close beside the title. Like the coach's
/// card it only closes when asked to; any press on it holds it for reading.
/// </summary>
public sealed class TranslatedCard : Border
{
    readonly PillState _state;

    public TranslatedCard(PillState state)
    {
        _state = state;
        Width = PillMetrics.TipWidth;
        Padding = new Thickness(PillMetrics.CardPadding, 16);
        CornerRadius = new CornerRadius(PillMetrics.CardCorner);
        HorizontalAlignment = HorizontalAlignment.Center;
        Restyle();
        Build();
        _state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(PillState.Phase)) Build();
        };
        // Reading engages the card: its dwell stops counting down.
        PointerPressed += (_, _) => _state.OnTipEngaged?.Invoke();
    }

    /// <summary>Theme change: the ground and the lift follow the theme.</summary>
    public void Restyle()
    {
        Background = PillBrushes.CardGround;
        BoxShadow = PillMaterial.Card;
    }

    void Build()
    {
        // Outside its phase the card keeps what it showed, as it leaves.
        if (_state.Phase.Card is not { } card) return;
        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        top.Children.Add(TranslateViews.Header(FindingsStack.Metrics.Pill));
        top.Children.Add(TipCard.CardRing(_state));
        var close = FrameKit.CloseButton(() => _state.OnDismissTip?.Invoke());
        close.Margin = new Thickness(0);
        close.VerticalAlignment = VerticalAlignment.Center;
        close.Focusable = false;
        close[Grid.ColumnProperty] = 2;
        ToolTip.SetTip(close, L.T("pill.tip.dismiss.help"));
        top.Children.Add(close);
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(top);
        body.Children.Add(TranslateViews.Body(card, FindingsStack.Metrics.Pill, _state.SaidInEnglish,
            () => _state.OnSeeTranslation?.Invoke(card.EntryId), PillMetrics.TipColumnWidth));
        Child = body;
    }
}
