using Avalonia;

namespace NorneVik.Core;

/// <summary>Maps a surface, its tint, and its content to the one window that wears them.</summary>
public static class SurfaceLayout {
	/// <summary>The item root's frame, in window coordinates.</summary>
	public static Rect Frame(Size size, Point anchor) =>
		new(anchor.X - size.Width / 2, anchor.Y - size.Height, size.Width, size.Height);

	private readonly record struct Glass(
		SurfaceItem Item,
		Size Size,
		SurfaceTint Tint,
		SurfaceContent Content,
		bool Clickable,
		double? Inset = null);

	/// <summary>
	/// The window that wears a surface: its tint, its content, and the regions that answer a click.
	/// </summary>
	public static SurfaceSpec Spec(SurfaceState state, Point anchor = default) {
		var circles = Array.Empty<SurfaceItem>();
		Glass glass;
		switch (state.Kind) {
			case SurfaceKind.Hidden:
				// A hidden surface has a zero size and is not clickable, so its spec has no glass
				// region and no circles.
				glass = new Glass(SurfaceItem.Bar, new Size(), SurfaceTint.None, SurfaceContent.None, false);
				break;
			case SurfaceKind.Rest:
			case SurfaceKind.Wake:
			case SurfaceKind.Open:
				var stage = state.Kind switch {
					SurfaceKind.Wake => BarStage.Wake(state.Value),
					SurfaceKind.Open => BarStage.Open,
					_ => BarStage.Rest,
				};
				glass = new Glass(
					SurfaceItem.Bar, FloatBar.ShapeSize(stage), stage.IsOpen ? SurfaceTint.BarOpen : SurfaceTint.Bar,
					SurfaceContent.BarRow, true);
				break;
			case SurfaceKind.Recording: {
				circles = SurfaceItems.Circles;
				glass = new Glass(
					SurfaceItem.Capsule, new Size(System.Math.Max(state.Value, SurfaceMetrics.RecordingMinWidth), SurfaceMetrics.RecordingHeight),
					SurfaceTint.Glass, SurfaceContent.Recording, true);
				break;
			}
			case SurfaceKind.Message: {
				var message = state.Message.GetValueOrDefault();
				// Only the circles whose controls this message carries.
				circles = SurfaceItems.Circles.Where(c =>
					(message.Controls & SurfaceItems.Control(c)!.Value) != 0).ToArray();
				// A message answers clicks when it can be dismissed, has an action, end caps, or keeps its
				// satellites.
				glass = new Glass(
					SurfaceItem.Message, message.Size, SurfaceTint.Glass, SurfaceContent.Message,
					message.Dismissible || message.ActionWidth > 0 || message.EndCaps || message.KeepsSatellites);
				break;
			}
			case SurfaceKind.Status: {
				var status = state.Status.GetValueOrDefault();
				// Rest, wake and the word look keep a 14-point inset, while the open look sets
				// none and leaves the inset null.
				glass = state.Look.Kind switch {
					LookKind.Rest => new Glass(
						SurfaceItem.StatusPill, FloatBar.ShapeSize(BarStage.Rest, status), SurfaceTint.Glass,
						SurfaceContent.StatusRow, true, SurfaceMetrics.StatusInset),
					LookKind.Wake => new Glass(
						SurfaceItem.StatusPill, FloatBar.ShapeSize(BarStage.Wake(state.Look.T), status), SurfaceTint.Glass,
						SurfaceContent.StatusRow, true, SurfaceMetrics.StatusInset),
					LookKind.Open => new Glass(
						SurfaceItem.StatusPill, FloatBar.ShapeSize(BarStage.Open, status), SurfaceTint.Glass,
						SurfaceContent.StatusRow, true),
					_ => new Glass(
						SurfaceItem.StatusPill,
						state.Look.Pointed && status.Closable
							? FloatBar.StatusCloseSize(status)
							: FloatBar.StatusRestSize(status),
						SurfaceTint.Glass, SurfaceContent.StatusWord, status.Closable, SurfaceMetrics.StatusInset),
				};
				break;
			}
			case SurfaceKind.AllClear:
				glass = new Glass(SurfaceItem.Tick, new Size(SurfaceMetrics.TickSize, SurfaceMetrics.TickSize), SurfaceTint.Coin, SurfaceContent.Tick, false);
				break;
			default: {
				// The celebration's width is its value plus 31 and 13 points of fixed space,
				// capped at 560; a value of 100 gives 144.
				var width = 31 + state.Value + 13;
				glass = new Glass(
					SurfaceItem.Celebration, new Size(System.Math.Min(width, SurfaceMetrics.CelebrationMaxWidth), SurfaceMetrics.CelebrationHeight),
					SurfaceTint.Celebrate, SurfaceContent.Celebration, true, SurfaceMetrics.CelebrationLeading);
				break;
			}
		}
		// Place always returns the glass's frame among its frames, so the lookup below finds it;
		// the default empty rect only shows if it did not.
		var (frames, paints) = Place(circles, glass.Item, glass.Size, anchor);
		var frame = frames.GetValueOrDefault(glass.Item);
		var regions = new List<Rect>();
		if (glass.Clickable)
			regions.Add(frame);
		foreach (var circle in SurfaceItems.Circles)
			if (frames.TryGetValue(circle, out var satellite))
				regions.Add(satellite);
		return new SurfaceSpec(
			glass.Size, System.Math.Min(glass.Size.Width, glass.Size.Height) / 2, glass.Tint, glass.Content,
			frame, regions, glass.Size.Height, glass.Inset, frame.Center.X - anchor.X, frames, paints);
	}

