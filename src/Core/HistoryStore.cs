using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NorneVik.Core
{
    // Every dictation filed against the signed-in account, newest first, so
    // nothing a person has dictated is ever lost and none of it ends up in
    // someone else's history.
    //
    // Two things are kept on this device, neither of them ever uploaded:
    //
    //   - the raw spoken text, before cleanup or a voice appliance, so a
    //     bad run is always visible as a diff against the text that reached
    //     the page
    //   - the recording itself, so a dictation that found nobody home is
    //     retried in place instead of being dictated a second time.
    //
    // The files and the index live apart from the working state in
    // %LOCALAPPDATA%\NorneVik\accounts\<folder> — <folder> being the
    // server-issued account id hashed, so the on-disk name carries neither
    // the account's subject id nor any part of its email address — plus an
    // audio folder, so switching accounts swaps the whole history with it
    // and
    // removing an account leaves no trace.
    public sealed class HistoryStore : Observable
    {
        public static readonly HistoryStore Shared = new HistoryStore();

        // Recordings kept per account beyond the transcripts. Oldest are
        // pruned first.
        public const int AudioLimit = 20;

        // Entries kept per account. The cap only bounds disk — the totals
        // counter what has been dictated ever, so deleting an entry never
        // edits the past.
        public const int EntryLimit = 500;

        public ObservableCollection<Entry> Entries { get; } = new();
        public TotalsData Totals
        {
            get => _totals;
            private set => SetProperty(ref _totals, value);
        }
        private TotalsData _totals = new();

        public string? AccountId
        {
            get => _accountId;
            private set => SetProperty(ref _accountId, value);
        }
        private string? _accountId;

        public bool IsLoaded => AccountId is not null;

        private readonly string _root;
        private string? _accountDirectory;
        private string? AudioDirectory => _accountDirectory is null
            ? null : Path.Combine(_accountDirectory, "audio");
        private string? IndexFile => _accountDirectory is null
            ? null : Path.Combine(_accountDirectory, "history.json");
        private string? TotalsFile => _accountDirectory is null
            ? null : Path.Combine(_accountDirectory, "totals.json");
        private bool _fixture;

        private HistoryStore()
        {
            _root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorneVik");
        }

        // Switch to an account's history. Idempotent for the account already
        // loaded.
        public void Activate(string userId)
        {
            // _fixture is never reset, so once a fixture is adopted, account switching stays off
            // for the life of the process.
            if (_fixture) return; // Fixtures own the recordings — no account directory here.
            // Re-activating the loaded account keeps its entries in memory and skips another read
            // from disk.
            if (AccountId == userId) return;

            AccountId     = userId;
            _accountDirectory  = Path.Combine(_root, "accounts", FolderName(userId));
            Entries.Clear();
            Totals = new();
            Load();
        }

        public void Deactivate()
        {
            if (_fixture) return;
            if (AccountId is null) return;

            AccountId    = null;
            _accountDirectory = null;
            Entries.Clear();
            Totals = new();
        }

        private static string FolderName(string userId)
        {
            // This is a one-way hash of the UTF-8 id. The same id always maps to the same folder,
            // which Archive relies on too.
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(userId));
            // The first 16 hex characters are 8 of the 32 hash bytes, lowercased.
            return Convert.ToHexString(hash)[..16].ToLowerInvariant();
        }

        public static int WordCount(string text)
            => NorneVik.Core.WordCount.Words(text);

        // The newest entry that holds transcribed text — what the
        // restore-last-transcript hotkey pastes. A failed attempt has no text
        // yet, and a voiceless capture has none either, so skipping past both
        // keeps the hotkey a way back to the last transcript rather than going
        // dead behind a recording still in the air.
        public Entry? Latest => Entries.FirstOrDefault(e => !e.Failed && !e.IsNoSpeech);

        // Path to an entry's recording, or null when none was kept or this
        // history has no account behind it.
        public string? AudioPath(Entry entry)
        {
            if (!entry.HasAudio || AudioDirectory is not { } directory) return null;
            return Path.Combine(directory, $"{entry.Id}.wav");
        }

        // Files a dictation and returns its id, so its coaching can be
        // attached once the review lands. Does nothing when no account is
        // signed in.
        // `keepAudio` is decided once, by the caller, at capture time: the
        // recording is filed only when the account has asked for audio to be
        // stored, and it lives here — never on the server.
        public Guid Record(string text, string? rawText, byte[] wav, double duration,
                           bool keepAudio, string? appId = null, bool translated = false)
        {
            if (!IsLoaded)
            {
                Log.Error("History", "No account loaded — refusing to file a transcript");
                // The returned id is never filed. A later attach with it finds no entry and does
                // nothing.
                return Guid.NewGuid();
            }

            var entry = new Entry
            {
                Id = Guid.NewGuid(),
                Text = text,
                RawText = rawText,
                CreatedAt = DateTimeOffset.Now,
                Duration = duration,
                HasAudio = keepAudio,
                AppId = appId,
                Translated = translated ? true : null,
            };
            // The per-account copy depends on keepAudio. The archive below is gated only by the
            // server flag, so it can archive a recording that is not kept here.
            if (keepAudio) Write(wav, entry.Id);
            Archive(entry, wav);

            // Totals are counted and saved before the entry is inserted. A later failure to save
            // the index therefore does not undo the count.
            Totals.Words += WordCount(text);
            Totals.Dictations += 1;
            Totals.Seconds += duration;
            Totals.NoteActive(entry.CreatedAt);
            SaveTotals();
            Raise(nameof(Totals));

            Insert(entry);
            return entry.Id;
        }

        private void Insert(Entry entry)
        {
            Entries.Insert(0, entry);

            while (Entries.Count > EntryLimit)
            {
                // The oldest entry is last. Its recording is deleted before the entry leaves,
                // while its id is still at hand.
                var oldest = Entries[^1];
                DeleteAudioFile(oldest.Id);
                Entries.RemoveAt(Entries.Count - 1);
            }

            // Pruning runs after trimming, so the audio cap is judged against the entries that
            // survive.
            PruneAudio();
            Save();
            Raise(nameof(Entries));
        }

        // Files a dictation that produced nothing — no answer from the
        // server, no local engine, or an empty transcript. It is never
        // pasted, so the words never arrive; filing it is what lets the
        // person pick it up again.
        public Guid RecordFailure(byte[] wav, double duration, string? appId = null)
        {
            if (!IsLoaded)
            {
                Log.Error("History", "No account loaded — refusing to file a recording");
                return Guid.NewGuid();
            }

            var entry = new Entry
            {
                Id = Guid.NewGuid(),
                Text = "",
                CreatedAt = DateTimeOffset.Now,
                Duration = duration,
                HasAudio = true,
                Failed = true,
                AppId = appId,
            };
            Write(wav, entry.Id);
            Insert(entry);
            return entry.Id;
        }

        // A retried dictation worked. Fill the held entry in — and when the
        // person opted out of keeping audio, let the recording go too, since
        // it was only kept to retry.
        public void CompleteRetry(Guid id, string text, string? rawText, bool keepAudio,
                                  bool translated = false)
        {
            var entry = Entries.FirstOrDefault(e => e.Id == id);
            // Only a failed entry can be completed. A second completion of the same id finds
            // Failed cleared and returns, so the totals are not counted twice.
            if (entry is null || !entry.Failed) return;

            entry.Text = text;
            entry.RawText = rawText;
            entry.Translated = translated ? true : null;
            entry.Failed = false;

            // Pressing Retry is as much consent as a keypress is — archive the
            // kept recording as if the dictation had just landed.
            if (AudioPath(entry) is { } path && File.Exists(path))
            {
                // The recording is read for the archive before it may be deleted below. Reversing
                // these two steps would archive nothing.
                try { Archive(entry, File.ReadAllBytes(path)); }
                catch (IOException ex) { Log.Error("History", $"Could not read a recording to archive: {ex.Message}"); }
            }

            if (!keepAudio)
            {
                DeleteAudioFile(id);
                entry.HasAudio = false;
            }

            // A failure adds nothing to the totals when it is filed. Its dictation is counted
            // here, once, when it succeeds, and under its original capture time.
            Totals.Words += WordCount(text);
            Totals.Dictations += 1;
            Totals.Seconds += entry.Duration;
            Totals.NoteActive(entry.CreatedAt);
            SaveTotals();
            Raise(nameof(Totals));

            PruneAudio();
            Save();
            Raise(nameof(Entries));
        }

        // Files a capture that contained nothing to transcribe. It keeps no
        // recording by default — there is nothing in it worth hearing back —
        // but keeping one is allowed, so a capture path that is quietly losing
        // somebody's words can be checked against the audio. Filed rather than
        // dropped so an empty result is distinguishable from a hotkey that
        // never fired, which people have been sure was happening.
        public void RecordNoSpeech(byte[] wav, double duration, bool keepAudio,
                                   string? appId = null)
        {
            if (!IsLoaded) return;
            var entry = new Entry
            {
                Id = Guid.NewGuid(),
                Text = "",
                CreatedAt = DateTimeOffset.Now,
                Duration = duration,
                HasAudio = keepAudio,
                AppId = appId,
                NoSpeech = true,
            };
            if (keepAudio) Write(wav, entry.Id);
            Insert(entry);
        }

        // A capture that filed as failed turned out to hold nothing, once it
        // reached a transcript — an empty answer from the server, or a capture
        // too short to mean anything.
        //
        // Without this, the filing sat in the failed list as "could not be
        // transcribed" and kept its recording, on the strength of an empty
        // string that was never going to succeed, as the only evidence. The
        // record was true of its transcription and false of what was said.
        public void CompleteNoSpeech(Guid id, bool keepAudio)
        {
            var entry = Entries.FirstOrDefault(e => e.Id == id);
            // A no-speech outcome never touches the totals, since nothing was dictated.
            if (entry is null || !entry.Failed) return;

            entry.Failed   = false;
            entry.NoSpeech = true;
            if (!keepAudio)
            {
                DeleteAudioFile(id);
                entry.HasAudio = false;
            }
            Save();
            Raise(nameof(Entries));
        }

        // Entries whose dictation found nobody home, waiting to be picked up.
        public IReadOnlyList<Entry> AwaitingRetry
            => Entries.Where(e => e.CanRetry).ToArray();

        // Attach a finished review to the entry it came from.
        public void AttachCoaching(CoachTip tip, IReadOnlyList<CoachAside> also, Guid id)
        {
            var entry = Entries.FirstOrDefault(e => e.Id == id);
            if (entry is null) return;

            entry.Tip = tip;
            entry.Also = also;
            Save();

            // This counts one for the lead tip plus one per aside.
            Totals.Suggestions += 1 + also.Count;
            SaveTotals();
            Raise(nameof(Entries));
            Raise(nameof(Totals));
        }

        // What the translation step said about the dictation it came from,
        // carried on its own rather than in the transcript, so an English
        // diversion stays visible wherever the transcript is shown or synced.
        public void AttachTranslationNotes(TryNext? tryNext,
                                           IReadOnlyList<string> saidInEnglish, Guid id)
        {
            // With nothing to attach, any notes already on the entry are left as they were.
            if (tryNext is null && saidInEnglish.Count == 0) return;

            var entry = Entries.FirstOrDefault(e => e.Id == id);
            if (entry is null) return;

            entry.TryNext = tryNext;
            // An empty list is stored as null so that it is omitted from the index, like an entry
            // filed before this field existed.
            entry.SaidInEnglish = saidInEnglish.Count == 0 ? null : saidInEnglish;
            Save();
            // Only what a row shows moves — totals count what was dictated, not
            // how it was caught, so an English diversion cannot look like a loss.
            Raise(nameof(Entries));
        }

        // How much of the recent dictation went in English instead of the
        // target language. Null when nothing has been filed yet — "no data"
        // reads differently from 0%.
        //
        // The rate people watch is the one they currently have, not an average
        // of everything since the first translation shipped — that would spend
        // weeks anchored to an older version.
        public double? EnglishShare(DateTimeOffset? now = null)
            => NorneVik.Core.EnglishShare.Share(
                Entries.Where(e => !e.Failed && !e.IsNoSpeech)
                       .Select(e => new EnglishShare.Take(e.Text, e.RawText, e.IsTranslated,
                                                          e.CreatedAt)),
                NorneVik.Core.EnglishShare.WindowStart(now ?? DateTimeOffset.Now));

        // The graded cue for an entry, once that grading has come back. Kept
        // beside the transcription it grades, and dropped with it.
        public void AttachScore(string scoreId, Guid id)
        {
            var entry = Entries.FirstOrDefault(e => e.Id == id);
            if (entry is null) return;

            entry.ScoreId = scoreId;
            Save();
            Raise(nameof(Entries));
        }

        // Which transcription a graded cue belongs to, so a cue that reaches
        // the screen late can be attached even if its dictation has been
        // deleted in the meantime.
        public Entry? EntryForScore(string scoreId)
            => Entries.FirstOrDefault(e => e.ScoreId == scoreId);

        // Entries that carry at least one review.
        public IReadOnlyList<Entry> Coached
            => Entries.Where(e => e.Tip is not null).ToArray();

        // Every suggestion across every review, one row each — the unit the
        // coaching page lets somebody keep, dismiss or put back.
        public IReadOnlyList<Suggestion> Suggestions
            => Entries.SelectMany(entry =>
            {
                if (entry.Tip is not { } lead) return Enumerable.Empty<Suggestion>();
                // The sentence they actually spoke — not its cleaned-up form, which has moved
                // the very words the coach is comparing against. An older transcription has
                // no recording of it, and says so rather than inventing one.
                string spoken = entry.RawText ?? entry.Text;
                var lone = new Suggestion(entry.Id, entry.CreatedAt, lead.Kind, lead.Score,
                                          lead.Before, lead.After, lead.Headline, lead.Explanation,
                                          lead.Alternatives, spoken);
                // Asides follow the lead in order of highest score first. Only the lead carries
                // alternatives.
                var more = entry.Also.OrderByDescending(a => a.Score)
                    .Select(a => new Suggestion(entry.Id, entry.CreatedAt, a.Kind, a.Score,
                                                a.Before, a.After, a.Headline, a.Explanation,
                                                Array.Empty<string>(), spoken));
                return new[] { lone }.Concat(more);
            }).ToArray();

        // One suggestion. Its Id is derived, so "keep this" from a weeks-old
        // list still finds its entry after the list has been rebuilt.
        public sealed record Suggestion(
            Guid EntryId, DateTimeOffset CreatedAt,
            CoachKind Kind, int Score, string Before, string After,
            string? Headline, string? Explanation, IReadOnlyList<string> Alternatives,
            string Transcript)
        {
            /// <summary>
            /// The id is built from the entry id, the wire name of the kind, and the before and
            /// after text. It stays equal across rebuilds for as long as those four values do.
            /// </summary>
            public string Id => $"{EntryId}|{CoachKindInfo.WireValue(Kind)}|{Before}|{After}";

            // Stood alone rather than woven in, so it can be labelled as a
            // greeting instead of being offered as something to fix.
            public bool IsLead => Headline is not null;
        }

        public void Delete(Entry entry)
        {
            DeleteAudioFile(entry.Id);
            Entries.Remove(entry);
            Save();
            Raise(nameof(Entries));
        }

        public void Clear()
        {
            // Without an account there is no folder to clear, and the entries are kept as well.
            if (AudioDirectory is not { } directory) { return; }

            Entries.Clear();
            // Removing the whole audio folder also takes stray files. A folder that is locked is
            // left in place.
            try { Directory.Delete(directory, recursive: true); }
            catch (IOException) { }
            Save();
            Raise(nameof(Entries));
        }

        // Forget every kept recording without losing a single transcript. Failed
        // dictations are the exception — their recording is the only way back to
        // the words, so removing it would strand them for good.
        public void DiscardAllAudio()
        {
            // Entries that can still be retried keep their recordings.
            foreach (var entry in Entries.Where(e => !e.CanRetry))
            {
                DeleteAudioFile(entry.Id);
                entry.HasAudio = false;
            }
            // Pruning afterwards sweeps any file that no entry names.
            PruneAudio();
            Save();
            Raise(nameof(Entries));
        }

        public int StoredAudioCount => Entries.Count(e => e.HasAudio);

        // ---- Persistence ----
        private void Load()
        {
            try
            {
                if (IndexFile is not { } indexFile ||
                    AudioDirectory is not { } audioDirectory ||
                    !File.Exists(indexFile)) { return; }

                var loaded = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(indexFile), Json.Options);
                if (loaded is null) return;

                foreach (var entry in loaded)
                {
                    // The flag is re-checked against the disk. An index that names a recording
                    // whose file is missing is corrected here, not at playback.
                    if (entry.HasAudio)
                        entry.HasAudio = File.Exists(Path.Combine(audioDirectory, $"{entry.Id}.wav"));
                    Entries.Add(entry);
                }

                // A 20-recording cap has existed for longer than audio has been
                // kept at all, so old builds — and old test accounts — carry far
                // more than it allows. Enforce it.
                PruneAudio();
            }
            catch (Exception ex)
            {
                Log.Error("History", $"History unreadable, starting empty: {ex.Message}");
                // A partly read index is thrown away whole rather than half kept. Totals are still
                // loaded below.
                Entries.Clear();
            }
            // Also when there is no index yet (a new device): the totals come from their own file
            // or the service.
            finally { LoadTotals(); }
        }

        // ---- Test hook ----
        //
        // Swaps in an account's history without another account having to be
        // signed in, creating one among the real accounts, or deleting one's.
        // Nothing it is given is loaded from disk and nothing it is handed is
        // written back, so a fixture cannot leak into anybody's real history.
        public void AdoptFixture(string accountId, IEnumerable<Entry> entries, TotalsData totals)
        {
            _fixture = true;
            AccountId = accountId;
            _accountDirectory = null;
            Entries.Clear();
            foreach (var entry in entries) Entries.Add(entry);
            Totals = totals;
        }

        private void Save()
        {
            // A fixture is never written back. SaveTotals returns early for the same reason,
            // because a fixture has no account directory.
            if (_fixture) return;
            if (_accountDirectory is not { } accountDirectory ||
                IndexFile is not { } indexFile) { return; }

            try
            {
                Directory.CreateDirectory(accountDirectory);
                WriteAtomic(indexFile, JsonSerializer.Serialize(Entries.ToList(), Json.Options));
            }
            catch (Exception ex)
            {
                Log.Error("History", $"Could not save history: {ex.Message}");
            }
        }

        // ---- Totals ----
        //
        // Kept apart from the entries. Two reasons: deleting an entry must not
        // unmake the dictation that produced it, and a cap of 500 entries would
        // otherwise cap "since you started" at 500 as well.

        private void LoadTotals()
        {
            if (TotalsFile is not { } file) return;

            try
            {
                if (File.Exists(file))
                {
                    var loaded = JsonSerializer.Deserialize<TotalsData>(File.ReadAllText(file), Json.Options);
                    if (loaded is not null) { Totals = loaded; return; }
                }
            }
            catch (Exception) { /* rebuilt from the entries below */ }

            // First run after this counter existed (or a damaged file):
            // derive what the surviving entries imply.
            var rebuilt = new TotalsData();
            // Entries are held newest first, so reversing them feeds NoteActive oldest first. Each
            // new day then lands at the end of the list and takes the append path.
            foreach (var entry in Entries.Where(e => !e.Failed && !e.IsNoSpeech).Reverse())
            {
                rebuilt.Words += WordCount(entry.Text);
                rebuilt.Dictations += 1;
                rebuilt.Seconds += entry.Duration;
                rebuilt.NoteActive(entry.CreatedAt);
                // This counts one for the lead tip plus one per aside, the same rule
                // AttachCoaching uses, so a rebuilt count matches one kept up live.
                if (entry.Tip is not null) rebuilt.Suggestions += 1 + entry.Also.Count;
            }
            Totals = rebuilt;
            SaveTotals();

            // And once the network is reachable, take whatever the database has:
            // the archive logs every completed dictation, so it can be ahead of
            // whatever this device's file says — a reinstall, or a file that
            // failed to write it back. It never lowers anything, since the
            // larger of the two is kept.
            var seededFor = AccountId;
            // This is fire-and-forget, so nothing awaits it. Every failure is swallowed, and the
            // local totals stand as loaded or rebuilt.
            _ = Task.Run(async () =>
            {
                try
                {
                    var stats = await ServerClient.Shared.FetchStatsAsync();
                    // The fetch runs off the calling thread and can finish after a switch to
                    // another account. Comparing against the id captured before the fetch drops
                    // stats meant for an account that is no longer loaded.
                    if (AccountId == seededFor) AdoptServerTotals(stats);
                }
                catch (Exception) { /* signed out meanwhile, or offline */ }
            });
        }

        // Fold in what the database knows. Only ever larger: the local totals
        // also carry entries the archive no longer reaches back to.
        private void AdoptServerTotals(ServerClient.StatsResponse stats)
        {
            var merged = Totals.Copy();
            // Each field takes its own maximum, so the result can mix sources. For example, local
            // 1200 words and 40 dictations against server 1100 and 45 gives 1200 words and 45
            // dictations.
            merged.Words       = Math.Max(merged.Words, stats.Words);
            merged.Dictations  = Math.Max(merged.Dictations, stats.Dictations);
            merged.Seconds     = Math.Max(merged.Seconds, stats.Seconds);
            merged.Suggestions = Math.Max(merged.Suggestions, stats.Suggestions);

            // The server's list only reaches so far back, so union it rather than
            // taking it: days already here stay. The cap keeps the total under
            // TotalsData.ActiveDayLimit, so the streak cannot gain a phantom gap
            // by falling off this end — a gap the server cannot close.
            merged.ActiveDays = merged.ActiveDays
                .Union(stats.ActiveDays)
                .OrderBy(d => d, StringComparer.Ordinal)
                .TakeLast(TotalsData.ActiveDayLimit)
                .ToList();

            // When nothing moved, the file is not rewritten and no change is raised. Seconds only
            // has to agree within 0.001.
            if (merged.SameAs(Totals)) return;
            Totals = merged;
            SaveTotals();
            Log.Info("History", "Reseeded totals from the server");
        }

        private void SaveTotals()
        {
            if (_accountDirectory is not { } accountDirectory ||
                TotalsFile is not { } file) return;

            try
            {
                Directory.CreateDirectory(accountDirectory);
                WriteAtomic(file, JsonSerializer.Serialize(Totals, Json.Options));
            }
            catch (Exception ex)
            {
                Log.Error("History", $"Could not save totals: {ex.Message}");
            }
        }

        // History and totals are the two files that count things — a torn
        // write would lose both together.
        private static void WriteAtomic(string path, string contents)
        {
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, contents);
            // Writing to a ".tmp" sibling and then moving it over the target means a reader finds
            // either the whole old file or the whole new one, never half of each. A crash between
            // the two steps can leave only the ".tmp" file behind.
            File.Move(tmp, path, overwrite: true);
        }

        // ---- Recordings ----

        // Keeps a copy of the recording and both transcripts beside the
        // history, filed by account and month, when archiving is switched on.
        private void Archive(Entry entry, byte[] wav)
        {
            if (_fixture || !ServerFlags.ArchiveRecordings || AccountId is not { } accountId) return;

            try
            {
                var folder = Path.Combine(_root, "archive", FolderName(accountId),
                    entry.CreatedAt.LocalDateTime.ToString("yyyy-MM", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(folder);
                // This is the entry's Guid in upper case. The copy in the audio folder uses the
                // default lower-case form.
                var name = entry.Id.ToString().ToUpperInvariant();
                File.WriteAllBytes(Path.Combine(folder, $"{name}.wav"), wav);
                var record = new ArchiveRecord(
                    Env.AppVersion,
                    entry.CreatedAt.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    entry.Duration, name, Settings.Shared.PreferredLanguages, entry.RawText, entry.Text);
                File.WriteAllText(Path.Combine(folder, $"{name}.json"),
                    JsonSerializer.Serialize(record, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                Log.Error("History", $"Could not archive a recording: {ex.Message}");
            }
        }

        private void Write(byte[] wav, Guid id)
        {
            if (AudioDirectory is not { } directory) return;

            try
            {
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, $"{id}.wav");
                // This follows the same write-then-move pattern as WriteAtomic, so a recording is
                // never left half written under its final name.
                File.WriteAllBytes(path + ".tmp", wav);
                File.Move(path + ".tmp", path, overwrite: true);
            }
            catch (Exception ex)
            {
                Log.Error("History", $"Could not save audio: {ex.Message}");
            }
        }

        private void DeleteAudioFile(Guid id)
        {
            if (AudioDirectory is not { } directory) return;

            // Deleting a file that does not exist is not an error, so calling this for an entry
            // without audio does nothing.
            try { File.Delete(Path.Combine(directory, $"{id}.wav")); }
            catch (IOException) { }
        }

        // Keeps at most AudioLimit recordings: those a failed dictation still
        // needs come first, then the newest kept ones. Anything else in the
        // audio folder goes, stray files included.
        private void PruneAudio()
        {
            if (AudioDirectory is not { } directory) return;

            var remaining = AudioLimit;
            var keepIds = new HashSet<Guid>();
            // Recordings that a failed entry still needs claim places first. They are taken newest
            // first, since Entries is ordered that way.
            foreach (var entry in Entries.Where(e => e.CanRetry))
            {
                if (remaining == 0) break;
                keepIds.Add(entry.Id);
                remaining--;
            }
            // The remaining places go to the newest kept recordings. For example, 3 retryable
            // entries and 30 other kept recordings leave 3 plus the 17 newest, and the older 13
            // are dropped.
            foreach (var entry in Entries.Where(e => e.HasAudio && !keepIds.Contains(e.Id)))
            {
                if (remaining == 0) break;
                keepIds.Add(entry.Id);
                remaining--;
            }

            // The comparison ignores case, so a file name matches its entry's Guid text however it
            // is cased.
            var keepFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in Entries.Where(e => e.HasAudio).ToList())
            {
                if (keepIds.Contains(entry.Id))
                {
                    keepFiles.Add($"{entry.Id}.wav");
                }
                else
                {
                    // Losing its place deletes an entry's file and clears its flag, so HasAudio
                    // never claims a recording that is gone.
                    DeleteAudioFile(entry.Id);
                    entry.HasAudio = false;
                }
            }

            // The folder may never have been created if no recording has been written yet.
            if (!Directory.Exists(directory)) return;
            // Anything not on the keep list goes, including ".tmp" files left behind by Write.
            foreach (var file in Directory.EnumerateFiles(directory))
            {
                if (keepFiles.Contains(Path.GetFileName(file))) continue;
                try { File.Delete(file); }
                catch (IOException) { }
            }
        }

        // What is written beside each archived recording.
        private sealed record ArchiveRecord(
            [property: System.Text.Json.Serialization.JsonPropertyName("appVersion")] string AppVersion,
            [property: System.Text.Json.Serialization.JsonPropertyName("createdAt")] string CreatedAt,
            [property: System.Text.Json.Serialization.JsonPropertyName("durationSeconds")] double DurationSeconds,
            [property: System.Text.Json.Serialization.JsonPropertyName("id")] string Id,
            [property: System.Text.Json.Serialization.JsonPropertyName("languages")] IReadOnlyList<string> Languages,
            [property: System.Text.Json.Serialization.JsonPropertyName("rawText")] string? RawText,
            [property: System.Text.Json.Serialization.JsonPropertyName("text")] string Text);

        public sealed class TotalsData
        {
            // Dates of at least one completed dictation, yyyy-MM-dd, for the
            // dashboard's active-days view and its streak.
            public const int ActiveDayLimit = 400;

            [System.Text.Json.Serialization.JsonPropertyName("words")]
            public int Words { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("dictations")]
            public int Dictations { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("seconds")]
            public double Seconds { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("suggestions")]
            public int Suggestions { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("activeDays")]
            public List<string> ActiveDays { get; set; } = new();

            // Consecutive active days through today or, if today has none yet,
            // through yesterday — so the streak is not broken while the day is
            // still young.
            [System.Text.Json.Serialization.JsonIgnore]
            public int StreakDays
            {
                get
                {
                    var days = ActiveDays.ToHashSet();
                    var cursor = DateTime.Today;
                    // When neither today nor yesterday is active, the streak is 0. For example,
                    // active on the 10th, 11th and 12th with today the 13th gives 3.
                    if (!days.Contains(Key(cursor)))
                    {
                        cursor = cursor.AddDays(-1);
                        if (!days.Contains(Key(cursor))) return 0;
                    }
                    var count = 0;
                    while (days.Contains(Key(cursor))) { count++; cursor = cursor.AddDays(-1); }
                    return count;
                }
            }

            public static string Key(DateTime date)
                => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            public void NoteActive(DateTimeOffset date)
            {
                // The day is the local calendar date of the capture.
                var key = Key(date.LocalDateTime.Date);
                // Entries arrive newest-first, so the common case appends.
                if (ActiveDays.Count > 0 && ActiveDays[^1] == key) return;
                if (ActiveDays.Contains(key)) return;
                ActiveDays.Add(key);
                // Ordinal order of yyyy-MM-dd is chronological, so an older day inserted out of
                // order falls into place.
                ActiveDays.Sort(StringComparer.Ordinal);
                // Only the newest ActiveDayLimit days are kept, and the oldest are dropped first.
                if (ActiveDays.Count > ActiveDayLimit)
                    ActiveDays.RemoveRange(0, ActiveDays.Count - ActiveDayLimit);
            }

            public TotalsData Copy()
                => new()
                {
                    Words = Words,
                    Dictations = Dictations,
                    Seconds = Seconds,
                    Suggestions = Suggestions,
                    ActiveDays = new List<string>(ActiveDays),
                };

            public bool SameAs(TotalsData other)
                => Words == other.Words
                && Dictations == other.Dictations
                && Math.Abs(Seconds - other.Seconds) < 0.001
                && Suggestions == other.Suggestions
                && ActiveDays.SequenceEqual(other.ActiveDays);
        }

        public sealed class Entry
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]       public Guid Id { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("text")]     public string Text { get; set; } = "";
            // The sentence exactly as spoken, before cleanup or a voice
            // appliance — kept so the diff shows what each stage added or cut.
            [System.Text.Json.Serialization.JsonPropertyName("rawText")]  public string? RawText { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("createdAt")]public DateTimeOffset CreatedAt { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("duration")] public double Duration { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("hasAudio")] public bool HasAudio { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("failed")]   public bool Failed { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("tip")]      public CoachTip? Tip { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("also")]     public IReadOnlyList<CoachAside> Also { get; set; } = Array.Empty<CoachAside>();
            [System.Text.Json.Serialization.JsonPropertyName("appId")]    public string? AppId { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("scoreId")]  public string? ScoreId { get; set; }

            // Whether this text was put into the target language. True means it
            // came out of the translation step; false, or absent on anything
            // filed before translation existed, means it was dictated as spoken.
            [System.Text.Json.Serialization.JsonPropertyName("translated")]
            [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
            public bool? Translated { get; set; }
            [System.Text.Json.Serialization.JsonIgnore]
            public bool IsTranslated => Translated == true;

            // What the translation step said about this dictation, kept apart
            // from the text itself so an English diversion is visible in the
            // transcript rather than silently looking like a successful
            // translation.
            //
            // Both absent on anything filed before this existed: a null TryNext
            // with no languages reads the same as "nothing went badly".
            [System.Text.Json.Serialization.JsonPropertyName("tryNext")]
            [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
            public TryNext? TryNext { get; set; }
            [System.Text.Json.Serialization.JsonPropertyName("saidInEnglish")]
            [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
            public IReadOnlyList<string>? SaidInEnglish { get; set; }

            // The capture came back with nothing in it to transcribe, and is
            // filed as such rather than dropped.
            [System.Text.Json.Serialization.JsonPropertyName("noSpeech")]
            public bool? NoSpeech { get; set; }
            [System.Text.Json.Serialization.JsonIgnore]
            public bool IsNoSpeech => NoSpeech == true;

            [System.Text.Json.Serialization.JsonIgnore]
            public bool CanRetry => Failed && HasAudio;
        }
    }

}
