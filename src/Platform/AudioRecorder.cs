using NorneVik.Core;
using NAudio.Wave;

namespace NorneVik.Platform;

/// <summary>
/// Microphone capture of the whole dictation at 16 kHz mono, recorded to memory. The PCM itself is
/// kept, so <see cref="DrainNewSamples"/> can hand new audio to the uploader while we're still talking.
/// </summary>
public sealed class AudioRecorder
{
    /// <summary>
    /// Every sample offset, the byte rate and the WAV header assume this rate; a second of audio is
    /// 32,000 PCM bytes at two bytes a sample.
    /// </summary>
    public const int SampleRate = 16_000;
    private readonly CaptureBackend _backend;
    private ICaptureSource? _source;
    private bool _running;
    /// <summary>
    /// Bumped on every new take <i>and</i> every stop, so a recovery that started against an earlier
    /// take can tell the recording has moved on and quietly does nothing. It is the difference
    /// between "the device stopped" and "the user let go".
    /// </summary>
    private int _take;
    private int _restartsLeft;
    private string? _activeUid;
    private IReadOnlyList<string?> _ladder = [];
    private readonly HashSet<int> _triedRungs = [];
    private readonly HashSet<string?> _triedUids = [];
    /// <summary>
    /// Serialises the things that must not interleave: starting a take, tearing a source down, and
    /// recovering from a stop. Recovery runs off the audio thread, so without this a Stop that
    /// catches the source mid-stop can freeze the sample buffer underneath a capture that has not
    /// let go yet.
    /// </summary>
    private readonly object _op = new();
    /// <summary>Every PCM byte since the take started — the whole dictation, and what the slices are cut from.</summary>
    private readonly MemoryStream _samples = new();
    /// <summary>
    /// Samples that have already been handed out by <see cref="DrainNewSamples"/> and must not be
    /// handed out again. Touched only under <see cref="_samplesLock"/>.
    /// </summary>
    private int _drained;
    private float _peakRms;
    private readonly object _samplesLock = new();
    private string _activeName = "none";
    public AudioRecorder() : this(null) { }
    /// <summary>
    /// Tests pass their own backend; a null falls back to the live WASAPI one.
    /// </summary>
    internal AudioRecorder(CaptureBackend? backend) => _backend = backend ?? DefaultBackend();

    private static CaptureBackend DefaultBackend() => new WasapiBackend();

    public bool IsRunning { get { lock (_samplesLock) { return _running; } } }

    public string ActiveDeviceName { get { lock (_samplesLock) { return _activeName; } } }

    /// <summary>
    /// The UID the recorder is currently capturing from — null while the system default.
    /// </summary>
    public string? ActiveUid { get { lock (_samplesLock) { return _activeUid; } } }

