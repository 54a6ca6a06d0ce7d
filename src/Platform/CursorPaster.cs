using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// Puts text at the cursor: bring the target window forward when needed, copy to the
/// clipboard, Ctrl+V, verify the field, and restore what was there before.
/// One paste runs at a time: two runs over one clipboard would read each other's paste as
/// foreign content and put it back.
/// </summary>
public static class CursorPaster
{
    private static readonly TimeSpan PrePasteDelay = TimeSpan.FromMilliseconds(100),
                                     ActivationTimeout = TimeSpan.FromMilliseconds(400),
                                     ActivationSettle = TimeSpan.FromMilliseconds(50);

    public static Task<PasteRoute.Outcome> PasteAsync(string text, ForegroundApp.Snapshot? target, string origin)
    {
        // Continuations run asynchronously, so the caller's code never runs inline on the paste
        // task while it still holds the semaphore.
        var answer = new TaskCompletionSource<PasteRoute.Outcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Detached: the caller acts on the answer, and the settle never waits on whoever asked.
        _ = RunAsync();
        return answer.Task;

        async Task RunAsync()
        {
            // Waiting happens inside the detached task, so the caller gets its Task at once even
            // while another paste is still restoring the clipboard.
            await OneAtATime.WaitAsync();
            try { await PasteNowAsync(text, target, origin, answer); }
            catch (Exception e)
            {
                Log.Error("Paste", $"paste {origin} failed: {e.Message}");
                // When anything throws, the caller is told the text was copied; TrySetResult
                // leaves an answer that was already given untouched.
                answer.TrySetResult(new PasteRoute.Outcome(PasteRoute.OutcomeKind.CopiedOnly));
            }
            finally { OneAtATime.Release(); }
        }
    }

    /// <param name="answer">
    /// Completed the moment the fate of the text is known — landed, or copied for the user —
    /// and never later than <see cref="PasteRoute.VerifyDeadline"/> after the Ctrl+V. What
    /// happens after that is housekeeping, and the caller must not wait on it.
    /// </param>
    private static async Task PasteNowAsync(string text, ForegroundApp.Snapshot? target, string origin,
        TaskCompletionSource<PasteRoute.Outcome> answer)
    {
        var selfPid = (uint)Environment.ProcessId;
        var start = ForegroundApp.Current();
        var intended = App(target);
        var plannedFront = PasteRoute.Resolved(intended, App(start), selfPid);

        var step = PasteRoute.Plan(intended, targetAlive: target is null || IsAlive(target.ProcessId), App(start), selfPid, ourUITouched: origin is "recent" or "retry");
        bool reactivated = false;
        // Reactivation only happens when there is a known target and a resolved front app to check
        // against after the switch.
        if (step.Kind == PasteRoute.StepKind.ActivateFirst && target is not null && plannedFront is { } want)
        {
            reactivated = true;
            BringForward(target.Window);
            var deadline = DateTime.UtcNow + ActivationTimeout;
            // Polls every 20 ms for up to 400 ms; if the target never comes forward,
            // AfterActivation decides what to do from the app that actually is in front.
            while (ForegroundApp.Current()?.ProcessId != target.ProcessId && DateTime.UtcNow < deadline)
                await Task.Delay(20);
            await Task.Delay(ActivationSettle);
            step = PasteRoute.AfterActivation(want, App(ForegroundApp.Current()));
        }

        // Read before the snapshot and after SetText, so ours is the sequence number of our own
        // write and any later change means someone else wrote.
        var sequenceBefore = Clipboard.SequenceNumber();
        var saved = Clipboard.Snapshot();
        Clipboard.SetText(text);
        var ours = Clipboard.SequenceNumber();

        string landing = "-";
        TimeSpan? restoreAfter = null;
        var posted = DateTime.UtcNow;

        PasteRoute.Outcome outcome;
        if (step.Kind == PasteRoute.StepKind.CopyOnly)
        {
            outcome = new PasteRoute.Outcome(PasteRoute.OutcomeKind.CopiedOnly, step.Why);
        }
        else
        {
            await Task.Delay(PrePasteDelay);
            // Read before Ctrl+V so Classify can tell a change in the field from text that was
            // already there.
            var before = await Task.Run(FocusedField.Probe);
            var sent = SendCtrlV();
            posted = DateTime.UtcNow;

            // Poll until the paste is confirmed or the deadline passes.
            var landed = PasteRoute.Landing.Unknown;
            var deadline = posted + PasteRoute.VerifyDeadline;
            bool last;
            do
            {
                await Task.Delay(PasteRoute.VerifyPoll);
                // Computed before the probe, so the final classification knows it is the last one
                // and has to commit rather than stay Unknown.
                last = DateTime.UtcNow >= deadline;
                var after = await Task.Run(FocusedField.Probe);
                landed = PasteRoute.Classify(before, after, text, last);
            }
            while (landed != PasteRoute.Landing.Confirmed && !last);

            (outcome, restoreAfter) = PasteRoute.Settle(landed, sent != 4);
            landing = $"{landed} in {(int)(DateTime.UtcNow - posted).TotalMilliseconds} ms";
        }
        answer.TrySetResult(outcome);

        // Housekeeping, cut off the moment the clipboard moves: a person copying during
        // the window must not have their copy replaced by the paste's predecessor. A
        // failed verification keeps the text (Settle() holds restoreAfter null) — it is
        // the one copy of the transcript.
        if (restoreAfter is { } hold)
        {
            // The hold counts from the Ctrl+V, so the time already spent verifying comes off it.
            var remaining = hold - (DateTime.UtcNow - posted);
            if (remaining > TimeSpan.Zero) await Task.Delay(remaining);
        }
        var sequenceNow = Clipboard.SequenceNumber();
        var restore = PasteRoute.RestoresClipboard(ours, sequenceNow, keepForUser: restoreAfter is null);
        if (restore) Clipboard.Restore(saved);

        Log.Notice("Paste", $"paste {origin}: {outcome} (field: {landing}) — target {target?.Exe ?? "none"}, front at call {start?.Exe ?? "none"}, " +
                            $"front at send {ForegroundApp.Current()?.Exe ?? "none"}, reactivated {reactivated}, " +
                            $"sequence {sequenceBefore}→{ours}→{sequenceNow}, restored {restore}, {text.Length} chars");
    }

    private static PasteRoute.App? App(ForegroundApp.Snapshot? snapshot) =>
        snapshot is { } s ? new(s.ProcessId, s.Exe) : null;

    private static bool IsAlive(uint pid)
    {
        // A process that is gone, or cannot be opened, counts as not alive.
        try { using var p = Process.GetProcessById((int)pid); return !p.HasExited; }
        catch (Exception) { return false; }
    }

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint hWnd);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hWnd);

    private static void BringForward(nint window)
    {
        // Skips a null handle or a window that has been destroyed since the snapshot.
        if (window == nint.Zero || !IsWindow(window)) return;
        if (!SetForegroundWindow(window))
            Log.Info("Paste", "SetForegroundWindow refused");
    }

    private static uint SendCtrlV()
    {
        // Control goes down first and comes up last, so the V press is read as Ctrl+V.
        var sent = OwnInput.SendKeys(
            [(VK_CONTROL, true), (VK_V, true), (VK_V, false), (VK_CONTROL, false)]);
        if (sent != 4) Log.Error("Paste", $"SendInput sent {sent} of 4 events");
        return sent;
    }

    private const ushort VK_CONTROL = 0x11, VK_V = 0x56;

    private static readonly SemaphoreSlim OneAtATime = new(1, 1);
}
