using System;
using System.Linq;

// What the tips explain, where each is explained, and what must never
// happen while one waits. Mirrors Mac's ProTip.swift.

namespace NorneVik.Core;

/// A destination in the bar — the tip points at it.
public enum ProTipAnchor
{
	None, Settings, Bar, BarFeatures, BarTransforms, BarAccount,
	PillTranslateButton, PillCapsule, BarTranslate, BarPaste, BarResting, Translate
}

/// One explanation, in an order it earns. Adding a variant means deciding
/// where it lives (Anchor) and what producing it must never break.
public enum ProTipId
{
	/// Both the saved one and the detected one reach the system before the
	/// word is typed. The count, the order, and the rule that the saved
	/// choice wins (MacSystemKeyboardHints.cs).
	MixedLanguage,
	/// The second meaning is one step away — and on the dictionary sheets
	/// the arrow is what opens it.
	LongHold,
	/// Just a click — needs the arrow, so it follows LongHold.
	ClickToOpen,
	/// An action on any selection, anywhere — and the one novelty that a
	/// guided session has to surface, since its own finale never shows the
	/// bar at all.
	TransformsAfterSelection,
	/// Everything above without touching anything — the answer to
	/// "practice"/"learn" anxiety.
	BarHandsFree,
	/// Copy anywhere, paste into the app — the round trip, taught once.
	PasteFromBar,
	/// Translate on select: the one-dialog path, where the mouse lives.
	TranslateOnBar,
	/// The three things living on the bar itself — their landmarks.
	BarItself,
	/// The three the bar shows by default, one at a time — overridable in
	/// Settings → Bar.
	TransformPolish, TransformPrompt, TransformNativize
}

public static class ProTipIds
{
	/// <summary>
	/// Wire names are persisted or exchanged as strings, so renaming a case must not change its
	/// string. Any unlisted case maps to "transformNativize".
	/// </summary>
	public static string Wire(this ProTipId id) => id switch
	{
		ProTipId.MixedLanguage => "mixedLanguage",
		ProTipId.LongHold => "longHold",
		ProTipId.ClickToOpen => "clickToOpen",
		ProTipId.TransformsAfterSelection => "transformsAfterSelection",
		ProTipId.BarHandsFree => "barHandsFree",
		ProTipId.PasteFromBar => "pasteFromBar",
		ProTipId.TranslateOnBar => "translateOnBar",
		ProTipId.BarItself => "barItself",
		ProTipId.TransformPolish => "transformPolish",
		ProTipId.TransformPrompt => "transformPrompt",
		_ => "transformNativize",
	};

	/// Every case, in producer order.
	public static readonly ProTipId[] All = Enum.GetValues<ProTipId>();

	/// <summary>
	/// A null or unknown string gives null rather than a default tip.
	/// </summary>
	public static ProTipId? Parse(string raw) =>
		raw is null ? null : All.Cast<ProTipId?>().FirstOrDefault(id => id.Value.Wire() == raw);
}

/// The landmark a tip means when its own text speaks of "the bar" — whichever
/// of its things sits on screen.
public static class ProTipAnchors
{
	/// Whether the anchor is one of the bar's own things.
	public static bool IsOnBar(this ProTipAnchor anchor) =>
		anchor is ProTipAnchor.Bar or ProTipAnchor.BarFeatures
			or ProTipAnchor.BarTransforms or ProTipAnchor.BarAccount;
}
