using Avalonia.Media;

namespace NorneVik.Ui;

/// <summary>What the status's × says it does — the same rule <see cref="PillState.CloseStatus"/> follows.</summary>
public static class PillStatus
{
    /// <summary>Coaching and rewriting close by dismissing the coaching; any other status by cancelling the takes in flight.</summary>
    public static string CloseHelp(PillState.PillPhase phase) =>
        phase.Kind is PillState.Kind.Coaching or PillState.Kind.Rewriting ? L.T("pill.tip.dismiss.help") : L.T("common.cancel");
}

/// <summary>The spotlight's shade over the rest of the screen while a bar place is being chosen.</summary>
public static class BarSpotlight
{
    /// <summary>Black at 35%: dim enough that the lit places stand out, light enough that the screen still reads.</summary>
    public static readonly Color Dim = Color.FromArgb(0x59, 0, 0, 0);
}
