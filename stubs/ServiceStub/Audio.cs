// Part of the stand-in for the NorneVik service (see Program.cs): its stand-in for speech recognition.
// No recogniser can be had here, so the "transcript" describes the audio actually received — its
// length, how much of it is above a speech level, and its loudness — computed from the samples.
using System.Globalization;

namespace ServiceStub;

public sealed record Heard(double Seconds, double VoicedSeconds, double RmsDb, double PeakDb)
{
    /// <summary>Speech is present when at least a tenth of a second of 20 ms frames is above -40 dBFS.</summary>
    public bool Speech => VoicedSeconds >= 0.1;

    public string Describe() => string.Format(CultureInfo.InvariantCulture,
        "heard {0:0.0} seconds of audio with {1:0.0} seconds of speech at an average level of {2:0} dBFS peaking at {3:0} dBFS",
        Seconds, VoicedSeconds, RmsDb, PeakDb);
}

public static class Audio
{
    /// <summary>Raw 16-bit little-endian mono PCM, as the streamed slices and the tail carry it.</summary>
    public static short[] Pcm16(byte[] bytes)
    {
        var samples = new short[bytes.Length / 2];
        Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 2);
        return samples;
    }

    /// <summary>The first channel of a 16-bit PCM WAV, or null when the bytes are not one.</summary>
    public static short[]? FromWav(byte[] b, out int rate)
    {
        rate = 16000;
        if (b.Length < 12 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F' || b[8] != 'W' || b[9] != 'A' || b[10] != 'V' || b[11] != 'E') return null;
        int channels = 0, bits = 0, format = 0;
        for (var at = 12; at + 8 <= b.Length;)
        {
            var id = System.Text.Encoding.ASCII.GetString(b, at, 4);
            var size = (int)Math.Min(BitConverter.ToUInt32(b, at + 4), (uint)(b.Length - at - 8));
            if (id == "fmt " && size >= 16)
            {
                format = BitConverter.ToUInt16(b, at + 8);
                channels = BitConverter.ToUInt16(b, at + 10);
                rate = BitConverter.ToInt32(b, at + 12);
                bits = BitConverter.ToUInt16(b, at + 22);
            }
            else if (id == "data")
            {
                if (format is not (1 or 0xFFFE) || bits != 16 || channels < 1 || rate <= 0) return null;
                var frames = size / (2 * channels);
                var samples = new short[frames];
                for (var i = 0; i < frames; i++) samples[i] = BitConverter.ToInt16(b, at + 8 + i * 2 * channels);
                return samples;
            }
            at += 8 + size + (size & 1);
        }
        return null;
    }

    static double Db(double level) => level <= 0 ? -96 : Math.Max(-96, 20 * Math.Log10(level / 32768.0));

    public static Heard Analyze(short[] samples, int rate)
    {
        if (samples.Length == 0) return new(0, 0, -96, -96);
        double sum = 0, peak = 0;
        var frame = Math.Max(1, rate / 50);
        var voiced = 0;
        for (var start = 0; start < samples.Length; start += frame)
        {
            double frameSum = 0;
            var end = Math.Min(samples.Length, start + frame);
            for (var i = start; i < end; i++)
            {
                double s = samples[i];
                frameSum += s * s;
                peak = Math.Max(peak, Math.Abs(s));
            }
            sum += frameSum;
            if (Db(Math.Sqrt(frameSum / (end - start))) > -40) voiced += end - start;
        }
        return new((double)samples.Length / rate, (double)voiced / rate, Db(Math.Sqrt(sum / samples.Length)), Db(peak));
    }
}
