using System;

namespace NorneVik.Core;

/// The tip's time left to be read. Pure, on the caller's clock — the next
/// timer deadline belongs to whoever owns it (MacOverlayPanel.swift's
/// TipCountdown).
public partial struct TipCountdown : IEquatable<TipCountdown>
{
	/// How long after a release before the countdown runs again.
	public const double ResumeDelay = 2.0;
	/// A reading of its own, in seconds.
	public const double AfterReadSeconds = 4.0;

	public double Total { get; }
	public double Left { get; private set; }
	/// When it began running, or null while it's held.
	public double? RunningSince { get; private set; }
	public bool Held { get; private set; }
	public double? ResumeAt { get; private set; }

	public TipCountdown(double total, double now, double? left = null)
	{
		Total = total;
		// Left is clamped into 0..total; a negative total leaves Left at 0.
		Left = Math.Min(total, Math.Max(0, left ?? total));
		RunningSince = now;
		Held = false;
		ResumeAt = null;
	}

	public readonly double Remaining(double now) =>
		RunningSince is { } since ? Math.Max(0, Left - (now - since)) : Left;
	/// <summary>Counting down now: neither held nor waiting to resume.</summary>
	public readonly bool IsRunning => RunningSince is not null;
	public readonly double Fraction(double now) => Total > 0 ? Remaining(now) / Total : 0;
	/// <summary>
	/// A held or not-yet-resumed countdown never expires, even at zero left.
	/// </summary>
	public readonly bool Expired(double now) => IsRunning && Remaining(now) <= 0;

	public void Hold(double now)
	{
		Left = Remaining(now);
		RunningSince = null;
		ResumeAt = null;
		Held = true;
	}

	public void Release(double now)
	{
		if (!Held) return;
		Held = false;
		// The countdown stays stopped until Advance is called at or after now + 2 seconds.
		ResumeAt = now + ResumeDelay;
	}

	public void Advance(double now)
	{
		if (ResumeAt is not { } resume || Held || now < resume) return;
		ResumeAt = null;
		// Running resumes from the scheduled moment, not the call time, so a late Advance still
		// counts the gap.
		RunningSince = resume;
	}

	public readonly double? NextEvent(double now)
	{
		if (Held) return null;
		if (ResumeAt is { } resume) return resume;
		// The deadline is the moment Left runs out, e.g. since 10 with Left 4 gives 14.
		return RunningSince is { } since ? since + Left : null;
	}

	public readonly bool Equals(TipCountdown other) =>
		Total == other.Total && Left == other.Left && RunningSince == other.RunningSince
			&& Held == other.Held && ResumeAt == other.ResumeAt;
	public override readonly bool Equals(object obj) => obj is TipCountdown other && Equals(other);
	public override readonly int GetHashCode() => HashCode.Combine(Total, Left, RunningSince, Held, ResumeAt);
}
