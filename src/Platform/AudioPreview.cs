using NorneVik.Core;
using NAudio.Wave;

namespace NorneVik.Platform;

/// <summary>
/// Plays a WAV file through the default output device - the "Play" button on a history
/// subtitle that kept its recording (see <see cref="ConversationHistoryStore.StampRecording"/>).
/// </summary>
public sealed class AudioPreview : Observable
{
    /// <summary>The shared preview all history rows play into: one thing plays at a time, and
    /// pressing Play on another row moves the state (and the button) over.</summary>
    public static readonly AudioPreview Shared = new();

    private WaveOutEvent? _output;
    private WaveFileReader? _reader;
    private Guid? _playing;

    private AudioPreview() { }

    /// <summary>The diary entry currently playing, or null - the history list binds icon/label
    /// per row off this, so observers hear from <see cref="Core.Observable.Changed"/>.</summary>
    public Guid? Playing { get => _playing; private set => SetProperty(ref _playing, value); }

    /// <summary>Plays <paramref name="path"/> for entry <paramref name="id"/>, or - when that entry
    /// is the one playing - stops it. Any other playback stops first: the diary plays one
    /// recording at a time.</summary>
    public void Toggle(Guid id, string path)
    {
        if (Playing == id) { Stop(); return; }
        // Releases the previous device before a new one is opened, so only one output exists at a
        // time.
        Stop();
        try
        {
            _reader = new WaveFileReader(path);
            _output = new WaveOutEvent();
            _output.Init(_reader);
            // Captured so a late PlaybackStopped from an output already replaced by a newer Toggle
            // can't stop the newer one.
            var output = _output;
            // The stop is posted to the UI thread, where Playing's observers and the rest of Stop
            // run.
            _output.PlaybackStopped += (_, _) => Avalonia.Threading.Dispatcher.UIThread.Post(() => { if (_output == output) Stop(); });
            _output.Play();
            // Set only after Play returns, so a failure anywhere above leaves Playing null.
            Playing = id;
        }
        catch (Exception ex)
        {
            Log.Error("History", $"Couldn't play the recording: {ex.Message}");
            // Releases whatever was opened before the failure, such as the reader when Init
            // throws.
            Stop();
        }
    }

    /// <summary>Stops playback and releases the device. Safe to call when idle.</summary>
    public void Stop()
    {
        // The output is disposed before the reader it pulls samples from.
        _output?.Dispose();
        _output = null;
        _reader?.Dispose();
        _reader = null;
        Playing = null;
    }
}
