using System;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace NorneVik.Platform;

/// <summary>
/// One microphone through WASAPI shared mode. The device delivers its own mix format — usually 32-bit float, 44.1 or
/// 48 kHz, one or more channels; each buffer is mixed down to mono, resampled and written out as the 16 kHz 16-bit
/// little-endian PCM <see cref="AudioRecorder"/> records.
/// </summary>
internal sealed class WasapiSource : ICaptureSource
{
    private readonly MMDevice _device;
    private readonly WasapiCapture _capture;
    /// <summary>The device's buffers, queued for the conversion chain to pull from.</summary>
    private readonly BufferedWaveProvider _incoming;
    private readonly IWaveProvider _converted;
    private readonly byte[] _out = new byte[AudioRecorder.SampleRate * 2 / 5];
    private long _lastBufferTicks = DateTime.UtcNow.Ticks;

    public WasapiSource(MMDevice device)
    {
        _device = device;
        Name = device.FriendlyName;
        Uid = device.ID;
        _capture = new WasapiCapture(device);
        var native = Plain(_capture.WaveFormat);
        SourceRate = native.SampleRate;
        _incoming = new BufferedWaveProvider(native) { ReadFully = false, BufferDuration = TimeSpan.FromSeconds(5), DiscardOnBufferOverflow = true };
        ISampleProvider mono = new AudioRecorder.MonoMix(_incoming.ToSampleProvider());
        if (native.SampleRate != AudioRecorder.SampleRate)
            mono = new WdlResamplingSampleProvider(mono, AudioRecorder.SampleRate);
        _converted = new SampleToWaveProvider16(mono);
        _capture.DataAvailable += OnData;
        _capture.RecordingStopped += (_, e) => OnStopped?.Invoke(e.Exception!);
    }

    public string Name { get; }
    public string Uid { get; }
    public int SourceRate { get; }
    public DateTime LastBufferUtc => new(System.Threading.Interlocked.Read(ref _lastBufferTicks), DateTimeKind.Utc);
    public Action<byte[], int> OnPcm { get; set; } = (_, _) => { };
    public Action<Exception> OnStopped { get; set; } = _ => { };

    public void Start() => _capture.StartRecording();

    private void OnData(object? sender, WaveInEventArgs e)
    {
        System.Threading.Interlocked.Exchange(ref _lastBufferTicks, DateTime.UtcNow.Ticks);
        _incoming.AddSamples(e.Buffer, 0, e.BytesRecorded);
        int read;
        while ((read = _converted.Read(_out, 0, _out.Length)) > 0)
            OnPcm?.Invoke(_out, read);
    }

    /// <summary>
    /// The mix format as plain PCM or IEEE float. WASAPI describes it as WAVE_FORMAT_EXTENSIBLE, whose sample layout is
    /// the same; the sample converters read the plain tags.
    /// </summary>
    private static WaveFormat Plain(WaveFormat format)
    {
        if (format is not WaveFormatExtensible extensible) return format;
        return extensible.SubFormat == NAudio.Dmo.AudioMediaSubtypes.MEDIASUBTYPE_IEEE_FLOAT
            ? WaveFormat.CreateIeeeFloatWaveFormat(format.SampleRate, format.Channels)
            : new WaveFormat(format.SampleRate, format.BitsPerSample, format.Channels);
    }

    public void Dispose()
    {
        _capture.DataAvailable -= OnData;
        try { _capture.StopRecording(); } catch (Exception) { }
        _capture.Dispose();
        _device.Dispose();
    }
}
