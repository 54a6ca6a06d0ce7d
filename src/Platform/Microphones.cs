using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Collections.Generic;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wave;
using System.Linq;
using System;

namespace NorneVik.Platform
{
    using Core;
    
    /// <summary>
    /// Holds the connected devices, the system default, their kinds and the resolved microphone,
    /// all read and written under _gate. Changes reach listeners through Raise.
    /// </summary>
    public sealed class MicrophoneSelection : Observable
    {
        public static readonly MicrophoneSelection Shared = new MicrophoneSelection();
        private readonly object _gate = new object();
        private ResolvedMic _resolved;
        private IReadOnlyList<AudioDevice> _connected = Array.Empty<AudioDevice>();
        private AudioDevice _systemDefault;
        private IReadOnlyDictionary<string, MicKind> _kinds = new Dictionary<string, MicKind>();
        private int _listing;
        private bool _listed;
        private bool _fixture;
        private System.Threading.Timer _debounce;
        private MMDeviceEnumerator _enumerator;
        private Listener _listener;
        /// <summary>Raised when the microphone in use changes and the change is worth a note.</summary>
        public Action<MicSwitch> OnSwitch;
        /// <summary>Raised when a device appears after the first listing.</summary>
        public Action OnConnected;
        
        private MicrophoneSelection()
        {
            // Resolved against no devices at all, so Resolved has a value before the first listing
            // lands.
            _resolved = MicResolver.Resolve(Favourites, Array.Empty<AudioDevice>(), null);
        }
        
        public ResolvedMic Resolved { get { lock (_gate) return _resolved; } }
        
        public IReadOnlyList<AudioDevice> Connected { get { lock (_gate) return _connected; } }
        
        public AudioDevice SystemDefault { get { lock (_gate) return _systemDefault; } }
        
        /// <summary>The favourite microphones kept in the settings.</summary>
        private static IReadOnlyList<AudioDevice> Favourites => Settings.Shared.FavouriteMicrophones;
        
        public IReadOnlyList<string> Ladder { get { lock (_gate) return MicResolver.Ladder(_resolved, Favourites, _connected, _systemDefault); } }
        
        /// <summary>The favourite drawn ticked, or null — "system microphone" is drawn ticked when null.</summary>
        public string TickedUid { get { lock (_gate) return MicResolver.TickedUid(_resolved, Favourites); } }
        
        /// <summary>Everything the picker lists, built from the favourites and the connected devices.</summary>
        public IReadOnlyList<MicMenuRow> MenuRows { get { lock (_gate) return MicResolver.MenuRows(Favourites, _connected); } }
        
        /// <summary>
        /// A null uid stands for the system default. A uid with no recorded kind, or no default to
        /// fall back on, reads as MicKind.Generic.
        /// </summary>
        public MicKind KindOf(string uid) { lock (_gate) { var key = uid ?? _systemDefault?.Uid; return key != null && _kinds.TryGetValue(key, out var k) ? k : MicKind.Generic; } }
        
        /// <summary>What a microphone's menu row should read: its name, or that it is not connected. Shared by both menu
        /// builders so they can't drift apart.</summary>
        public static string RowTitle(MicMenuRow row) => row.IsConnected
            ? row.Device.Name
            : L.T("mic.notConnected %@", row.Device.Name);
        
        /// <summary>Starts listening for device changes. Idempotent.</summary>
        public void StartListening()
        {
            lock (_gate)
            {
                // A second call returns here, so the listener and the lid handler below are set up
                // at most once. A fixture instance never listens.
                if (_listener != null || _fixture) return;
                _listener = new Listener(this);
            }
            
            // A lid change relists the devices, as microphones in the lid are dropped while it is shut.
            LidState.Changed += closed => ScheduleRelist();
            
            // Built and registered on a worker thread.
            _ = Task.Run(() =>
            {
                try
                {
                    var enumerator = new MMDeviceEnumerator();
                    // If this throws, _enumerator stays null, and only lid changes and the
                    // start-up listing below bring a relist.
                    enumerator.RegisterEndpointNotificationCallback(_listener);
                    // Kept in a field so the enumerator and its registered callback outlive this
                    // task.
                    _enumerator = enumerator;
                }
                catch (Exception ex)
                {
                    Log.Error("Audio", "Could not listen for audio device changes: " + ex.Message);
                }
                
                LidState.Start();
                
                // Start-up has to be noticed without waiting for the next device change.
                DevicesDidChange();
            });
        }
        
