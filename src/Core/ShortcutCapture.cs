using Avalonia.Threading;
using NorneVik.Platform;

namespace NorneVik.Core;

/// <summary>Records a chord from the keyboard or the mouse for a capture field.
/// One field is capturing at a time; starting another ends the one before.</summary>
public sealed class ShortcutCapture : Observable
{
    public static readonly ShortcutCapture Shared = new();

    /// <summary>The field currently capturing, by its dictionary key.</summary>
    public string? ActiveField
    {
        get => _activeField;
        private set => SetProperty(ref _activeField, value, nameof(ActiveField));
    }

    /// <summary>Why the last captured chord was refused, while the field is
    /// capturing again.</summary>
    public string? Rejection
    {
        get => _rejection;
        private set => SetProperty(ref _rejection, value, nameof(Rejection));
    }

    public bool IsCapturing => ActiveField is not null;

    /// <summary>How long a capture may stay armed before it is cancelled.</summary>
    private static readonly TimeSpan ArmedTimeout = TimeSpan.FromSeconds(30);

    private CancellationTokenSource? _watchdog;

    private string?                   _activeField;
    private string?                   _rejection;
    private Action<Shortcut>?         _completion;
    private HookCore?                 _hooks;

    private ShortcutCapture() { }

    /// <summary>Connects the hooks that are told when capturing starts and stops.</summary>
    public void Attach(HookCore hooks) => _hooks = hooks;

    /// <summary>Starts capturing for <paramref name="field"/>. The completion
    /// receives the recorded chord; it runs once, on the UI thread.</summary>
    public void Begin(string field, Action<Shortcut> completion)
    {
        // Ends any earlier capture first, so its completion receives null and cannot fire later
        // with this field's chord.
        Finish(null);   // a half-done capture under another field ends unchanged
        Rejection    = null;
        _completion  = completion;
        ActiveField  = field;
        _hooks?.SetCapturing(true);
        // The token is captured locally so a timer from an earlier capture only sees its own
        // cancellation, not a newer source.
        var cts = _watchdog = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            try { await Task.Delay(ArmedTimeout, cts.Token); }
            catch (TaskCanceledException) { return; }
            // The timeout runs off the UI thread, so the cancel is posted back to it to keep
            // property changes and the completion on the UI thread.
            Dispatcher.UIThread.Post(() =>
            {
                Cancel();
                // Set after Cancel because Finish clears the field; the message is left showing
                // once capturing has stopped.
                Rejection = L.T("shortcuts.capture.timedOut");
            });
        });
    }

    public void Cancel() => Finish(null);

    /// <summary>The hook's verdict on one press made while capturing.</summary>
    public void Receive(HookCore.CaptureOutcome outcome)
    {
        if (!IsCapturing) return;
        if (outcome.Kind == HookCore.CaptureOutcomeKind.Finished)
        {
            Finish(outcome.Shortcut);
        }
        else
        {
            // A refused press keeps the capture armed and the timer running.
            Rejection = outcome.Message;
        }
    }

    private void Finish(Shortcut? shortcut)
    {
        // Cancelling the timer first stops a pending timeout from cancelling a capture that has
        // already finished.
        _watchdog?.Cancel();
        _watchdog = null;
        _hooks?.SetCapturing(false);
        // The completion is cleared before it runs, so a completion that starts a new capture is
        // not run again.
        var completion = _completion;
        _completion    = null;
        ActiveField    = null;
        // Called with null on cancel or timeout despite the non-null signature; completions must
        // treat null as no chord.
        completion?.Invoke(shortcut!);
    }
}
