namespace NorneVik.Core;

/// <summary>
/// Measurements and animation curves for the style-tag chip inside the capsule.
/// </summary>
public static class StyleTagCollapse {
	/// <summary>The chip's height, points.</summary>
	public const double ChipHeight = 24;
	/// <summary>How far along the capsule the chip starts, points — the capsule's own leading inset.</summary>
	public const double CapsulePadding = 16;

	/// <summary>
	/// How far the chip is pulled in against its neighbour, points.
	/// </summary>
	public static double PullIn => 11;

	/// <summary>
	/// The width the chip takes in the capsule's row, with its gap and less its pull-in.
	/// </summary>
	/// 
	/// <param name="shown">Whether the chip is shown.</param>
	/// <param name="chipWidth">The chip's own width, points.</param>
	/// <param name="endCaps">Whether the glass has an end cap on each side.</param>
	public static double Share(bool shown, double chipWidth, bool endCaps) =>
		shown ? chipWidth + CapsuleRow.Gap(endCaps) - CapsuleRow.ChipPullIn(endCaps) : 0;

	/// <summary>
	/// The shape width over the collapse's span, one sample per frame at 60fps, never below `floor`.
	/// </summary>
	public static double[] ShapeWidths(double from, double to, double floor = SurfaceMetrics.RecordingMinWidth, double seconds = 0.6) {
		// Both ends are raised to the floor, so a collapse from 120 to 200 with the default floor
		// runs from 160.
		var lower = Math.Max(from, floor);
		var upper = Math.Max(to, floor);
		return [.. Frames(seconds).Select(t => lower + (upper - lower) * SurfaceTrace.Progress(SurfaceMetrics.Move.Glide, t))];
	}

	/// <summary>The content width over the same span, following the chip's progress.</summary>
	public static double[] ContentWidths(double from, double to, double seconds = 0.6) =>
		[.. Frames(seconds).Select(t => from + (to - from) * ChipProgress(t))];

	/// <summary>The shape and the chip share one spring, so their progress is the same curve.</summary>
	public static double ChipProgress(double t) => SurfaceMetrics.GlideProgress(t);

	private static IEnumerable<double> Frames(double seconds) {
		// With the default 0.6 seconds this yields 37 samples, from 0 to 0.6 inclusive; the
		// epsilon keeps 36 from flooring to 35.
		for (var i = 0; i <= (int)Math.Floor(seconds * 60 + 1e-9); i++)
			yield return i / 60.0;
	}
}

/// <summary>
/// Lays out the capsule's items left to right: the end caps, the chip, the waveform and the countdown.
/// </summary>
public static class CapsuleRow {
	/// <summary>The spacing between the row's items.</summary>
	public static double Gap(bool endCaps) => endCaps ? SurfaceMetrics.EndCapGap : SurfaceMetrics.CapsuleItemGap;

	/// <summary>The chip's pull-in against its neighbour — none when the capsule has end caps.</summary>
	public static double ChipPullIn(bool endCaps) => endCaps ? 0 : StyleTagCollapse.PullIn;

	/// <summary>The capsule's items, left to right — their `X` ranges — and the row's total width.</summary>
	/// 
	/// <param name="endCaps">Whether the glass has an end cap on each side.</param>
	/// <param name="chipWidth">The chip's measured width, or null when the glass has none.</param>
	/// <param name="wave">The waveform's width.</param>
	/// <param name="fraction">The chip's progress — 0 for closed, 1 for open.</param>
	/// <param name="countdown">The countdown's width, or null when there is none.</param>
	public static (List<(CapsuleItem Item, double Left, double Right)> Frames, double Width) Frames(
		bool endCaps, double? chipWidth, double wave, double fraction = 1, double? countdown = null) {
		var pad = Gap(endCaps);
		var f = Math.Clamp(fraction, 0, 1);
		var items = new List<(CapsuleItem, double, double)>();
		// Without end caps the row starts after the capsule's 16-point leading inset and ends with
		// a matching 16 points.
		var x = endCaps ? 0.0 : StyleTagCollapse.CapsulePadding;
		void Put(CapsuleItem item, double width) {
			items.Add((item, x, x + width));
			x += width;
		}
		if (endCaps) {
			Put(CapsuleItem.Cancel, SurfaceMetrics.EndCapSize);
			x += pad;
		}
		if (chipWidth is { } cw) {
			// The chip and its trailing gap grow with its progress.
			x -= ChipPullIn(endCaps) * f;
			Put(CapsuleItem.Chip, cw * f);
			x += pad * f;
		}
		Put(CapsuleItem.Wave, wave);
		// The countdown gets a full gap before it, never scaled by the chip's progress.
		if (countdown is { } countdownWidth) {
			x += pad;
			Put(CapsuleItem.Countdown, countdownWidth);
		}
		if (endCaps) {
			x += pad;
			Put(CapsuleItem.Confirm, SurfaceMetrics.EndCapSize);
		}
		x += endCaps ? 0 : StyleTagCollapse.CapsulePadding;
		return (items, x);
	}
}
