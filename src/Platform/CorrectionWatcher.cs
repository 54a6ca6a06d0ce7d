using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NorneVik.Core;
using FlaUI.Core.AutomationElements;

namespace NorneVik.Platform;

/// <summary>
/// Learns from the fixes of a pasted paragraph: arms when it is pasted, watches the field it
/// went into, and sends the pairs the edits left behind to the server. <see cref="Arm"/> runs
/// detached and first closes an edit session still open, so consecutive pastes each get their
/// own session. Works only where UI Automation can read the field; every failure mode is a skip.
/// </summary>
public sealed class CorrectionWatcher
{
    /// <summary>
    /// One watcher for the process, so at most one edit session is open at a time across all
    /// pastes.
    /// </summary>
    public static readonly CorrectionWatcher Shared = new();

    /// <summary>
    /// Settle first: UIA moves focus asynchronously, and a snapshot taken before it has
    /// settled would watch whatever held it a moment ago. Idle is the time since the field
    /// last changed; the cap bounds the whole session.
    /// </summary>
    private static readonly TimeSpan SettleDelay = TimeSpan.FromSeconds(1),
                                     Poll = TimeSpan.FromSeconds(1),
                                     IdleTimeout = TimeSpan.FromSeconds(8),
                                     Cap = TimeSpan.FromSeconds(180);

    /// <summary>
    /// An edit session holds the field's entire contents the whole time, and re-reads them
    /// when it closes.
    /// </summary>
    private const int MaxFieldChars = 100_000;

    // Tallied into every close's log line.
    private int _sessions, _unreadable, _secure, _pasteMissing, _tooLarge;
    private int _unchanged, _sent, _pairs;

    private CancellationTokenSource? _watch;
    private Session? _active;
    private readonly object _lock = new();

    private CorrectionWatcher() { }

