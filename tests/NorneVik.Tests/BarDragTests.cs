using Avalonia;
using NorneVik.Core;
using Xunit;

namespace NorneVik.Tests;

/// <summary>The rules of carrying the bar to another place.</summary>
public class BarDragTests
{
    [Fact]
    public void ACarryTargetsTheNearPlaceHoldsItALittleFartherAndLandsThere()
    {
        var places = new Dictionary<BarAnchor, Point>
        {
            [BarAnchor.Left] = new(170, 950), [BarAnchor.Center] = new(800, 950), [BarAnchor.Right] = new(1430, 950),
        };
        Assert.False(BarDrag.IsDrag(new(800, 950), new(802, 952)));
        Assert.True(BarDrag.IsDrag(new(800, 950), new(800, 954)));

        // Off every place: nothing targeted, every place fully lit, and released there it goes back.
        Assert.Null(BarDrag.Target(new(500, 700), places, 60, null));
        Assert.All(BarDrag.Lights(null, 60).Values, l => Assert.Equal(new BarDrag.Light(60, 1), l));
        Assert.IsType<BarDrag.Ending.Back>(BarDrag.EndingFor(null, BarAnchor.Center, false));

        // 65 away: not yet taken afresh, but held once it is the target; the others dim to half.
        Assert.Null(BarDrag.Target(new(1365, 950), places, 60, null));
        var right = BarDrag.Target(new(1380, 950), places, 60, null);
        Assert.Equal(BarAnchor.Right, right);
        Assert.Equal(BarAnchor.Right, BarDrag.Target(new(1365, 950), places, 60, right));
        var lights = BarDrag.Lights(right, 60);
        Assert.Equal(new BarDrag.Light(70, 1), lights[BarAnchor.Right]);
        Assert.Equal(new BarDrag.Light(60, 0.5), lights[BarAnchor.Left]);

        // Released on it, it lands and that place alone stays lit; on home it stays; a cancel goes back.
        Assert.Equal(new BarDrag.Ending.Land(BarAnchor.Right), BarDrag.EndingFor(right, BarAnchor.Center, false));
        Assert.Equal(new BarDrag.Light(60, 0), BarDrag.Lights(right, 60, BarAnchor.Right)[BarAnchor.Center]);
        Assert.IsType<BarDrag.Ending.Stay>(BarDrag.EndingFor(BarAnchor.Center, BarAnchor.Center, false));
        Assert.IsType<BarDrag.Ending.Back>(BarDrag.EndingFor(right, BarAnchor.Center, true));
    }
}
