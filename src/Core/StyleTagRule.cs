using System;
using System.Linq;

namespace NorneVik.Core
{
    /// <summary>
    /// When a style tag is announced: only with cleanup on, at a cursor that was read, for
    /// a known category, and only when its style differs from the one last shown. The
    /// category is given by the caller.
    /// </summary>
    public static class StyleTagRule
    {
        /// <summary>How long a tag stays visible, how long its collapse takes, and how long it is kept collapsing before it is gone.</summary>
        public static readonly TimeSpan Visible = TimeSpan.FromSeconds(2), Collapse = TimeSpan.FromSeconds(SurfaceMetrics.GlideDuration), DropAfter = TimeSpan.FromMilliseconds(500);

        public enum Stage { Shown, Collapsing, Gone }

        /// <summary><paramref name="lastShown"/> is the *wire value* last announced within this cursor position, to not repeat.</summary>
        public static (StyleTag Tag, string Shown)? Announce(bool cleanupOn, bool atCursor, StyleCategory? category, WritingStyles styles, string? lastShown)
        {
            if (!cleanupOn || !atCursor || category is not { } c) return null;
            var wire = styles.WireValue(c);
            // Compared by wire value, so one style announced once per cursor position is not
            // repeated.
            if (wire == lastShown) return null;
            return (StyleTag.For(c, styles[c]), wire);
        }

        /// <summary>
        /// Shown under 2 s, collapsing until 2.5 s, then gone; the 0.34 s animation fits within the
        /// 0.5 s window.
        /// </summary>
        public static Stage StageAt(TimeSpan sinceShown) => sinceShown < Visible ? Stage.Shown : sinceShown < Visible + DropAfter ? Stage.Collapsing : Stage.Gone;

        public static double CollapseProgress(double elapsed) => StyleTagCollapse.ChipProgress(elapsed);
    }
}