    public void Arm(string pastedText)
    {
        // Submits any session still open before this paste's settings are checked, so a paste with
        // learning turned off still closes the previous session.
        Cancel(closing: true);
        var settings = Settings.Shared;
        if (!settings.ContextAccuracy || !settings.LearnFromFixes || pastedText.Length == 0)
            return;
        // The kind of destination travels with the pairs.
        var app = AppKinds.KindOf(ContextSnapshot.ForegroundProcessName());

        var source = new CancellationTokenSource();
        lock (_lock) { _watch = source; }
        var token = source.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(SettleDelay, token);
                var session = Open(pastedText, app);
                if (session is null) return;    // tallied inside Open

                lock (_lock)
                {
                    // A newer Arm or a Cancel may have fired during the settle or the reads;
                    // taking the lock here keeps a cancelled watch from installing its session
                    // after Cancel cleared it.
                    if (token.IsCancellationRequested) return;
                    _active = session;
                }

                var startWindow = ContextSnapshot.GetForegroundWindow();
                var capAt = DateTime.UtcNow + Cap;
                var idleAt = DateTime.UtcNow + IdleTimeout;
                string reason = "cap";

                while (!token.IsCancellationRequested)
                {
                    await Task.Delay(Poll, token);

                    // Leaving the app or moving focus means the newest reading is the last
                    // in that field — editing elsewhere is no reason to wait out the cap.
                    if (ContextSnapshot.GetForegroundWindow() != startWindow) { reason = "app"; break; }
                    var focused = FocusedField.Element();
                    if (focused is null || !focused.Equals(session.Element)) { reason = "focus"; break; }

                    var text = FocusedField.Value(session.Element);
                    if (text is null) { reason = "unreadable"; break; }

                    if (text != session.Latest)
                    {
                        session.Latest = text;
                        idleAt = DateTime.UtcNow + IdleTimeout;     // still editing
                    }
                    if (DateTime.UtcNow >= idleAt) { reason = "idle"; break; }
                    if (DateTime.UtcNow >= capAt) break;
                }

                // A cancelled watch leaves the close to whoever cancelled it, either the next Arm
                // or Cancel; closing here too would race it for the same session.
                if (token.IsCancellationRequested) return;
                Close(reason);
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                // A session that ends early teaches nothing — say so, or a silent failure
                // is indistinguishable from an app that shows no correction hints.
                Log.Info("Correction", $"Edit session ended early: {e.Message}");
                // Drops the session without submitting it, since whatever threw may have left the
                // field's readings unreliable.
                lock (_lock) _active = null;
            }
        }, token);
    }

    /// <summary>
    /// Stops the watch. When closing, the open session is submitted with whatever it has
    /// seen; otherwise it is dropped.
    /// </summary>
    /// <param name="closing">Submit the open session instead of dropping it.</param>
    public void Cancel(bool closing = false)
    {
        lock (_lock)
        {
            _watch?.Cancel();
            _watch = null;
            // Dropping happens under the same lock that Arm checks, so a watch racing this call
            // cannot reinstall the session afterwards.
            if (!closing) _active = null;
        }
        // Runs outside the lock because Close takes the lock itself.
        if (closing) Close("dictation");
    }

    private Session? Open(string pasted, string? app)
    {
        // Counted before any check, so the skip counters below read as fractions of all sessions.
        Interlocked.Increment(ref _sessions);
        var element = FocusedField.Element();
        if (element is null) { Interlocked.Increment(ref _unreadable); return null; }
        if (FocusedField.IsSecure(element)) { Interlocked.Increment(ref _secure); return null; }
        var value = FocusedField.Value(element);
        if (value is null) { Interlocked.Increment(ref _unreadable); Log.Info("Correction", $"Edit session: field unreadable ({_unreadable} of {_sessions})"); return null; }
        if (value.Length > MaxFieldChars) { Interlocked.Increment(ref _tooLarge); return null; }
        // Ordinal match only; a field that reformats the pasted text, for example by changing
        // quotes or line endings, is counted as paste missing and never watched.
        if (!value.Contains(pasted, StringComparison.Ordinal)) { Interlocked.Increment(ref _pasteMissing); return null; }
        // app can be null when the foreground kind is unknown; the Session accepts null, so the !
        // only quiets the compiler.
        return new Session(element, value, pasted, app!);
    }

    private void Close(string reason)
    {
        Session? session;
        // Takes the session and stops the watch in one step, so a second Close finds nothing to
        // submit and the same session is never sent twice.
        lock (_lock)
        {
            session = _active;
            _active = null;
            _watch?.Cancel();
            _watch = null;
        }
        if (session is null) return;

        // An unreadable field degrades to the last reading, which equals the baseline when
        // nothing is ever typed.
        _ = Task.Run(() =>
        {
            string final;
            // A final read, because edits made in the last poll interval are not yet in Latest.
            try { final = FocusedField.Value(session.Element) ?? session.Latest; }
            catch (Exception) { final = session.Latest; }

            // Pairs are cut from the paste-time baseline and the final text, never from
            // intermediate readings, so an edit that is typed and then undone leaves no pair.
            var pairs = EditPairs.Pairs(session.Baseline, final, session.Pasted);
            if (pairs.Count == 0) Interlocked.Increment(ref _unchanged);
            else { Interlocked.Increment(ref _sent); Interlocked.Add(ref _pairs, pairs.Count); }
            Log.Info("Correction", $"Edit session closed ({reason}): {pairs.Count} pair(s), app {session.App}. Totals: sessions {_sessions}, " +
                $"sent {_sent}, pairs {_pairs}, unchanged {_unchanged}, unreadable {_unreadable}, secure {_secure}, " +
                $"paste missing {_pasteMissing}, too large {_tooLarge}");

            // Not awaited, so the log line and the close never wait on the server.
            if (pairs.Count > 0) _ = SendAsync(pairs, session.App);
        });
    }

    private static async Task SendAsync(IReadOnlyList<EditPairs.Pair> pairs, string? app)
    {
        try
        {
            var learned = await ServerClient.Shared.LearnCorrectionsAsync(pairs, app);
            // Only a non-empty learned result refreshes the term store, and the refresh runs on
            // the UI thread.
            if (learned.Count > 0)
                await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(TermStore.Shared.RefreshAsync);
        }
        catch (Exception) { /* learning is best-effort */ }
    }

    private sealed class Session(
        AutomationElement element,
        string baseline,
        string pasted,
        string? app)
    {
        public AutomationElement Element { get; } = element;
        /// <summary>The field's contents at paste time — the 'before' every pair is cut from.</summary>
        public string Baseline { get; } = baseline;
        public string Pasted { get; } = pasted;
        public string? App { get; } = app;
        /// <summary>Last contents seen while watching; the close falls back to it when the read fails.</summary>
        public string Latest { get; set; } = baseline;
    }
}
