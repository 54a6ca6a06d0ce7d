using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorneVik.Core;

/// One word-level edit: Length characters of the old text from Start are
/// replaced by Replacement, which sits at FixStart in the new text.
public sealed record TipEdit(int Start, int Length, string Replacement, int FixStart)
{
	public const int MaxWords = 4;
	public int FixEnd => FixStart + Replacement.Length;

	/// The one edit that turns the before text into the after text, or null
	/// when every old word survives into the new text, when nothing is removed,
	/// or when more than MaxWords words change on either side
	/// (MacGuidedStep.swift's TipEdit.between).
	public static TipEdit Between(string before, string after)
	{
		var old = Tokens(before); var replacement = Tokens(after);
		var pool = replacement.Select(t => t.word).ToList();
		var oldWordLost = false;
		foreach (var token in old)
		{
			// Multiset match: each new word may absorb only one old copy, so a repeated word that
			// appears fewer times in the new text marks a change.
			if (pool.IndexOf(token.word) is var index and >= 0) pool.RemoveAt(index);
			else oldWordLost = true;
		}
		// Null when every old word survives, so pure insertions and reorderings produce no edit.
		if (!oldWordLost) return null;
		int p = 0;
		while (p < old.Count && p < replacement.Count && old[p].word == replacement[p].word) p++;
		int s = 0;
		// The suffix is bounded by what the prefix left, so the two never overlap.
		while (s < old.Count - p && s < replacement.Count - p
			&& old[^(s + 1)].word == replacement[^(s + 1)].word) s++;
		int removed = old.Count - p - s, added = replacement.Count - p - s;
		if (removed == 0 || removed > MaxWords || added > MaxWords) return null;
		int start = old[p].start;
		int end = old[p + removed - 1].end, left, right;
		if (added > 0) { left = replacement[p].start; right = replacement[p + added - 1].end; }
		else
		{
			// With nothing added, the replacement is empty and sits right after the last kept
			// prefix word, or at the first word when the prefix is empty.
			int caret = p > 0 ? replacement[p - 1].end : replacement.Count > 0 ? replacement[0].start : 0;
			left = right = caret;
		}
		// E.g. "the red cat" to "the blue cat": Start 4, Length 3, Replacement "blue", FixStart 4.
		return new TipEdit(start, end - start, after[left..right], left);
	}

	public static List<(int start, int end, string word)> Tokens(string text)
	{
		var tokens = new List<(int start, int end, string word)>();
		foreach (Match match in Regex.Matches(text, @"\S+"))
		{
			int start = match.Index, end = match.Index + match.Length;
			while (start < end && char.IsPunctuation(text[start])) start++;
			while (end > start && char.IsPunctuation(text[end - 1])) end--;
			if (end > start) tokens.Add((start, end, text[start..end].ToLowerInvariant()));
		}
		return tokens;
	}
}