        internal void ScheduleRelist()
        {
            lock (_gate)
            {
                // One timer serves every notification. Each call pushes the due time back to 300
                // ms, so a burst of device events gives one relist 300 ms after the last. The
                // infinite period makes it fire once.
                _debounce ??= new System.Threading.Timer(_ => DevicesDidChange());
                _debounce.Change(TimeSpan.FromMilliseconds(300), System.Threading.Timeout.InfiniteTimeSpan);
            }
        }
        
        /// <summary>Relists the devices on a worker and applies the result on the UI thread; a listing overtaken by a newer
        /// one is dropped.</summary>
        public void DevicesDidChange()
        {
            int generation;
            lock (_gate)
            {
                if (_fixture) return;
                // Each listing takes a number. Its result is applied only if no newer listing has
                // started by the time it reaches the UI thread. If listings 3 and 4 overlap and 3
                // finishes last, 3 is dropped.
                generation = ++_listing;
            }
            
            _ = Task.Run(() =>
            {
                var lidClosed = LidState.IsClosed;
                var described = Microphones.Describe();
                // With the lid shut, the microphones inside it are left out.
                var devices = described.Where(d => !lidClosed || !d.InLid).Select(d => d.Device).ToArray();
                // Built from every described device, so microphones left out while the lid is shut
                // keep their kind. A uid described twice keeps the first kind.
                var kinds = described.GroupBy(d => d.Device.Uid).ToDictionary(g => g.Key, g => g.First().Kind);
                var systemDefault = Microphones.SystemDefault();
                
                OnUi(() =>
                {
                    // The generation check and the swap of _kinds share one lock, so a stale
                    // listing can never replace the kinds. Apply takes the lock itself.
                    lock (_gate) { if (generation != _listing) return; _kinds = kinds; }
                    Apply(devices, systemDefault);
                });
            });
        }
        
        /// <summary>Choosing a device updates the favourites; choosing the system default (null) clears them.</summary>
        public void Choose(string uid)
        {
            if (uid != null)
            {
                AudioDevice device;
                // A uid that is neither connected nor a favourite becomes a device named by its
                // own uid, so it can still be chosen.
                lock (_gate)
                    device = _connected.FirstOrDefault(d => d.Uid == uid) ?? Favourites.FirstOrDefault(d => d.Uid == uid) ?? new AudioDevice(uid, uid);
                Settings.Shared.FavouriteMicrophones = MicResolver.Choosing(device, Favourites);
            }
            else Settings.Shared.FavouriteMicrophones = Array.Empty<AudioDevice>();
            
            Log.Info("Audio", $"microphone chosen (system default: {uid == null})");
            // The user's own choice brings no switch notice. Resolved is raised even when the
            // choice resolves to the same microphone.
            Reresolve(announce: false);
        }
        
        internal void Apply(IReadOnlyList<AudioDevice> connected, AudioDevice systemDefault)
        {
            bool firstListing, listChanged, appeared;
            lock (_gate)
            {
                // Every device looks new on the first listing, so that listing neither announces a
                // switch nor raises OnConnected.
                firstListing = !_listed;
                _listed = true;
                // SequenceEqual compares in order, so a reordered list also counts as changed.
                listChanged = !_connected.SequenceEqual(connected) || _systemDefault != systemDefault;
                // Compared against the old list, so this must come before _connected is replaced.
                appeared = connected.Any(d => _connected.All(c => c.Uid != d.Uid));
                _connected = connected;
                _systemDefault = systemDefault;
            }
            
            if (listChanged) Raise(nameof(Connected));
            // A relist that leaves the same microphone resolved raises nothing further.
            Reresolve(announce: !firstListing, force: false);
            
            if (appeared && !firstListing) OnConnected?.Invoke();
        }
        