	/// <summary>How far a card must sit below the glass.</summary>
	/// 
	/// <param name="spec">The surface's spec — carrying the glass's clearance.</param>
	/// <param name="bottomInset">The cursor's breathing room below the glass.</param>
	public static double CardInset(SurfaceSpec spec, double bottomInset = SurfaceMetrics.BottomInset) =>
		bottomInset + spec.Clearance + SurfaceMetrics.Gap;

	/// <summary>
	/// Where each row item's frame sits, given where the row's anchor should go.
	/// </summary>
	/// 
	/// <remarks>
	/// Items are laid out left to right, eight points apart, and the row is shifted so the anchor's centre
	/// lands on <paramref name="anchorX"/>.
	/// </remarks>
	/// 
	/// <param name="row">The items, their size, and which one anchors the row.</param>
	/// 
	/// <param name="anchorX">Where the anchor's centre should land, in window coordinates.</param>
	/// 
	/// <param name="baseline">The row's bottom edge.</param>
	public static IReadOnlyDictionary<SurfaceItem, Rect> Layout(SurfaceRow row, double anchorX, double baseline) {
		var x = new Dictionary<SurfaceItem, double>();
		var next = 0.0;
		foreach (var item in row.Items) {
			x[item] = next;
			// Each item advances the cursor by its width plus an 8-point gap; an item with no size
			// takes up only the gap.
			next += (row.Sizes.TryGetValue(item, out var size) ? size.Width : 0) + SurfaceMetrics.SatelliteGap;
		}
		var width = row.Sizes.TryGetValue(row.Anchor, out var anchorSize) ? anchorSize.Width : 0;
		var left = anchorX - width / 2;
		var anchorAt = x.TryGetValue(row.Anchor, out var at) ? at : 0;
		var frames = new Dictionary<SurfaceItem, Rect>();
		foreach (var item in row.Items) {
			var size = row.Sizes.TryGetValue(item, out var s) ? s : new Size();
			// Every item keeps its offset from the anchor, so with circles of 34 the mic sits 84
			// points left of a 160 capsule's left edge.
			var left2 = item == row.Anchor ? left : left + (x[item] - anchorAt);
			frames[item] = new Rect(left2, baseline - size.Height, size.Width, size.Height);
		}
		return frames;
	}

	/// <summary>The recording pair's row: both circles, then the capsule that anchors it.</summary>
	public static SurfaceRow RecordingRow(double width = SurfaceMetrics.RecordingMinWidth) {
		var circle = new Size(SurfaceMetrics.SatelliteSize, SurfaceMetrics.SatelliteSize);
		return new SurfaceRow([SurfaceItem.Mic, SurfaceItem.Translate, SurfaceItem.Capsule], SurfaceItem.Capsule,
			new Dictionary<SurfaceItem, Size> {
				[SurfaceItem.Mic] = circle,
				[SurfaceItem.Translate] = circle,
				[SurfaceItem.Capsule] = new Size(System.Math.Max(width, SurfaceMetrics.RecordingMinWidth), SurfaceMetrics.RecordingHeight),
			});
	}