    /// <summary>
    /// Starts a take under <paramref name="ladder"/> — the chosen device first, then the devices to
    /// fall back to. The first rung that opens is the take.
    /// </summary>
    public Task StartAsync(IReadOnlyList<string?> ladder) => Task.Run(() =>
    {
        lock (_op)
        {
            // Dropping any previous source first means a late buffer from an old take cannot land
            // in the buffer this take is about to clear.
            TearDownSource();
            StopMonitor();

            lock (_samplesLock)
            {
                // Clearing under the sample lock keeps a drain or a level read from seeing half of
                // the old take and half of the new.
                _samples.SetLength(0);
                _drained = 0;
                _peakRms = 0f;
                _running = false;
            }

            // Moving the take number before the first attempt makes any recovery queued against
            // the previous take return without acting.
            _take++;
            // An empty ladder still gets one rung, the system default, so a take is always
            // attempted.
            _ladder = ladder.Count > 0 ? ladder.ToArray() : [null];
            _triedRungs.Clear();
            _triedUids.Clear();
            // Enough to step past a couple of dead rungs or hop onto the rung the system now calls
            // default, and not enough to mask a device that simply will not stay open.
            _restartsLeft = CaptureRecovery.RestartsPerTake;
            // Clearing any scripted failures left armed keeps one take's plan from leaking into
            // the next.
            _backend.FailNext = 0;
            _backend.FailUid = null;
            // Reset <i>before</i> the attempt, so a scripted failure sequence replays its own plan.
            _backend.BeginTake();

            if (ServerFlags.AdvancedDiagnostics)
                Log.Info("Audio", $"[diag] take requested, ladder [{string.Join(", ", _ladder.Select(_backend.Describe))}], " +
                    $"default input {_backend.Describe(_backend.LiveDefault())}, default output {_backend.DefaultOutput()}");

            var failures = new List<(string Device, string Detail)>();
            Exception? last = null;
            bool reachable = false;
            for (int i = 0; i < _ladder.Count; i++)
            {
                string? uid = _ladder[i];
                string device = i == 0 ? "chosen microphone" : $"next microphone {i}";
                // A known device that is gone cannot open, and asking costs nothing.
                if (uid is not null && !_backend.IsConnected(uid))
                {
                    Log.Error("Audio", $"Ladder rung {i} is no longer connected — skipped");
                    continue;
                }
                // Set once any rung got as far as an open attempt; it decides between "no
                // microphone" and "capture failed" below.
                reachable = true;

                try
                {
                    Attach(uid, rung: i);
                    // Only after Attach succeeds is the take marked running, so a failed rung
                    // never shows as recording.
                    lock (_samplesLock) _running = true;
                    Log.Info("Audio", $"Recording from {_activeName} at {_source!.SourceRate} Hz ({device})");
                    // Failures from earlier rungs are reported even on success, so a fallback that
                    // worked still leaves a trace.
                    if (failures.Count > 0)
                        Diagnostics.Shared.ReportAudioStartFailure(failures, device ?? "");
                    // The watchdog starts last, once a source is held; before that a stall could
                    // not be told from a start that never happened.
                    StartMonitor();
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    string detail = Describe(ex);
                    failures.Add((device, detail));
                    Log.Error("Audio", $"Capture rejected ({device}): {detail}");
                }
            }

            if (failures.Count > 0)
                Diagnostics.Shared.ReportAudioStartFailure(failures, null);
            // A ladder that names no connected input is the same condition as no microphone at
            // all — say that, rather than admitting a failure we have not yet tried anything against.
            if (!reachable || last is RecorderException { Error: RecorderError.NoInputDevice })
                throw new RecorderException(RecorderError.NoInputDevice);
            throw new RecorderException(RecorderError.CaptureFailed, last is null ? null : Describe(last));
        }
    });

    /// <summary>
    /// Binds a source and subscribes before the first buffer can arrive. A rung that will not open
    /// must leave no trace — no armed stop, no taken slot — or the ladder behind it could hand over
    /// a take that never happened.
    /// </summary>
    private void Attach(string? uid, int rung)
    {
        // Handlers are wired before Start, so a buffer or stop delivered during Start is not lost.
        var source = _backend.Create(uid);
        source.OnPcm = Consume;
        source.OnStopped = error => OnSourceStopped(source, error);
        try
        {
            source.Start();
        }
        catch
        {
            // The stop handler is cleared before disposal so the dispose itself cannot trigger a
            // recovery for a source that was never held.
            source.OnStopped = null;
            source.Dispose();
            throw;
        }
        // The source is recorded only after Start returns; a throwing rung leaves _source, the
        // tried sets and the active UID untouched.
        _source = source;
        // Restarts pass -1, so reopening the same device marks no ladder rung as used.
        if (rung >= 0) _triedRungs.Add(rung);
        // The default device is recorded under the empty string, because its Uid is null.
        _triedUids.Add(source.Uid ?? "");
        _activeUid = source.Uid;
        lock (_samplesLock) _activeName = source.Name;
    }

    private static string Describe(Exception e) => e switch
    {
        RecorderException re => re.Detail ?? re.Error.ToString(),
        System.Runtime.InteropServices.COMException co => $"{co.Message} (0x{co.HResult:X8})",
        _ => e.Message,
    };

    /// <summary>
    /// A capture stopped while a take was running — the device vanished, or the system threw the
    /// microphone away from under its previous handle. Recovery runs off the audio thread.
    /// </summary>
    private void OnSourceStopped(ICaptureSource source, Exception? error)
    {
        int take;
        // The take is captured now, on the audio thread, so a recovery that runs after a stop or a
        // new start can tell it is stale.
        lock (_samplesLock) take = _take;
        _ = Task.Run(() => Recover(source, error, take));
    }