        /// <summary>When the resolved microphone is unchanged, <c>Resolved</c> is raised again only if <paramref name="force"/> is set.</summary>
        private void Reresolve(bool announce, bool force = true)
        {
            ResolvedMic previous, now;
            IReadOnlyList<AudioDevice> connected;
            lock (_gate)
            {
                previous = _resolved;
                now = MicResolver.Resolve(Favourites, _connected, _systemDefault);
                connected = _connected;
                _resolved = now;
            }
            
            if (now == previous) { if (force) Raise(nameof(Resolved)); return; }
            
            Raise(nameof(Resolved));
            Log.Info("Audio", $"microphone now {now.Device?.Name ?? "none"} ({now.Reason})");
            
            if (!announce) return;
            if (MicResolver.SwitchNotice(previous, now, connected, Favourites.Count > 0) is { } notice)
                OnSwitch?.Invoke(notice);
        }
        
        private static void OnUi(Action action)
        {
            // Without an Avalonia application, run inline.
            if (Avalonia.Application.Current == null) { action(); return; }
            // Post queues the action, so it runs later on the UI thread rather than before this
            // returns.
            Avalonia.Threading.Dispatcher.UIThread.Post(action);
        }
        
        private sealed class Listener : IMMNotificationClient
        {
            private readonly MicrophoneSelection _owner;
            public Listener(MicrophoneSelection owner) { this._owner = owner; }
            public void OnDeviceStateChanged(string deviceId, DeviceState newState) => _owner.ScheduleRelist();
            public void OnDeviceAdded(string pwstrDeviceId) => _owner.ScheduleRelist();
            public void OnDeviceRemoved(string deviceId) => _owner.ScheduleRelist();
            /// <summary>
            /// Only capture default changes matter here; render default changes are ignored.
            /// </summary>
            public void OnDefaultDeviceChanged(DataFlow flow, Role role, string defaultDeviceId) { if (flow == DataFlow.Capture) _owner.ScheduleRelist(); }
            /// <summary>
            /// Property changes bring no relist.
            /// </summary>
            public void OnPropertyValueChanged(string pwstrDeviceId, PropertyKey key) { }
        }
    }
    /// <summary>
    /// Sends keystrokes tagged with <see cref="HookCore.OwnInjectionTag"/>, so they can be told apart from the user's own.
    /// </summary>
    public static class OwnInput
    {
        /// <summary>
        /// Returns how many events SendInput inserted; fewer than keys.Length means some were
        /// blocked. All keys go in one call, so they are not interleaved with other input.
        /// </summary>
        public static uint SendKeys(params (ushort key, bool down)[] keys)
        {
            var inputs = new INPUT[keys.Length];
            for (var i = 0; i < keys.Length; i++) inputs[i] = new INPUT
            {
                type = Interop.INPUT_KEYBOARD,
                u = new INPUTUNION { ki = new KEYBDINPUT { wVk = keys[i].key, dwFlags = (uint)((keys[i].down ? 0 : Interop.KEYEVENTF_KEYUP) | (IsExtended(keys[i].key) ? Interop.KEYEVENTF_EXTENDEDKEY : 0)), dwExtraInfo = HookCore.OwnInjectionTag } },
            };
            return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        }
        
        /// <summary>Insert is an extended key; sent without KEYEVENTF_EXTENDEDKEY it reads as Numpad 0.</summary>
        private static bool IsExtended(ushort key) => key == Interop.VK_INSERT;
        
        #region Interop
        
        private static class Interop
        {
            public const uint INPUT_KEYBOARD = 1;
            public const uint KEYEVENTF_EXTENDEDKEY = 0x0001;
            public const uint KEYEVENTF_KEYUP       = 0x0002;
            public const ushort VK_INSERT = 0x2D;
        }
        
        [DllImport("user32.dll", SetLastError = true)]
        static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
        
        [StructLayout(LayoutKind.Sequential)]
        private struct INPUT { public uint type; public INPUTUNION u; }
        
        [StructLayout(LayoutKind.Explicit)]
        private struct INPUTUNION
        {
            [FieldOffset(0)] public KEYBDINPUT ki;
            /// <summary>
            /// Present so the union, and so INPUT, has the full size SendInput expects as cbSize.
            /// </summary>
            [FieldOffset(0)] public MOUSEINPUT mi;
        }
        
        [StructLayout(LayoutKind.Sequential)]
        private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }
        
        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }
        #endregion
    }
}
