using NorneVik.Core;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace NorneVik.Platform;
/// <summary>
/// The real thing behind <see cref="IDuckableSession"/> - the per-application volume mixer.
/// Playback endpoints only: an app recording on a microphone (a call client, OBS...) keeps its volume.
/// </summary>
internal static class NAudioSessions
{
    public static IReadOnlyList<IDuckableSession> EnumerateLive()
    {
        var sessions = new List<IDuckableSession>();
        try
        {
            var enumerator = new MMDeviceEnumerator();
            // Only active render devices are listed, so disabled or unplugged outputs are never
            // touched.
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            {
                // This try is per device, so one failing device doesn't drop the sessions found on
                // the others.
                try
                {
                    var manager = device.AudioSessionManager;
                    // Refreshing picks up sessions opened since the manager last enumerated.
                    manager.RefreshSessions();
                    var collection = manager.Sessions;
                    for (var i = 0; i < collection.Count; i++)
                        sessions.Add(new Session(collection[i], device));
                }
                catch (Exception ex)
                {
                    Log.Error("Ducking", $"Couldn't list sessions on {SafeName(device)}: {ex.Message}");
                }
            }
        }
        catch (Exception ex) // no core audio service at all - ducking just has nothing to do
        {
            Log.Error("Ducking", $"Couldn't list output devices: {ex.Message}");
        }
        return sessions;
    }

    private static string SafeName(MMDevice device)
    {
        // FriendlyName can throw on a device that has gone away. The name only feeds the log line.
        try { return device.FriendlyName; } catch { return "a device"; }
    }

    /// <summary>One audio session behind the <see cref="IDuckableSession"/> seam. COM per-element
    /// reads never throw on success; any element can be gone by the next read (a process exited
    /// between enumeration and read), so every one has a benign fallback - the engine re-checks
    /// <see cref="IsExpired"/> before writing.</summary>
    private sealed class Session : IDuckableSession
    {
        private readonly AudioSessionControl _control;
        private readonly MMDevice _device;

        public Session(AudioSessionControl control, MMDevice device)
        {
            _control = control;
            _device = device;
            Identifier = Try(() => control.GetSessionIdentifier, "") ?? "";
            ProcessId = Try(() => control.GetProcessID, 0U);
            IsSystemSounds = Try(() => control.IsSystemSoundsSession, false);
            ProcessName = ProcessId != 0U
                ? Try(() => System.Diagnostics.Process.GetProcessById((int)ProcessId).ProcessName, "") ?? ""
                : "";
        }

        public string Identifier { get; }
        public uint ProcessId { get; }
        public string ProcessName { get; }
        public bool IsSystemSounds { get; }

        // The client-side mute flag, deliberately not "is this session silent": a session
        // momentarily producing no samples reports inactive and must still count as muted
        // by its owner. Stable across a duck, so the restore pass can still rely on it.
        public bool IsMuted => Try(() => _control.SimpleAudioVolume.Mute, false);
        /// <summary>
        /// If the state can't be read, the session counts as expired, so the engine treats it as
        /// gone and won't write to it.
        /// </summary>
        public bool IsExpired => Try(() => _control.State == AudioSessionState.AudioSessionStateExpired, true);
        /// <summary>
        /// Null means unreadable. The engine treats it like an expired session.
        /// </summary>
        public float? Volume => Try<float?>(() => _control.SimpleAudioVolume.Volume, null);

        public bool SetVolume(float value)
        {
            try
            {
                // Out-of-range targets are clamped, so 1.02 is written as 1.0 and -0.1 as 0.
                _control.SimpleAudioVolume.Volume = Math.Clamp(value, 0f, 1f);
                return true;
            }
            catch
            {
                // False lets RecoverStranded count only writes that landed. Glide ignores the
                // result and moves on.
                return false;
            }
        }

        private static T Try<T>(Func<T> read, T fallback)
        {
            try { return read(); } catch { return fallback; }
        }
    }
}
