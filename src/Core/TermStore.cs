namespace NorneVik.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using static NorneVik.L;

/// The signed-in user's own dictionary: the terms the server holds for them,
/// plus the forms they've decided not to keep. Held in memory and re-fetched
/// from the server — the server is the one authority.
public sealed class TermStore : Observable
{
	public static readonly TermStore Shared = new();

	TermStore() { }

	IReadOnlyList<DictionaryEntry> _entries = Array.Empty<DictionaryEntry>();
	IReadOnlyList<NotKeptForm> _notKept = Array.Empty<NotKeptForm>();
	bool _insights;

	public IReadOnlyList<DictionaryEntry> Entries
	{
		get => _entries;
		private set { _entries = value; Raise(nameof(Entries)); }
	}

	public IReadOnlyList<NotKeptForm> NotKept
	{
		get => _notKept;
		private set { _notKept = value; Raise(nameof(NotKept)); }
	}

	/// Whether a real dictionary is loaded — which is what "your dictionary" means.
	public bool Insights
	{
		get => _insights;
		private set => SetProperty(ref _insights, value, nameof(Insights));
	}

	/// Pinned for screenshots, so a refresh doesn't replace the fixture.
	bool _pinned;

	DictionaryEntry _freshlyLearned;

	/// A term that just passed, pending the star banner. Set here, read by the
	/// signed-in view — like the Mac's.
	public DictionaryEntry FreshlyLearned
	{
		get => _freshlyLearned;
		set { _freshlyLearned = value; Raise(nameof(FreshlyLearned)); }
	}

	const string SeenKey = "dictionary.seenLearned";

	/// Pure. The term that's newly learned this fetch — one that's now learned and
	/// which we haven't announced yet; nothing until there's a record of what's been
	/// seen, so an existing account doesn't raise every term at once.
	public static DictionaryEntry NewlyLearned(IReadOnlyList<DictionaryEntry> learned, IReadOnlyList<string> seen)
		=> seen is null ? null : learned.FirstOrDefault(e => !seen.Contains(e.Term));

	/// The raw terms with how each one reads (hear-these) and whether it's
	/// case-sensitive, for the text transforms.
	public IReadOnlyList<TermNormalizer.Entry> NormalizerEntries =>
		Entries.Select(e => new TermNormalizer.Entry(e.Term, e.HeardAsList, e.ListenOnly, !e.IsResting)).ToArray();

	/// Adopt a fixture list without talking to the server — for screenshots.
	public void AdoptFixture(IEnumerable<DictionaryEntry> fixture, IEnumerable<NotKeptForm> notKept = null,
		bool insights = false, DictionaryEntry freshlyLearned = null)
	{
		_pinned = true;
		Entries = fixture.ToArray();
		NotKept = notKept?.ToArray() ?? Array.Empty<NotKeptForm>();
		Insights = insights;
		FreshlyLearned = freshlyLearned;
	}

	/// Put the list back in step with the server. Signed-out, do nothing — a
	/// guest's category changes live in the local overrides instead.
	public async System.Threading.Tasks.Task RefreshAsync()
	{
		// A screenshot fixture stays in place until the process ends, since nothing here clears
		// the pin.
		if (!SessionStore.Shared.State.IsSignedIn || _pinned) return;
		try
		{
			var payload = await ServerClient.Shared.FetchTermsAsync();
			Entries = payload.Terms;
			NotKept = payload.NotKept ?? Array.Empty<NotKeptForm>();
			Insights = payload.Insights;
			AnnounceNewlyLearned();
		}
		catch (Exception ex)
		{
			Log.Error("Terms", "Couldn't fetch terms: " + ex.Message);
		}
	}

	void AnnounceNewlyLearned()
	{
		// Resting terms are left out, so one that only rests never raises the banner and never
		// enters the seen record.
		var learned = Entries.Where(e => e.IsLearned && !e.IsResting).ToList();
		var seen = Defaults.Standard.GetStringArray(SeenKey);
		// Only the first unseen term is announced; the rest go into the seen record below without
		// a banner of their own.
		if (NewlyLearned(learned, seen) is { } fresh) FreshlyLearned = fresh;
		// Writing the union even when nothing was seen before starts the record, so the next fetch
		// can announce. Terms are never dropped from it, so a term removed and learned again stays
		// quiet.
		Defaults.Standard.Set(SeenKey, (seen ?? Array.Empty<string>()).Union(learned.Select(e => e.Term)).ToArray());
	}

	// --------------------------------------------------------------------------
	// Adding — by hand, from the manager's box.

	public abstract record AddOutcome
	{
		public sealed record Added(DictionaryEntry Entry, bool CommonWord) : AddOutcome;
		public sealed record Refused(string Message) : AddOutcome;
	}

