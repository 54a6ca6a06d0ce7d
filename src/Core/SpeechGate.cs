namespace NorneVik.Core;

/// <summary>
/// Sits between a held key and the wire. While no speech has been detected, up to half
/// a second of audio is kept as a pre-roll and sent verbatim once speech starts, so the
/// first word is not clipped. A four-state machine follows the detector so that a short
/// pause does not end a phrase.
/// 
/// <para>It never acts on silence itself: <see cref="Tick"/> only reports a nudge for the
/// caller to show or act on.</para>
/// </summary>
public sealed class SpeechGate
{
    public enum NudgeKind { Quiet, StillThere, Stopping, NoSpeech, AutoFinish }

    public sealed record Nudge(NudgeKind Kind, int Seconds = 0);

    enum State { Awaiting, Speaking, Paused, Quiet }

    IVoiceDetector _detector;
    State _state;
    double _since;
    readonly List<short> _partial = new(), _ring = new(), _held = new();
    bool _voice;

    public SpeechGate(IVoiceDetector detector, double now, bool speaking = false)
    {
        _detector = detector;
        _state = speaking ? State.Speaking : State.Awaiting;
        _since = now;
    }

    public bool IsQuiet => _state == State.Quiet;
    public long SentSamples { get; private set; }

    /// <summary>
    /// A hop of 512 samples at 16 kHz is 32 ms; the detector scores one hop at a time.
    /// </summary>
    public const int SampleRate = 16000, HopSamples = 512;

    /// <summary>
    /// 8000 samples is half a second each for the pre-roll and the tail.
    /// </summary>
    public const int LeadInSamples = 8000, TailSamples = 8000;
    public const double PauseSeconds = 1.5;

    public short[] Ingest(short[] samples, double at)
    {
        _partial.AddRange(samples);
        var outbound = new List<short>();
        var taken = 0;

        while (_partial.Count - taken >= HopSamples)
        {
            var hop = _partial.GetRange(taken, HopSamples).ToArray();
            taken += HopSamples;
            // Time of this hop's start: at marks the end of everything received, so unprocessed
            // samples after it are subtracted. With 512 left over and this hop, 1024 samples back
            // is 64 ms.
            var hopAt = at - (_partial.Count - taken + HopSamples) / (double)SampleRate;

            var score = _detector.VoiceScore(hop);
            // two thresholds: voice starts at 0.5 and only ends below 0.35, so a score
            // hovering between them keeps the current state.
            if (score >= 0.5f) _voice = true;
            else if (score < 0.35f) _voice = false;

            switch (_state)
            {
                case State.Awaiting:
                case State.Quiet:
                    if (_voice)
                    {
                        outbound.AddRange(_ring);
                        outbound.AddRange(hop);
                        _ring.Clear();
                        _state = State.Speaking;
                    }
                    else
                    {
                        _ring.AddRange(hop);
                        // Keep only the newest half second, so the pre-roll never grows past
                        // LeadInSamples.
                        if (_ring.Count > LeadInSamples) _ring.RemoveRange(0, _ring.Count - LeadInSamples);
                    }
                    break;

                case State.Speaking:
                    if (_voice) outbound.AddRange(hop);
                    else
                    {
                        _state = State.Paused;
                        // The pause clock starts at the first non-voice hop, which Tick measures
                        // from.
                        _since = hopAt;
                        _held.AddRange(hop);
                    }
                    break;

                case State.Paused:
                    _held.AddRange(hop);
                    if (_voice)
                    {
                        outbound.AddRange(_held);
                        _held.Clear();
                        _state = State.Speaking;
                    }
                    else if (_held.Count > PauseSeconds * SampleRate)
                    {
                        // The first half second of the pause is sent as a tail; up to another half
                        // second after it seeds the pre-roll for the next phrase.
                        outbound.AddRange(_held.Take(LeadInSamples));
                        _ring.AddRange(_held.Skip(LeadInSamples).TakeLast(TailSamples));
                        _held.Clear();
                        _state = State.Quiet;
                    }
                    break;
            }
        }

        // Unconsumed samples shorter than a hop stay in _partial for the next call.
        if (taken > 0) _partial.RemoveRange(0, taken);
        SentSamples += outbound.Count;
        return outbound.ToArray();
    }

    public short[] Flush()
    {
        // A trailing fragment shorter than a hop is zero-padded and scored, so a word spoken just
        // before key-up is not dropped while still Awaiting.
        if (_state == State.Awaiting && _partial.Count > 0 && _detector.VoiceScore(LastHop()) >= 0.5f)
            _state = State.Quiet;
        // Speaking falls to the default and sends only the leftover fragment; Awaiting sends
        // nothing, since no speech was heard.
        var out_ = _state switch
        {
            State.Awaiting => Array.Empty<short>(),
            State.Paused => _held.Concat(_partial).ToArray(),
            State.Quiet => _ring.Concat(_partial).ToArray(),
            _ => _partial.ToArray(),
        };
        _partial.Clear();
        _ring.Clear();
        _held.Clear();
        SentSamples += out_.Length;
        return out_;

        short[] LastHop()
        {
            var hop = new short[HopSamples];
            _partial.CopyTo(hop);
            return hop;
        }
    }

    /// <summary>
    /// Seconds. Paused or Quiet: StillThere at 30, Stopping from 80 with a countdown, AutoFinish at
    /// 90.
    /// </summary>
    const double QuietAfter = 15, Reengage = 30, Inquire = 60, Warn = 20, Give_Up = 10;

    /// <paramref name="at"/> is a clock the caller shares with <see cref="Ingest"/>.
    public Nudge? Tick(double at)
    {
        var gap = at - _since;
        return _state switch
        {
            State.Awaiting when gap >= Inquire => new(NudgeKind.NoSpeech),
            State.Awaiting when gap >= QuietAfter => new(NudgeKind.Quiet),
            State.Paused or State.Quiet when gap >= Inquire + Warn + Give_Up => new(NudgeKind.AutoFinish),
            State.Paused or State.Quiet when gap >= Inquire + Warn => new(NudgeKind.Stopping, (int)Math.Ceiling(Inquire + Warn + Give_Up - gap)),
            State.Paused or State.Quiet when gap >= Reengage => new(NudgeKind.StillThere),
            _ => null,
        };
    }

    /// <summary>
    /// Little-endian 16-bit PCM; an odd trailing byte is dropped.
    /// </summary>
    public static short[] Samples(byte[] pcm)
    {
        var s = new short[pcm.Length / 2];
        Buffer.BlockCopy(pcm, 0, s, 0, s.Length * 2);
        return s;
    }

    public static byte[] Pcm(short[] samples)
    {
        var b = new byte[samples.Length * 2];
        Buffer.BlockCopy(samples, 0, b, 0, b.Length);
        return b;
    }
}