	/// <summary>Places the circles beside the glass.</summary>
	/// 
	/// <remarks>
	/// The row is laid out twice: once with every circle, once with only the surface's own. The frames are
	/// the second layout; the paints are each circle's frame from the second layout, falling back to the
	/// first for a circle the surface does not show.
	/// </remarks>
	private static (IReadOnlyDictionary<SurfaceItem, Rect> Frames, IReadOnlyDictionary<SurfaceItem, Rect> Paints) Place(
		IReadOnlyList<SurfaceItem> circles, SurfaceItem glass, Size size, Point anchor) {
		var circle = new Size(SurfaceMetrics.SatelliteSize, SurfaceMetrics.SatelliteSize);
		var sizes = new Dictionary<SurfaceItem, Size> { [SurfaceItem.Mic] = circle, [SurfaceItem.Translate] = circle, [glass] = size };
		// The recording row's layout, so a circle keeps its place whatever glass sits beside it.
		var home = Layout(RecordingRow(), anchor.X, anchor.Y);
		// Anchored on the capsule, or else on the first circle at that circle's home position.
		IReadOnlyDictionary<SurfaceItem, Rect> Arrange(IReadOnlyList<SurfaceItem> items) {
			// The capsule anchors the recording row itself; any other glass is pinned to its first
			// shown circle, or to itself when none is shown.
			var anchorItem = glass == SurfaceItem.Capsule ? glass
				: items.FirstOrDefault(o => SurfaceItems.IsCircle(o), glass);
			// A circle anchor lands on its centre in the recording row, so the circle does not
			// jump when the glass beside it changes.
			var homeX = SurfaceItems.IsCircle(anchorItem) && home.TryGetValue(anchorItem, out var rect)
				? rect.Center.X : anchor.X;
			return Layout(new SurfaceRow(items, anchorItem, sizes), homeX, anchor.Y);
		}
		// Laying out every circle gives each one a position even when this surface hides it, so it
		// can still be painted in place.
		var anchored = Arrange([.. SurfaceItems.Circles, glass]);
		var glassAnchored = Arrange([.. circles, glass]);
		var frames = new Dictionary<SurfaceItem, Rect>();
		foreach (var item in SurfaceItems.Circles)
			frames[item] = glassAnchored.TryGetValue(item, out var rect) ? rect : anchored[item];
		// The frames hold only the shown circles and the glass, while the paints always hold both
		// circles.
		return (glassAnchored, frames);
	}

	/// <summary>
	/// The centre of the control a tooltip points at, in window coordinates; null when the surface has no
	/// such control.
	/// </summary>
	public static double? TooltipCenterX(MessageControls control, SurfaceSpec spec) => control switch {
		MessageControls.Mic => spec.Frames.TryGetValue(SurfaceItem.Mic, out var mic) ? mic.Center.X : null,
		MessageControls.Translate => spec.Frames.TryGetValue(SurfaceItem.Translate, out var translate) ? translate.Center.X : null,
		MessageControls.Cancel => EndCapRects(spec.Frame).Cancel.Center.X,
		MessageControls.Confirm => EndCapRects(spec.Frame).Confirm.Center.X,
		_ => null,
	};

	/// <summary>The two end caps' frames, given where the capsule is: cancel's on the left, confirm's on the right.</summary>
	public static (Rect Cancel, Rect Confirm) EndCapRects(Rect capsule) {
		var cap = SurfaceMetrics.EndCapSize;
		var inset = SurfaceMetrics.EndCapInset;
		// Both caps are 34-point squares aligned to the capsule's bottom and flush with its left
		// and right edges.
		var top = capsule.Bottom - cap + 0;
		return (new Rect(capsule.X + inset, top, cap, cap),
			new Rect(capsule.Right - inset - cap, top, cap, cap));
	}

	/// <summary>
	/// The union of the given rectangles; an empty rectangle when there are none.
	/// </summary>
	public static Rect Union(IEnumerable<Rect> rects) {
		Rect? union = null;
		foreach (var r in rects)
			union = union?.Union(r) ?? r;
		return union ?? new Rect();
	}
}