    private void Recover(ICaptureSource source, Exception? error, int take)
    {
        lock (_op)
        {
            bool running, ours;
            lock (_samplesLock) { running = _running; ours = take == _take; }
            // A take can end — or a new one begin — while this was queued behind the lock.
            if (!running || !ours || !ReferenceEquals(_source, source)) return;

            string reason = error switch { null => "no error", _ => Describe(error) };
            Log.Error("Audio", $"Capture stopped mid-take on {_activeName}: {reason}");
            // Cleared before disposal so a Tick or a repeated stop report finds no source to act
            // on; a release that throws does not stop the recovery.
            TearDownSource();

            bool dead = false;
            // A handover whose device then refuses to open must not stop the recovery — it stops being a
            // candidate, exactly as at start, and the next reading of the live ladder runs.
            while (true)
            {
                // The default is read fresh on every pass, so a handover follows whatever the
                // system currently calls default.
                var step = CaptureRecovery.Next(
                    _restartsLeft, sameDeviceUsable: !dead && (_activeUid is null || _backend.IsConnected(_activeUid)),
                    _ladder, _triedRungs, _backend.IsConnected, _backend.LiveDefault(), _triedUids);
                switch (step.Kind)
                {
                    case CaptureRecovery.StepKind.Restart:
                        // The restart budget is spent even when the restart fails, so a device
                        // that keeps dying cannot loop for ever.
                        _restartsLeft--;
                        try
                        {
                            Attach(_activeUid, rung: -1);
                            Log.Info("Audio", $"Capture restarted mid-take on {_activeName} ({_restartsLeft} restarts left)");
                            return;
                        }
                        catch (Exception ex)
                        {
                            // After a failed restart, later passes will not restart again; they
                            // try a handover or give up.
                            dead = true;
                            Log.Error("Audio", $"Restart on {_activeName} failed: {Describe(ex)}");
                        }
                        break;
                    case CaptureRecovery.StepKind.Handover:
                        string vanished = _activeName;
                        try
                        {
                            Attach(step.Uid, step.Rung);
                            Log.Info("Audio", $"Take moved from {vanished} to {_activeName} ({SampleCount()} PCM bytes kept)");
                            return;
                        }
                        catch (Exception ex)
                        {
                            // A refused handover is marked tried so the next pass moves on rather
                            // than picking it again.
                            if (step.Rung >= 0) _triedRungs.Add(step.Rung);
                            if (step.Uid is not null) _triedUids.Add(step.Uid);
                            Log.Error("Audio", $"Handover to {_backend.Describe(step.Uid)} failed: {Describe(ex)}");
                        }
                        break;
                    // Giving up leaves _running true and keeps the samples, so a later stop still
                    // returns what was captured.
                    default:
                        Log.Error("Audio", $"Capture could not recover; the take keeps {SampleCount()} PCM bytes");
                        return;
                }
            }
        }
    }

    /// <summary>
    /// Length under the sample lock — PCM is appended there.
    /// </summary>
    private int SampleCount() { lock (_samplesLock) return (int)_samples.Length; }

    /// <summary>
    /// Watches a running take from a timer rather than trusting the driver's word.
    /// <see cref="ICaptureSource.OnStopped"/> is not always delivered, so a source that has gone
    /// quiet for too long is treated as stopped. A late-but-real callback still loses to this one,
    /// because <see cref="Recover"/> ignores a source it is no longer holding.
    /// </summary>
    private System.Threading.Timer? _monitor;
    private DateTime _lastHeartbeat;
    private long _heartbeatBytes;

    private void StartMonitor()
    {
        _lastHeartbeat = DateTime.UtcNow;
        _heartbeatBytes = SampleCount();
        // The take is fixed into the timer so a tick that fires after a stop or a new start
        // returns without acting.
        int take = _take;
        // Checks every 250 ms, starting 250 ms after the take begins.
        _monitor = new System.Threading.Timer(_ => Tick(take), null, 250, 250);
    }

    private void StopMonitor()
    {
        _monitor?.Dispose();
        _monitor = null;
    }

