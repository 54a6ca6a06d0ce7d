using Avalonia;
using Avalonia.Media;

namespace NorneVik.Core;

/// <summary>
/// Decides when a status row's window has reached its rest size and may take its measured width.
/// </summary>
public static class StatusRowArming {
	/// <summary>How far a rest-size window is allowed to read short of the bar's own width before arming.</summary>
	public const double MismatchTolerance = 8;

	/// <summary>
	/// Whether the status row's window has armed: once armed it stays armed, and it arms when its width is
	/// within half a point of the rest size or its look is open.
	/// </summary>
	public static bool Armed(bool was, StatusLook look, double width, double rest) =>
		was || width <= rest + 0.5 || look.Kind == LookKind.Open;

	/// <summary>The status pill's content width — clamped below by its rest size, and above by its bar.</summary>
	public static double ContentWidth(bool armed, BarStatus status, double width) {
		// Before arming, the content holds the rest width whatever the window reads; after it, the
		// width is clamped between rest and open.
		var floor = FloatBar.StatusRestSize(status).Width;
		return armed
			? Math.Min(Math.Max(width, floor), FloatBar.OpenWidthFor(status)) : floor;
	}

	/// <summary>The morph's progress, in [0, 1], from the window's own width.</summary>
	public static double Progress(double width, double rest, double open) =>
		open > rest ? Math.Min(1, Math.Max(0, (width - rest) / (open - rest))) : 1;
}

/// <summary>
/// Which tint each surface wears while it is on screen.
/// </summary>
public enum SurfaceTint { None, Bar, BarOpen, Glass, Coin, Celebrate }

/// <summary>Follows a window's size as it animates between surfaces, and whether its status row has armed.</summary>
public sealed class SurfaceTrace {
	/// <summary>The surface the window is on now.</summary>
	public SurfaceState Surface { get; private set; }
	/// <summary>
	/// What the window knows about the surface it is holding: its content and its words.
	/// </summary>
	public string Identity { get; private set; }
	/// <summary>The glass's current, animated size.</summary>
	public Size Size { get; private set; }
	/// <summary>
	/// Whether the status row's window has armed.
	/// </summary>
	public bool Armed { get; private set; }
	/// <summary>Time since the trace began, in seconds.</summary>
	public double T { get; private set; }

	private Size _from;
	private double _changedAt;
	private SurfaceMetrics.Move _move = SurfaceMetrics.Move.Glide;

	/// <summary>A window that has not animated yet, starting at the surface's own spec.</summary>
	public SurfaceTrace(SurfaceState surface, string identity) {
		Surface = surface;
		Identity = identity;
		Size = SurfaceLayout.Spec(surface).Size;
		_from = Size;
		// A new trace starts armed, since it begins already at its spec's size with nothing to
		// grow into.
		Armed = true;
	}

	/// <summary>
	/// A surface's identity — its content and its words.
	/// </summary>
	public static string IdentityOf(SurfaceState surface, string words) =>
		$"{SurfaceLayout.Spec(surface).Content}-{words}";

	/// <summary>
	/// Moves to another surface, starting the move from the current size.
	/// </summary>
	public void Set(SurfaceState next, string identity) {
		// The move is picked from the new and the previous surface, so it must be read before
		// Surface is replaced.
		_move = SurfaceMetrics.MoveTo(next, Surface);
		// A different surface re-arms; the same one keeps the arming its own growth earned.
		if (identity != Identity) Armed = false;
		Surface = next;
		Identity = identity;
		// The move starts from the current, possibly mid-animation size, so an interrupted move
		// carries on without a jump.
		_from = Size;
		_changedAt = T;
		Arm();
	}

	/// <summary>Advances by `seconds` at `fps`, following the move's own easing.</summary>
	public void Run(double seconds, double fps = 60) {
		var end = T + seconds;
		// The small epsilon stops floating-point drift from adding an extra tiny step at the end.
		while (T < end - 1e-9) {
			T = Math.Min(end, T + 1 / fps);
			// The target is read each step, so a surface whose spec changes takes effect mid-move.
			var target = SurfaceLayout.Spec(Surface).Size;
			var f = Progress(_move, T - _changedAt);
			Size = new Size(_from.Width + (target.Width - _from.Width) * f, _from.Height + (target.Height - _from.Height) * f);
			Arm();
		}
	}

	/// <summary>Arms the status row once its width has reached its rest size.</summary>
	private void Arm() {
		// Arming only applies while the status surface shows its row; other contents leave Armed
		// as it stood.
		if (Surface.Kind == SurfaceKind.Status && Surface.Status is { } status
			&& SurfaceLayout.Spec(Surface).Content == SurfaceContent.StatusRow)
			Armed = StatusRowArming.Armed(Armed, Surface.Look, Size.Width, FloatBar.StatusRestSize(status).Width);
	}

	/// <summary>How far the window's width reads past the status pill's content width; zero for any other surface.</summary>
	public double RestMismatch {
		get {
			if (!(Surface.Kind == SurfaceKind.Status && Surface.Status is { } status)
				|| SurfaceLayout.Spec(Surface).Content != SurfaceContent.StatusRow)
				return 0;
			return Size.Width - StatusRowArming.ContentWidth(Armed, status, Size.Width);
		}
	}

	/// <summary>
	/// The progress a move has made `t` seconds along it.
	/// </summary>
	public static double Progress(SurfaceMetrics.Move move, double t) {
		if (t <= 0) return 0;
		return move switch {
			SurfaceMetrics.Move.Glide => SurfaceMetrics.GlideProgress(t),
			SurfaceMetrics.Move.Drop => t >= SurfaceMetrics.DropDuration ? 1 : SurfaceMetrics.DropProgress(t),
			SurfaceMetrics.Move.Settle => SurfaceMetrics.SettleProgress(t),
			SurfaceMetrics.Move.Track => Math.Min(1, t / 0.06),
			_ => 1 - (1 - Math.Min(1, t / 0.08)) * (1 - Math.Min(1, t / 0.08)),
		};
	}

	/// <summary>How long a move takes, in seconds.</summary>
	public static double Duration(SurfaceMetrics.Move move) => move switch {
		SurfaceMetrics.Move.Glide => SurfaceMetrics.GlideDuration,
		SurfaceMetrics.Move.Drop => SurfaceMetrics.DropDuration,
		SurfaceMetrics.Move.Settle => SurfaceMetrics.SettleDuration,
		SurfaceMetrics.Move.Track => 0.06,
		_ => 0.08,
	};
}
