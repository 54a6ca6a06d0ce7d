using System.Collections.Generic;

namespace NorneVik.Core;

/// The list of first steps, shown until all three are done. A step is marked
/// the moment the user does it and stored unless the progress is pinned.
public sealed class GetStarted : Observable
{
	public enum Step { Dictate, OpenTip, HandsFree }

	public static readonly Step[] AllSteps =
		new[] { Step.Dictate, Step.OpenTip, Step.HandsFree };
	public static readonly GetStarted Shared = new();

	private bool _pinned;
	private readonly HashSet<Step> _done = new();
	/// <summary>
	/// Progress is restored from stored flags; a step with no stored flag counts as not done.
	/// </summary>
	private GetStarted()
	{
		foreach (Step s in AllSteps)
			if (Defaults.Standard.GetBool(Key(s)) == true) _done.Add(s);
	}

	/// Read-only view of which steps are done.
	public IReadOnlySet<Step> Done => _done;
	/// <summary>
	/// Done only ever holds members of AllSteps, so all three steps being done means complete.
	/// </summary>
	public bool IsComplete => _done.Count == AllSteps.Length;

	/// <summary>
	/// Part of the stored key, so changing a string loses progress already saved under it.
	/// </summary>
	public static string WireValue(Step step) => step switch
	{
		Step.Dictate   => "dictate",
		Step.OpenTip   => "openTip",
		_              => "handsFree",
	};

	private static string Key(Step step) => "getStarted." + WireValue(step);

	public static string Title(Step step) => step switch
	{
		Step.Dictate   => L.T("getStarted.dictate"),
		Step.OpenTip   => L.T("getStarted.openTip"),
		_              => L.T("getStarted.handsFree"),
	};

	/// Marks a step done; does nothing if it already is.
	public void Mark(Step step)
	{
		// The Add result makes repeat marks free: no store write and no change event.
		if (!_done.Add(step)) return;
		// A pinned fixture is still updated in memory, but it never reaches the stored defaults.
		if (!_pinned) Defaults.Standard.Set(Key(step), true);
		Raise(nameof(Done));
	}

	/// Marks the dictate step once any dictation has been saved.
	public void NoteTotals(HistoryStore.TotalsData totals)
	{
		if (totals.Dictations > 0) Mark(Step.Dictate);
	}

	/// Test-only: replace the progress with a deterministic state and pin it,
	/// so later marks are no longer stored.
	public void AdoptFixture(IEnumerable<Step> steps)
	{
		// Pinned before the set is filled, so no mark made after this call is stored.
		_pinned = true;
		_done.Clear();
		foreach (var s in steps) _done.Add(s);
		Raise(nameof(Done));
	}
}