    private void Tick(int take)
    {
        // Never wait on this — Stop takes the same lock and must not put a timer before it.
        if (!Monitor.TryEnter(_op)) return;
        ICaptureSource? stalled = null;
        try
        {
            bool running; lock (_samplesLock) running = _running;
            if (!running || take != _take) return;

            var source = _source;   // a handover already swaps this — under _op, so not here
            if (source is not null
                && CaptureRecovery.IsStalled(running: true, DateTime.UtcNow - source.LastBufferUtc))
                stalled = source;

            // The heartbeat logs at most once a second, even though ticks come every 250 ms.
            if (ServerFlags.AdvancedDiagnostics && DateTime.UtcNow - _lastHeartbeat >= TimeSpan.FromSeconds(1))
            {
                _lastHeartbeat = DateTime.UtcNow;
                long bytes; float peak;
                lock (_samplesLock) { bytes = _samples.Length; peak = _peakRms; }
                long delta = bytes - _heartbeatBytes;
                _heartbeatBytes = bytes;
                Log.Info("Audio", $"[diag] heartbeat: +{delta} bytes, running {source is not null}, peak {peak:0.0000}, on {_activeName}");
            }
        }
        finally
        {
            Monitor.Exit(_op);
        }
        // Outside the lock: the normal recovery path takes _op itself.
        if (stalled is not null)
            OnSourceStopped(stalled, new TimeoutException($"no audio for {CaptureRecovery.StallAfter.TotalMilliseconds:0} ms"));
    }

    /// <summary>
    /// 16-bit LE mono — two bytes a sample, so the amplitude is just the pair read as
    /// signed, over 32768. The raw buffers feed both the recording and the level meters.
    /// </summary>
    private void Consume(byte[] pcm, int count)
    {
        float sumOfSquares = 0;
        // An odd trailing byte is ignored by the meter but still written to the recording below.
        int samples = count / 2;
        for (int i = 0; i < samples; i++)
        {
            // The bytes are read little-endian and cast to short to keep the sign; for example
            // 0x00,0x80 gives -32768 and so -1.0.
            float s = (short)(pcm[i * 2] | (pcm[i * 2 + 1] << 8)) / 32768f;
            sumOfSquares += s * s;
        }
        // An empty buffer reports level 0 rather than dividing by zero.
        float rms = samples > 0 ? MathF.Sqrt(sumOfSquares / samples) : 0f;

        lock (_samplesLock)
        {
            _samples.Write(pcm, 0, count);
            if (rms > _peakRms) _peakRms = rms;
        }

        // Map RMS to a 0..1 level: roughly -80 dB reads as silence, about -14 dB as full scale.
        float level = Math.Min(1f, Math.Max(0f, (MathF.Log10(MathF.Max(rms, 0.0001f)) + 4.0f) / 3.3f));
        OnLevel?.Invoke(level);
        OnRawLevel?.Invoke(rms);
    }

    public System.Action<float>? OnLevel;
    public System.Action<float>? OnRawLevel;

    /// <summary>A take whose input never rose above this is recorded, but worth a second look.</summary>
    public const float QuietInputRms = 0.01f;
    /// <summary>
    /// Below this nothing is listening at all — this names "the microphone path is dead",
    /// nothing milder.
    /// </summary>
    public const float DeadInputRms = 0.0008f;

    /// <summary>The loudest audio level reached so far in this take, 0–1 RMS.</summary>
    public float PeakRms { get { lock (_samplesLock) return _peakRms; } }

    /// <summary>
    /// Every byte captured but not yet handed out. One copy, frozen at call time: the
    /// streaming sender reads it on its own thread while the audio thread may be about to write
    /// more, and handing it out as we go would both block that thread and let samples count twice.
    /// </summary>
    public byte[] DrainNewSamples()
    {
        lock (_samplesLock)
        {
            // Appends only happen under this lock, so end is a stable cut point for this drain.
            int end = (int)_samples.Length;
            if (_drained >= end) return [];
            // GetBuffer avoids copying the whole take; only bytes below Length are valid, and only
            // those are copied.
            var buf = _samples.GetBuffer();
            var data = new byte[end - _drained];
            Array.Copy(buf, _drained, data, 0, data.Length);
            _drained = end;
            return data;
        }
    }

    /// <summary>
    /// Stops the take and returns the whole recording as a WAV file.
    /// </summary>
    public async Task<byte[]> StopAsync() => (await StopWithPeakAsync()).Wav;