	public async System.Threading.Tasks.Task<AddOutcome> AddAsync(string raw)
	{
		// One home for the check, so the box warns as you type what Save would say anyway.
		var failed = PreCheck(raw, Entries.Select(e => e.Term));
		// Refusing here skips the server round trip; the server may still refuse with its own code
		// below.
		if (failed is not null) return new AddOutcome.Refused(failed);

		var added = default(ServerClient.AddedTerm);
		try { added = await ServerClient.Shared.AddTermAsync(raw); }
		catch (ServerException ex) { return new AddOutcome.Refused(Refusal(ex.Code, ex.Character, raw)); }
		catch (Exception ex)
		{
			Log.Error("Terms", "Couldn't add term: " + ex.Message);
			return new AddOutcome.Refused(T("dictionary.add.failed"));
		}
		// Any older entry with the same term is dropped first, so the list never holds that term
		// twice and the added one sits last.
		Entries = Entries.Where(e => e.Term != added.Term.Term).Append(added.Term).ToArray();
		FreshlyLearned = added.Term;
		return new AddOutcome.Added(added.Term, added.CommonWord);
	}

	/// Why a term can't be added before asking the server, or null when it can. Pure.
	public static string PreCheck(string term, IEnumerable<string> existing)
	{
		// Lengths count UTF-16 units, so "ab" passes and a single emoji of two units passes too.
		if (term.Length < 2) return T("dictionary.add.tooShort");
		if (term.Length > 64) return T("dictionary.add.tooLong");
		if (existing.Contains(term)) return T("dictionary.add.already");
		return null;
	}

	/// What the user hears back for a refusal from the server; for an unsupported
	/// character, a suggestion without it when that leaves something. Pure.
	public static string Refusal(string code, string character, string draft)
	{
		switch (code)
		{
			case "unsupported_character":
				if (string.IsNullOrEmpty(character)) return T("dictionary.add.unsupported.generic");
				// Falls through to the character-specific message below; every other case returns
				// from the switch.
				break;
			case "not_allowed":
				return T("dictionary.add.notAllowed");
			case "identifier":
				return T("dictionary.add.identifier");
			default:
				return T("dictionary.add.failed");
		}
		var message = T("dictionary.add.unsupported %@", character);
		// The character is swapped for a space and the words are rejoined with single spaces, e.g.
		// "a+b" with "+" gives "a b".
		var rest = string.Join(" ", draft.Replace(character, " ").Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
		// No suggestion when fewer than two characters remain or removing the character changed
		// nothing.
		if (rest.Length < 2 || rest == draft) return message;
		return message + " " + T("dictionary.add.try %@", rest);
	}

	// --------------------------------------------------------------------------
	// Changes — sent to the server; a failure puts the list back right. Nothing
	// falls back to writing locally.

	public async System.Threading.Tasks.Task SetCategoryAsync(string term, TermCategory category)
		=> await PatchAsync(term, new() { ["category"] = TermCategories.WireValue(category) });

	/// "Always use capitals" simply stops being one-way. The category's a different
	/// thing, asked separately.
	public async System.Threading.Tasks.Task AlwaysUseCapitalsAsync(string term)
		=> await PatchAsync(term, new() { ["listenOnly"] = false });

	public async System.Threading.Tasks.Task KeepAsync(string term)
		=> await PatchAsync(term, new() { ["keep"] = true });

	public async System.Threading.Tasks.Task<bool> RenameAsync(string term, string raw)
	{
		var value = raw.Trim();
		// An empty or unchanged name counts as done without asking the server, so it returns true.
		return value.Length == 0 || value == term || await PatchAsync(term, new() { ["rename"] = value });
	}

	async System.Threading.Tasks.Task<bool> PatchAsync(string term, Dictionary<string, object> changes)
	{
		try
		{
			var updated = await ServerClient.Shared.PatchTermAsync(term, changes);
			Entries = Entries.Select(e => e.Term == term ? updated : e).ToArray();
			// Keeps the pending banner pointing at the server's copy, including after a rename.
			if (FreshlyLearned?.Term == term) FreshlyLearned = updated;
			return true;
		}
		catch (Exception ex)
		{
			Log.Error("Terms", "Couldn't change term: " + ex.Message);
			// The list is only put back right by a fresh fetch; while signed out or pinned,
			// RefreshAsync does nothing and the list stays as it was.
			await RefreshAsync(); // put the list back right
			return false;
		}
	}

	public async System.Threading.Tasks.Task RemoveAsync(string term)
	{
		// Removed optimistically before the server answers; a failure restores it through a
		// re-fetch.
		Entries = Entries.Where(e => e.Term != term).ToArray();
		if (FreshlyLearned?.Term == term) FreshlyLearned = null;
		try { await ServerClient.Shared.DeleteTermAsync(term); }
		catch (Exception ex) { Log.Error("Terms", "Couldn't delete term: " + ex.Message); await RefreshAsync(); }
	}

	// --------------------------------------------------------------------------
	// Forms not kept. Saving one moves it onto the list.

	public async System.Threading.Tasks.Task<AddOutcome> AddNotKeptAsync(string form)
	{
		var outcome = await AddAsync(form);
		// Only a successful add drops the form; a refusal leaves it on the not-kept list.
		if (outcome is AddOutcome.Added) NotKept = NotKept.Where(f => f.Form != form).ToArray();
		return outcome;
	}
}
