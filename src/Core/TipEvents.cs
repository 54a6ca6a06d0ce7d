using System;

namespace NorneVik.Core;

public static class TipEvents
{
	/// Set by whoever shows tips; the core never reaches for a UI type.
	public static Action<TipEvent> Sink { get; set; }
	/// <summary>
	/// With no sink set, events are silently dropped.
	/// </summary>
	public static void Emit(TipEvent e) => Sink?.Invoke(e);
}
