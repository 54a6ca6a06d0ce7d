using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace NorneVik.Ui;

// Pro Tip 글라스 캡슐(높이 34pt, 반경 17pt). 배경 막대는 RestingBar 재사용.
internal sealed class ProTipCapsule : Control
{
    // 알약과 같은 상태 객체를 공유 — TranslateOn/Phase 변경을 구독.
    private readonly PillState _state;

    public ProTipCapsule(PillState state)
    {
        _state = state;
        Cursor = new Cursor(StandardCursorType.Hand);
        VerticalAlignment = VerticalAlignment.Bottom;
        _state.PropertyChanged += (_, e) =>
        {
            // Property changes may arrive off the UI thread, so redraws are posted to the
            // dispatcher rather than run inline.
            if (e.PropertyName == nameof(PillState.TranslateOn))
                Dispatcher.UIThread.Post(InvalidateVisual);
            // Phase가 바뀌면 크기도 갱신.
            if (e.PropertyName == nameof(PillState.Phase))
                Dispatcher.UIThread.Post(() => { InvalidateMeasure(); InvalidateVisual(); });
        };
        // Clicks outside the button are left unhandled so they reach controls underneath.
        PointerPressed += (_, e) =>
        {
            // 번역 anchor일 때 버튼 영역만 반응 — 캡슐 본체는 클릭 통과.
            if (!WithButton || !TranslateButtonRect.Contains(e.GetPosition(this))) return;
            _state.OnProTipAct?.Invoke();
            e.Handled = true;
        };
    }

    // 번역 카피 = 버튼+캡슐 횡결합, 일반/키 = 캡슐만.
    private bool WithButton =>
        _state.Phase.Pro?.Anchor == NorneVik.Core.ProTipAnchor.PillTranslateButton;
    // 34pt 번역 버튼 — Shapes()·Render()·클릭이 같은 영역을 쓴다.
    public Avalonia.Rect TranslateButtonRect => new Avalonia.Rect(0, 0, 34, 34);
    /// <summary>
    /// The capsule shifts right by 42 when the button is shown: 34 for the button plus an 8 gap, so
    /// the total width becomes 202 instead of 160.
    /// </summary>
    public Avalonia.Rect CapsuleRect => new Avalonia.Rect(WithButton ? 42 : 0, 0, 160, 34);

    protected override Avalonia.Size MeasureOverride(Avalonia.Size availableSize)
        => new Avalonia.Size(CapsuleRect.Right, 34);

    // 캡슐 비투명 영역(포인터 히트 정밀화용).
    public System.Collections.Generic.IEnumerable<(Avalonia.Rect, double)> Shapes()
    {
        // Hit shapes must match what Render draws, so the button is only included when WithButton
        // holds.
        if (WithButton) yield return (TranslateButtonRect, 34.0 / 2);
        yield return (CapsuleRect, CapsuleRect.Height / 2);
    }

    public override void Render(DrawingContext context)
    {
        if (WithButton)
            BottomSurfaceView.DrawTranslateCircle(context, TranslateButtonRect, _state.TranslateOn, true);
        var r = CapsuleRect;
        var rr = new RoundedRect(r, r.Height / 2);
        context.DrawRectangle(PillMaterial.GlassFill, null, rr, PillMaterial.Glass);
        context.DrawRectangle(null, PillMaterial.Hairline, rr);
        // 캡슐 중앙의 정적 RestingBar 막대 14개(70pt 폭).
        double step = PillMetrics.BarSlot, xb = r.Center.X - PillState.BarCount * step / 2, barW = PillMetrics.BarWidth, barH = 5.08;
        for (int i = 0; i < PillState.BarCount; i++)
        {
            // The corner radius of barW / 2 makes each bar a fully rounded pill.
            context.DrawRectangle(PillBrushes.RestingBar, null,
                new Rect(xb + barW / 2, r.Center.Y - barH / 2, barW, barH),
                barW / 2, barW / 2);
            xb += step;
        }
    }
}
