using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace NorneVik.Core {
    // Shortcuts that would lose to another program. Pure table logic: the seams used to need Win32 and a process list live in
    // LiveEnvironment, a thin adapter on top, so the table is tested without either. The warning and the suggestion are one
    // engine on purpose — a warning that stops would tell the user something is wrong without telling them what to do about it.
    public static partial class ShortcutCollisions {
        private const ushort VkSpace = 32;
        private const ushort VkC = 67;
        private const ushort VkH = 72;

        // Competing dictation apps; one enum serves both the table and the process check.
        public enum App { WisprFlow, Superwhisper, AquaVoice }

        /// <summary>
        /// Every value that is not listed, which is only AquaVoice today, gets the last name. A new
        /// App member would be given that name too until an arm is added for it.
        /// </summary>
        public static string Name(App app) => app switch {
            App.WisprFlow     => "Wispr Flow",
            App.Superwhisper  => "Superwhisper",
            _                 => "Aqua Voice",
        };

        // A claim that holds on every machine.
        private static bool Always(IEnvironment _) => true;

        // A hotkey the OS or another app already owns does not reach this app. Owner is set only for competitors, so the
        // check can tell whether they are running.
        public static IReadOnlyList<Claim> Table => [
            new("voiceTyping",   null, s => IsKey(s, VkH, ModifierMask.Win),
                Always, d => L.T("win.shortcuts.collision.voiceTyping %@", d)),
            new("copilot",       null, s => IsKey(s, VkC, ModifierMask.Win) || IsKey(s, VkSpace, ModifierMask.Alt | ModifierMask.Win),
                Always, d => L.T("win.shortcuts.collision.copilot %@", d)),

            new("copilotKey",    null, s => ChordMask(s) == (ModifierMask.Shift | ModifierMask.Win),
                Always, d => L.T("win.shortcuts.collision.copilotKey %@", d)),
            new("altGr",         null, s => IsChord(s, [ModifierKey.RightAlt]) || ChordMask(s) == (ModifierMask.Control | ModifierMask.Alt),
                e => e.HasAltGrLayout, d => L.T("win.shortcuts.collision.altGr %@", d)),
            // Ctrl+Space toggles CJK input methods; applies only where one is installed.
            new("ime",           null, s => IsKey(s, VkSpace, ModifierMask.Control),
                e => e.HasCjkInputMethod, d => L.T("win.shortcuts.collision.ime %@", d)),
            new("languageSwitch", null, s => (ChordMask(s) == (ModifierMask.Alt | ModifierMask.Shift) && ChordHas(s, ModifierKey.LeftAlt)) || ChordMask(s) == (ModifierMask.Control | ModifierMask.Shift),
                e => e.HasSeveralLayouts, d => L.T("win.shortcuts.collision.languageSwitch %@", d)),

            new("wisprFlow",     App.WisprFlow,    s => ChordMask(s) == (ModifierMask.Control | ModifierMask.Win),
                Always, d => Competitor(d, App.WisprFlow)),
            new("superwhisper",  App.Superwhisper, s => IsKey(s, VkSpace, ModifierMask.Control),
                Always, d => Competitor(d, App.Superwhisper)),
            // A bare Alt chord is unusual enough that simply having it bound reads as Aqua's.
            new("aquaVoice",     App.AquaVoice,    s => s is Shortcut.ModifierChord { Codes.Count: 1 } && ChordMask(s) == ModifierMask.Alt,
                Always, d => Competitor(d, App.AquaVoice)),
        ];

        /// <summary>
        /// Competitor messages fill in two values: the shortcut's display string and the
        /// competitor's name.
        /// </summary>
        private static string Competitor(string display, App app)        => L.T("win.shortcuts.collision.competitor %@ %@", display, Name(app));
        private static string CompetitorRunning(string display, App app) => L.T("win.shortcuts.collision.competitorRunning %@ %@", display, Name(app));

        // Dictation defaults only, for now — exactly the sets a user is most likely to look at. Order is preference.
        public static IReadOnlyList<Shortcut> Candidates => [
            new Shortcut.ModifierChord([ModifierKey.LeftWin, ModifierKey.LeftAlt]),  // Win+Alt
            new Shortcut.ModifierChord([ModifierKey.LeftControl, ModifierKey.LeftAlt]), // Ctrl+Alt
            new Shortcut.ModifierChord([ModifierKey.RightControl]),                      // Right Ctrl alone
            new Shortcut.ModifierChord([ModifierKey.LeftControl, ModifierKey.LeftWin]),  // Ctrl+Win
        ];

        // The environment used when a caller passes none; tests pass their own.
        public static IEnvironment Environment { get; set; } = new LiveEnvironment();

        public static Collision? Check(Shortcut shortcut, IEnvironment? environment = null) {
            IEnvironment host = environment ?? Environment;
            Collision? found = null;
            foreach (Claim claim in Table) {
                if (!claim.Matches(shortcut) || !claim.Applies(host)) continue;
                string display = shortcut.DisplayString;
                Collision hit;
                if (claim.Owner is { } app) {
                    bool running = host.IsRunning(app);
                    // When a competitor is running, its own message is replaced by the running
                    // variant. When it is not running, the claim's competitor message is used.
                    hit = new Collision(claim, running ? Severity.CompetitorRunning : Severity.Competitor,
                        running ? CompetitorRunning(display, app) : claim.Message(display));
                } else {
                    hit = new Collision(claim, Severity.System, claim.Message(display));
                }
                // Severity is compared as a number, so of several matching claims the highest one
                // wins. When two claims are equal the earlier one in the table stays, because only
                // a strictly greater value replaces it.
                if (found is null || hit.Severity > found.Severity) found = hit; // of several, the one worth saying
            }
            return found;
        }

        // Names the first candidate that is neither the colliding one, the other build's default nor taken, and that meets
        // no claim worse than a competitor which is not running.
        public static Shortcut? Suggest(Shortcut colliding, Func<Shortcut, bool> isTaken, IEnvironment? environment = null) {
            foreach (Shortcut candidate in Candidates) {
                // The chord being warned about is skipped even though it might check clean here,
                // and so is the other build's default, so the suggestion never offers either one.
                if (candidate.Equals(colliding) || candidate.Equals(Shortcut.OtherBuildDefault) || isTaken(candidate)) continue;
                Collision? clash = Check(candidate, environment);
                // A competitor that is bound to the chord but not running still passes, since it
                // only matters once it runs. A system claim or a running competitor rules the
                // candidate out.
                if (clash is null || clash.Severity == Severity.Competitor) return candidate;
            }
            return null;
        }

        // How the settings window uses it: one sentence and an offer, for exactly the chord the user is looking at. Null when
        // the index is out of range or when there is nothing worth saying.
        public static Advice? AdviceFor(ShortcutBinding binding, int index, IEnvironment? environment = null) {
            IReadOnlyList<Shortcut> chords = ShortcutBindingInfo.Current(binding);
            // Both a negative index and one past the end return null instead of throwing.
            if (index < 0 || index >= chords.Count) return null;
            Shortcut current = chords[index];
            Collision? hit = Check(current, environment);
            if (hit is null) return null;
            // The current index is passed to ConflictFor, so the chord can be judged against the
            // binding's other chords without counting its own slot as taken.
            Shortcut? suggestion = Suggest(current, candidate => ShortcutBindingInfo.ConflictFor(binding, candidate, index) is not null, environment);
            return new Advice(hit, suggestion);
        }

        // The card's sentence belongs to Dictation, so the settings window asks here rather than keeping its own copy of the
        // list. Null when there is nothing to say.
        public static (int Index, Advice Advice)? FirstDictationAdvice(IEnvironment? environment = null) {
            IReadOnlyList<Shortcut> chords = ShortcutBindingInfo.Current(ShortcutBinding.Dictation);
            // The loop returns the first chord that produces advice, so later chords are not
            // checked once one does.
            for (int i = 0; i < chords.Count; i++) {
                if (AdviceFor(ShortcutBinding.Dictation, i, environment) is { } advice) return (i, advice);
            }
            return null;
        }

        // ---- matching helpers
        // A key with its modifiers is a Key; modifiers pressed alone are a ModifierChord, even when only one is involved.
        private static bool IsKey(Shortcut s, ushort code, ModifierMask mods) => s is Shortcut.Key k && k.Code == code && k.Modifiers == mods;

        // Only a ModifierChord has a chord mask; anything else reads as none.
        private static ModifierMask ChordMask(Shortcut s) {
            if (s is not Shortcut.ModifierChord chord) return ModifierMask.None;
            ModifierMask mask = ModifierMask.None;
            // Left and right keys can map to the same mask bit, so Left Alt and Right Alt together
            // give the same mask as Alt alone.
            foreach (ushort code in chord.Codes) mask |= ModifierKey.MaskFor(code);
            return mask;
        }
        private static bool ChordHas(Shortcut s, ushort code) => s is Shortcut.ModifierChord chord && chord.Codes.Contains(code);
        // Exactly these modifiers held alone, in any order.
        private static bool IsChord(Shortcut s, IReadOnlyList<ushort> codes) => s is Shortcut.ModifierChord chord && chord.Equals(new Shortcut.ModifierChord(codes));

        public sealed record Claim(string Id, App? Owner, Func<Shortcut, bool> Matches, Func<IEnvironment, bool> Applies, Func<string, string> Message);

        public sealed record Collision(Claim Claim, Severity Severity, string Message);

        // Ordered so that the larger value is the one worth reporting.
        public enum Severity { Competitor = 1, System = 2, CompetitorRunning = 3 }

        // Suggestion is null when everything nearby is taken or itself invalid: the warning stands without one rather than
        // inventing a default the user did not agree to.
        public sealed record Advice(Collision Collision, Shortcut? Suggestion);

        public interface IEnvironment {
            bool HasAltGrLayout { get; }
            bool HasCjkInputMethod { get; }
            bool HasSeveralLayouts { get; }
            bool IsRunning(App app);
        }

        // A fixed environment for the tests, which would otherwise depend on the layouts and processes of whatever machine
        // runs them. The default is deliberately the quiet one.
        public sealed record FixedEnvironment(bool HasAltGrLayout = false, bool HasCjkInputMethod = false, bool HasSeveralLayouts = false,
                                              IReadOnlyCollection<App>? Running = null) : IEnvironment {
            public static FixedEnvironment Neutral => new();
            /// <summary>
            /// A null Running list counts as no apps running.
            /// </summary>
            public bool IsRunning(App app) => Running?.Contains(app) == true;
        }

        public sealed class LiveEnvironment : IEnvironment {
            public bool HasAltGrLayout       => Layouts().AltGr;
            public bool HasCjkInputMethod    => Layouts().Cjk;
            public bool HasSeveralLayouts    => Layouts().Several;

            public bool IsRunning(App app) {
                // A single lock covers both caches, so concurrent callers never see a list or
                // timestamp that is only half updated.
                lock (_gate) {
                    // The process list is read again at most every 5 seconds. The starting value
                    // of MinValue makes the first call always read it.
                    if (DateTime.UtcNow - _processesAt > ProcessTtl) {
                        _running = RunningApps();
                        _processesAt = DateTime.UtcNow;
                    }
                    return _running.Contains(app);
                }
            }

            private (bool AltGr, bool Cjk, bool Several) Layouts() {
                lock (_gate) {
                    // Slow on purpose: layout changes are rare, and probing every key each time would be wasteful.
                    if (DateTime.UtcNow - _layoutsAt > LayoutTtl) {
                        _layouts   = ProbeLayouts();
                        _layoutsAt = DateTime.UtcNow;
                    }
                    return _layouts;
                }
            }

            internal static HashSet<App> RunningApps() {
                var running = new HashSet<App>();
                try {
                    foreach (Process p in Process.GetProcesses()) {
                        // Each Process object is disposed as soon as its name has been read, so no
                        // handles are held while the full list is scanned.
                        using (p) {
                            if (MatchProcess(p.ProcessName) is { } app) running.Add(app);
                        }
                    }
                } catch (Exception ex) {
                    // An unreadable process list counts as nothing running.
                    Log.Notice("Shortcuts", "process list unavailable: " + ex.Message);
                }
                return running;
            }

            // Lower-cases the name and drops spaces, dashes, dots and underscores before matching the prefix.
            internal static App? MatchProcess(string processName) {
                // For example, "Wispr-Flow.exe" becomes "wisprflowexe", which matches the
                // "wisprflow" prefix.
                string name = new(processName.ToLowerInvariant().Where(c => c is not (' ' or '-' or '.' or '_')).ToArray());
                if (name.StartsWith("wisprflow"))    return App.WisprFlow;
                if (name.StartsWith("superwhisper")) return App.Superwhisper;
                if (name.StartsWith("aquavoice"))    return App.AquaVoice;
                return null;
            }

            private static (bool AltGr, bool Cjk, bool Several) ProbeLayouts() {
                try {
                    // Called with a null buffer and a size of zero, this returns how many layouts
                    // are installed. The second call fills the array and may return fewer if the
                    // set has changed in the meantime.
                    int count = GetKeyboardLayoutList(0, null);
                    // A count of zero or an error reports no layouts at all, which keeps every
                    // layout-dependent claim quiet.
                    if (count <= 0) return (false, false, false);
                    var layouts = new nint[count];
                    count = GetKeyboardLayoutList(count, layouts);
                    bool altGr = false, cjk = false;
                    for (int i = 0; i < count; i++) {
                        // The primary language sits in the low bits of the low word: 0x04 Chinese, 0x11 Japanese, 0x12 Korean.
                        int lang = (int)(layouts[i].ToInt64() & 0xFFFF) & 0x3FF;
                        if (lang == 0x04 || lang == 0x11 || lang == 0x12) cjk = true;
                        // Once one layout has AltGr the remaining layouts are not probed for it,
                        // though the CJK check still runs on each one.
                        if (!altGr && LayoutHasAltGr(layouts[i])) altGr = true;
                    }
                    // More than one installed layout enables the languageSwitch claim.
                    return (altGr, cjk, count > 1);
                } catch (Exception ex) {
                    Log.Notice("Shortcuts", "layout probe failed: " + ex.Message);
                    return (false, false, false);
                }
            }

            // A layout has AltGr if any typing key, with Ctrl and Right Alt held, yields a printable character or a dead key.
            // Keys are the letters, digits and OEM keys — AltGr never produces anything from a modifier, space or navigation key.
            private static bool LayoutHasAltGr(nint hkl) {
                var state = new byte[256];
                // Both the generic and the side-specific codes are set, because layouts may read
                // either one; 0x80 marks a key as held down.
                state[VK_CONTROL] = state[VK_LCONTROL] = state[VK_MENU] = state[VK_RMENU] = 0x80;
                var buffer = new char[8];
                foreach (uint vk in TypingKeys()) {
                    uint scan = MapVirtualKeyEx(vk, 0, hkl);
                    // A scan code of zero means this layout has no physical key for that virtual
                    // key, so the key is skipped.
                    if (scan == 0) continue;
                    // ToUnicodeEx returns a negative count for a dead key and the number of
                    // characters written otherwise; flag 0x4 asks that the call leave the
                    // keyboard's dead-key state untouched, so probing does not disturb typing.
                    int r = ToUnicodeEx(vk, scan, state, buffer, buffer.Length, 0x4, hkl);
                    if (r < 0) return true;                                          // dead key
                    // A control character here means the key produced only a Ctrl code and not an
                    // AltGr character.
                    if (r > 0 && !char.IsControl(buffer[0])) return true;            // AltGr-only character
                }
                return false;
            }

            // Digits, letters and the OEM punctuation keys.
            private static IEnumerable<uint> TypingKeys() {
                for (uint vk = '0'; vk <= '9'; vk++) yield return vk;
                for (uint vk = 'A'; vk <= 'Z'; vk++) yield return vk;
                foreach (uint vk in new uint[] { 0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xC0, 0xDB, 0xDC, 0xDD, 0xDE, 0xDF, 0xE2 }) yield return vk;
            }

            private readonly object _gate = new();
            private (bool AltGr, bool Cjk, bool Several) _layouts;
            private DateTime _layoutsAt = DateTime.MinValue;
            private DateTime _processesAt = DateTime.MinValue;
            private HashSet<App> _running = new();
            private static readonly TimeSpan LayoutTtl = TimeSpan.FromSeconds(30);
            private static readonly TimeSpan ProcessTtl = TimeSpan.FromSeconds(5);
            private const int VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LCONTROL = 0xA2, VK_RMENU = 0xA5;

            [DllImport("user32.dll")] private static extern int  GetKeyboardLayoutList(int nBuff, [Out] nint[]? lpList);
            [DllImport("user32.dll")] private static extern uint MapVirtualKeyEx(uint uCode, uint uMapType, nint dwhkl);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern int ToUnicodeEx(uint wVirtKey, uint wScanCode, byte[] lpKeyState, [Out] char[] pwszBuff, int cchBuff, uint wFlags, nint dwhkl);
        }
    }
}