    /// <summary>
    /// Stops the take and carries its measured peak level and device with the recording — the
    /// capture path measured the peak as it buffered the samples.
    /// </summary>
    public Task<Stopped> StopWithPeakAsync() => Task.Run(() =>
    {
        lock (_op)
        {
            StopMonitor();
            TearDownSource();
            byte[] pcm;
            float peak;
            string device;
            lock (_samplesLock)
            {
                _running = false;
                // Bumping the take under the sample lock makes any queued recovery see its take
                // has ended.
                _take++;   // any recovery still in flight now knows its take is gone
                // The PCM is copied before clearing, so the returned WAV is whole even though the
                // buffer is reused.
                pcm = _samples.ToArray();
                _samples.SetLength(0);
                _drained = 0;
                peak = _peakRms;
                device = _activeName;
            }
            Log.Info("Audio", $"Recording stopped, {pcm.Length} PCM bytes from {device}, peak RMS {peak:0.0000}");
            return new Stopped(WavFile(pcm), peak, device);
        }
    });

    /// <summary>
    /// Abort without keeping anything. Fire-and-forget is the whole point: a short tap must return
    /// to the UI instantly, and a late failure here has nowhere to be reported — the recording was
    /// never going to be used.
    /// </summary>
    public void Cancel() => _ = Task.Run(() =>
    {
        lock (_op)
        {
            StopMonitor();
            TearDownSource();
            lock (_samplesLock)
            {
                _running = false;
                // Like a stop, this moves the take on so any pending recovery or tick abandons it.
                _take++;
                _samples.SetLength(0);
                _drained = 0;
            }
        }
    });

    /// <summary>
    /// Releases the source's event subscriptions <i>before</i> anything else can run — they are
    /// what keep a dead source reachable, and what would let a stray callback land in a take that
    /// no longer exists. Disposal is best-effort: a source that will not release cleanly must not
    /// take the recorder down with it.
    /// </summary>
    private void TearDownSource()
    {
        // _source is cleared before the handlers come off, so nothing can reach this source
        // through the recorder again.
        var source = _source;
        _source = null;
        if (source is null) return;
        source.OnStopped = null;
        source.OnPcm = null;
        try { source.Dispose(); }
        catch (Exception) { /* a release that throws must not take the stop down */ }
    }

    /// <summary>Wraps 16 kHz mono 16-bit PCM in a WAV header. Public for tests.</summary>
    public static byte[] WavFile(byte[] pcm)
    {
        using var ms = new MemoryStream(44 + pcm.Length);
        using (var w = new BinaryWriter(ms))
        {
            w.Write("RIFF"u8.ToArray());
            // The RIFF size counts everything after its own eight bytes: 36 bytes of header plus
            // the data, so 32,000 PCM bytes give 32,036.
            w.Write((uint)(36 + pcm.Length));
            w.Write("WAVE"u8.ToArray());
            w.Write("fmt "u8.ToArray());
            // The fmt chunk is 16 bytes long for plain PCM.
            w.Write((uint)16);
            w.Write((ushort)1);                  // PCM
            w.Write((ushort)1);                  // mono
            w.Write((uint)SampleRate);
            // At 16 kHz and two bytes a sample that is 32,000 bytes a second.
            w.Write((uint)(SampleRate * 2));     // byte rate
            w.Write((ushort)2);                  // block align
            w.Write((ushort)16);                 // bits per sample
            w.Write("data"u8.ToArray());
            w.Write((uint)pcm.Length);
            w.Write(pcm);
            w.Flush();
            return ms.ToArray();
        }
    }

    public sealed record Stopped(byte[] Wav, float Peak, string? Device);

    /// <summary>
    /// The device's native channel layout down to mono — averages whole frames, so a channel split
    /// on an odd frame can never offset the two.
    /// </summary>
    internal sealed class MonoMix : ISampleProvider
    {
        private readonly ISampleProvider _source;

        public WaveFormat WaveFormat { get; }

        private float[] _scratch = [];

        public MonoMix(ISampleProvider source)
        {
            _source = source;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            int channels = _source.WaveFormat.Channels;
            // count is in output frames; the source is asked for that many frames across all its
            // channels.
            int need = count * channels;
            if (_scratch.Length < need) _scratch = new float[need];

            // Integer division drops a partial trailing frame, so channel sums always start on a
            // frame boundary.
            int framesIn = _source.Read(_scratch, 0, need) / channels;
            for (int f = 0; f < framesIn; f++)
            {
                float sum = 0;
                for (int c = 0; c < channels; c++) sum += _scratch[f * channels + c];
                buffer[offset + f] = sum / channels;
            }
            return framesIn;
        }
    }
}
