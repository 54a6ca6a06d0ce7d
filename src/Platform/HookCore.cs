using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// A low-level keyboard + mouse hook, run on a dedicated thread with its own message loop.
///
/// The hooks are registered (SetWindowsHookEx) from that thread: the callbacks of a low-level hook are delivered to
/// the thread that installed it, and only while that thread pumps messages. SetWindowsHookEx cannot target another
/// thread anyway (dwThreadId must be 0 for a low-level hook), so the install call has to run on the thread itself —
/// which is what Install() does.
///
/// Callbacks run on the hook thread, one event at a time; the chord check just flips a few bools, so the thread
/// is back in the message loop in microseconds. Windows removes any hook that does not return within about
/// a second; the thread also re-registers both hooks when input has arrived more than ten seconds after the last
/// callback, because Windows can drop them without notice (evidence/windows-hook-drop-2026-07-16-follows-the-wake.md).
/// </summary>
public sealed class HookCore
{
  /// <summary>
  /// Guards all binding, held and capture state. Callbacks run on the hook thread while the setters
  /// run on any thread.
  /// </summary>
  private readonly object _lock = new();
  private nint _keyboardHook;
  private nint _mouseHook;
  private Thread? _thread;
  private uint _threadId;
  private bool _running;

  // Kept in fields so the delegates the hooks call into are not collected.
  private Interop.HookProc? _keyboardProc;
  private Interop.HookProc? _mouseProc;

  private HotkeyBindings _bindings = new();
  /// <summary>
  /// Each held array is parallel to the binding list of the same name and must be exactly as long.
  /// </summary>
  private bool[] _dictateHeld = [];
  private bool[] _pasteAgainHeld = [];
  private bool[] _handsFreeHeld = [];
  private bool[] _toggleTranslateHeld = [];
  private bool _interceptEscape;
  private bool _interceptArrows;
  private bool _capturing;

  // Capture-mode state: while _capturing is true the hook feeds the dialog instead of firing bindings.
  private readonly List<ushort> _captureHeldModifiers = [];
  private int? _capturePendingButton;
  private ModifierMask _capturePendingButtonMods = ModifierMask.None;

  /// <summary>Raised on the hook thread the moment a binding matches, begins holding, or releases.</summary>
  public Action<HotkeyEvent>? OnEvent;

  /// <summary>Raised alongside <see cref="OnEvent"/> with the shortcut that fired, where one applies.</summary>
  public Action<HotkeyEvent, Shortcut>? OnShortcutEvent;

  /// <summary>Raised after a shortcut is captured or rejected during rebind.</summary>
  public Action<CaptureOutcome>? OnCaptureOutcome;

  public HookCore()
  {
    ResetHeld();
  }

  public bool IsInstalled
  {
    get { lock (_lock) return _keyboardHook != IntPtr.Zero; }
  }

  /// <summary>The capture outcome. Message is already localised.</summary>
  public readonly record struct CaptureOutcome(CaptureOutcomeKind Kind, Shortcut? Shortcut, string? Message);

  public enum CaptureOutcomeKind { Finished, Rejected }

  /// <summary>
  /// Dictate shortcuts the hook currently believes are held — the hold-to-dictate host reads this after a resync:
  /// if one is physically up that the hook missed, it sends the same hotkey-up the missed release would have.
  /// </summary>
  public IReadOnlyList<Shortcut> BelievedHeldDictation()
  {
    lock (_lock)
      return _bindings.Dictate.Where((_, i) => i < _dictateHeld.Length && _dictateHeld[i]).ToArray();
  }

  private readonly Dictionary<TransformKind, bool[]> _transformHeld = new();

  /// <summary>Chord-edge detectors for modifier-only one-shot bindings, parallel to the matching binding list on
  /// _bindings. Rebuilt by ResetHeld() whenever the bindings change.</summary>
  private ChordGate[] _pasteAgainGates = [];
  private ChordGate[] _handsFreeGates = [];
  private ChordGate[] _toggleTranslateGates = [];
  private readonly Dictionary<TransformKind, ChordGate[]> _transformGates = new();

  /// <summary>Monotonic millis, supplied by the caller — single implementation <see cref="MonotonicMs.Now"/>.
  /// Exposed as a delegate so tests drive a controlled clock while the shipping caller is unchanged.</summary>
  internal Func<ulong> NowMs =
    () => MonotonicMs.Now;

  private void ResetHeld()
  {
    _heldMouseButtons.Clear();
    _dictateHeld = new bool[_bindings.Dictate.Count];
    _pasteAgainHeld = new bool[_bindings.PasteAgain.Count];
    _handsFreeHeld = new bool[_bindings.HandsFree.Count];
    _toggleTranslateHeld = new bool[_bindings.ToggleTranslate.Count];
    _transformHeld.Clear();
    foreach (var kind in TransformInfo.All)
      _transformHeld[kind] = new bool[_bindings.TransformKeys(kind).Count];
    _pasteAgainGates = new ChordGate[_bindings.PasteAgain.Count];
    _handsFreeGates = new ChordGate[_bindings.HandsFree.Count];
    _toggleTranslateGates = new ChordGate[_bindings.ToggleTranslate.Count];
    _transformGates.Clear();
    foreach (var kind in TransformInfo.All)
      _transformGates[kind] = new ChordGate[_bindings.TransformKeys(kind).Count];
  }

  // Modifiers, mouse buttons and keys currently held down.
  private readonly HashSet<ushort> _heldModifiers = [];
  private readonly HashSet<int> _heldMouseButtons = [];
  private readonly HashSet<ushort> _keysDown = [];

  /// <summary>Decides when this process sends its Alt menu-mask over SendInput.</summary>
  private readonly MenuMask _menuMask = new();

  public bool Install()
  {
    var installed = false;
    lock (_lock)
    {
      // A second Install while running starts no thread and only reports whether the keyboard hook
      // is present. _running is set under the lock, so concurrent callers cannot both start one.
      if (_running) return _keyboardHook != IntPtr.Zero;
      _running = true;
    }

    // The thread owns the hooks: it registers them, then runs the message loop they are delivered through.
    using var ready = new ManualResetEventSlim(false);

    var t = new Thread(() =>
    {
      // The delegates go into fields before SetWindowsHookEx so they stay reachable for as long as
      // the hooks may call them.
      var kb = _keyboardProc = KeyboardCallback;
      var ms = _mouseProc = MouseCallback;
      var module = Interop.GetModuleHandle(null);

      var kh = Interop.SetWindowsHookEx(Interop.WH_KEYBOARD_LL, kb, module, 0);
      var mh = Interop.SetWindowsHookEx(Interop.WH_MOUSE_LL, ms, module, 0);

      lock (_lock)
      {
        _keyboardHook = kh;
        _mouseHook = mh;
        _threadId = Interop.GetCurrentThreadId();
        // Seeds the callback time at install. Otherwise the first stall check would compare
        // against zero and reinstall at once if any input had happened.
        _lastCallbackTicks = Environment.TickCount64;
      }
      // Success is judged by the keyboard hook alone. A failed mouse hook still lets Install
      // return true, with mouse bindings inert.
      installed = kh != IntPtr.Zero;
      // Set only after the handles and thread id are stored, so Install and IsInstalled see them
      // once Wait returns.
      ready.Set();

      // On failure the thread ends without a message loop. _running stays true, so a later Install
      // returns false without starting another thread.
      if (!installed) return;

      // With no window, WM_TIMER is posted to this thread's queue. It is the only timer here, so
      // every WM_TIMER means a stall check.
      Interop.SetTimer(IntPtr.Zero, UIntPtr.Zero, StallCheckMs, IntPtr.Zero);

      // GetMessage returns 0 on WM_QUIT and -1 on error; either ends the loop.
      while (Interop.GetMessage(out var msg, IntPtr.Zero, 0, 0) > 0)
      {
        // A hook cannot observe its own removal — this timer is what tells it the system has silently dropped it
        // (evidence/windows-hook-drop-2026-07-16-follows-the-wake.md). It is a message to the thread that owns
        // them, so the reinstall always runs there.
        if (msg.message == Interop.WM_TIMER)
          CheckForStall();
        Interop.TranslateMessage(ref msg);
        Interop.DispatchMessage(ref msg);
      }

      // A WM_QUIT lands here as the loop exits: the thread that owns the hooks removes them, then finishes.
      Uninstall();
    })
    {
      Name = "nornevik.input-hook",
      IsBackground = true,
      Priority = ThreadPriority.AboveNormal,
    };
    t.SetApartmentState(ApartmentState.STA);
    lock (_lock) _thread = t;
    t.Start();

    // The wait is bounded to five seconds. If the thread has not reported by then, installed is
    // still false and Install reports failure.
    ready.Wait(TimeSpan.FromSeconds(5));

    if (installed)
      Log.Info("Hook", "Input hooks installed on their own thread");
    else
      Log.Error("Hook", "SetWindowsHookEx failed — the dictation key will not work");

    return installed;
  }

  /// <summary>
  /// Milliseconds between the most recent input of any kind and <paramref name="nowTicks"/>. The one subtraction
  /// GetTickCount's wraparound depends on — extracted so it can be verified without a live input system.
  /// </summary>
  internal static long IdleMs(uint nowTicks, uint lastInputTicks) => unchecked(nowTicks - lastInputTicks);

  /// <summary>Time since the last input anywhere on the system (keyboard, mouse, touch), per GetLastInputInfo —
  /// so idle here means the person at the machine, not idle of this process.</summary>
  public static TimeSpan SinceLastInput()
  {
    var info = new Interop.LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<Interop.LASTINPUTINFO>() };
    // When the query fails, idle is reported as zero.
    if (!Interop.GetLastInputInfo(ref info))
      return TimeSpan.Zero;
    // The cast keeps the low 32 bits, matching the width of dwTime.
    return TimeSpan.FromMilliseconds(IdleMs((uint)Environment.TickCount, info.dwTime));
  }

  /// <summary>Interval of the WM_TIMER that checks whether Windows has dropped the hooks.</summary>
  private const uint StallCheckMs = 20000;

  /// <summary>How far the newest input may lie past the newest hook callback before the hooks count as dropped.
  /// Ten seconds passes for a pause in a slow callback and never for a dropped hook.</summary>
  private const long StallGraceMs = 10000;

  /// <summary>Ticks of the last hook callback. Read and written through Volatile rather than under the lock — a
  /// stale read costs one early or late check.</summary>
  private long _lastCallbackTicks;

  private int _reinstalls;

  /// <summary>Notes that a hook callback has just run.</summary>
  private void MarkAlive() => Volatile.Write(ref _lastCallbackTicks, Environment.TickCount64);

  /// <summary>Compares the time of the newest input with the time of the newest callback. The input time is
  /// taken as an age off the 32-bit tick counter, so <see cref="IdleMs"/> absorbs its wraparound.</summary>
  private void CheckForStall()
  {
    var info = new Interop.LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<Interop.LASTINPUTINFO>() };
    // Without an input time there is nothing to compare, so the check is skipped.
    if (!Interop.GetLastInputInfo(ref info))
      return;

    // Only this value is read without the lock. A stale read shifts the decision to the next timer
    // tick.
    var lastCallback = Volatile.Read(ref _lastCallbackTicks);
    // Age of the newest input, in ms. It is taken off the 32-bit counter, so with now = 5 and
    // dwTime = 4,294,967,291 the unchecked subtraction still yields 10.
    var untilLastInput = IdleMs((uint)Environment.TickCount, info.dwTime);
    // Reinstalls when the newest input lies more than StallGraceMs past the newest callback. With
    // TickCount64 at 1,000,000 and 2,000 ms idle, the last input sits at 998,000; a last callback
    // at 980,000 gives 998,000 > 990,000, so the hooks are re-registered.
    if (Environment.TickCount64 - untilLastInput <= lastCallback + StallGraceMs)
      return;

    int attempt;
    lock (_lock)
    {
      // The count only feeds the log line.
      _reinstalls++;
      attempt = _reinstalls;

      // The old handles are removed first. Otherwise the same delegates would be registered twice
      // and every event would be handled twice.
      if (_keyboardHook != IntPtr.Zero) Interop.UnhookWindowsHookEx(_keyboardHook);
      if (_mouseHook != IntPtr.Zero) Interop.UnhookWindowsHookEx(_mouseHook);

      var module = Interop.GetModuleHandle(null);
      // Reuses the delegates kept in fields, so nothing new needs protecting from collection. This
      // runs from WM_TIMER on the hook thread, so the new hooks deliver to the same message loop.
      _keyboardHook = Interop.SetWindowsHookEx(Interop.WH_KEYBOARD_LL, _keyboardProc!, module, 0);
      _mouseHook = Interop.SetWindowsHookEx(Interop.WH_MOUSE_LL, _mouseProc!, module, 0);

      // Stall time counts from here, or a reinstall that itself resolves slowly ticks straight into a second one.
      MarkAlive();

      // The silence may bracket a release of a key that was held across it. Forgetting again beats owning a key
      // that is not down.
      ResetHeld();
      // ResetHeld leaves the modifier set alone. A modifier released during the silence would
      // otherwise stay in it and change every later CurrentModifiers comparison.
      _heldModifiers.Clear();
      _menuMask.Reset();
    }

    // Logged after the lock is released.
    Log.Error("Hook", $"Input hook had been dropped by Windows ({attempt} so far); reinstalled");
  }

  public void Uninstall()
  {
    nint kb, mh;
    uint tid;
    lock (_lock)
    {
      // The handles are copied under the lock; the Win32 calls run outside it.
      kb = _keyboardHook;
      mh = _mouseHook;
      tid = _threadId;
      // Zeroed handles make IsInstalled false and let the later call after the loop exits skip
      // unhooking.
      _keyboardHook = 0;
      _mouseHook = 0;
      _running = false;
      ResetHeld();
      _heldModifiers.Clear();
      _menuMask.Reset();
    }

    if (kb != IntPtr.Zero) Interop.UnhookWindowsHookEx(kb);
    if (mh != IntPtr.Zero) Interop.UnhookWindowsHookEx(mh);
    // WM_QUIT is what makes GetMessage return 0 and end the hook thread's loop.
    if (tid != 0) Interop.PostThreadMessage(tid, Interop.WM_QUIT, UIntPtr.Zero, IntPtr.Zero);
  }

  /// <summary>Swaps the active shortcuts, e.g. when the user rebinds. Cheap and safe at any time.</summary>
  public void SetBindings(HotkeyBindings bindings)
  {
    lock (_lock)
    {
      // Unchanged bindings keep their held state, so the shortcut the user is holding right now does not stop
      // dictating when the same bindings are applied again.
      if (_bindings.SameAs(bindings)) return;
      _bindings = bindings;
      // The held and gate arrays are rebuilt to the new list lengths. Match indexes them in
      // parallel with the bindings, so they must never lag behind _bindings.
      ResetHeld();
    }
  }

  /// <summary>Whether Esc should be swallowed while dictating (so a paste app cannot see it).</summary>
  public void SetInterceptEscape(bool intercept)
  {
    lock (_lock) _interceptEscape = intercept;
  }

  /// <summary>Whether Up/Down should be swallowed while dictating — never a standing grab.</summary>
  public void SetInterceptArrows(bool intercept)
  {
    lock (_lock) _interceptArrows = intercept;
  }

  /// <summary>
  /// While capturing, keystrokes feed the rebind dialog and never fire bindings. Turning it on or off
  /// clears the held-modifier set so the next capture starts clean.
  /// </summary>
  public void SetCapturing(bool capturing)
  {
    lock (_lock)
    {
      // Only capture state is cleared. _heldModifiers still reflects the physical keys, so a
      // modifier already down counts toward the captured shortcut.
      _capturing = capturing;
      _captureHeldModifiers.Clear();
      _capturePendingButton = null;
      _capturePendingButtonMods = ModifierMask.None;
    }
  }

  // --- Win32 ------------------------------------------------------------

  internal static class Interop
  {
    public const int WH_KEYBOARD_LL = 13;
    public const int WH_MOUSE_LL = 14;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_KEYUP = 0x0101;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_SYSKEYUP = 0x0105;
    public const int WM_MBUTTONDOWN = 0x0207;
    public const int WM_MBUTTONUP = 0x0208;
    public const int WM_XBUTTONDOWN = 0x020B;
    public const int WM_XBUTTONUP = 0x020C;
    public const int WM_TIMER = 0x0113;
    public const int WM_QUIT = 0x0012;
    public const uint LLKHF_INJECTED = 0x10;
    public const uint LLMHF_INJECTED = 0x01;
    public const int XBUTTON1 = 1;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, HookProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    public static extern nint GetModuleHandle(string? lpModuleName);

    [DllImport("kernel32.dll")]
    public static extern uint GetCurrentThreadId();

    [DllImport("user32.dll")]
    public static extern int GetMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll")]
    public static extern bool TranslateMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    public static extern nint DispatchMessage(ref MSG lpMsg);

    [DllImport("user32.dll")]
    public static extern bool PostThreadMessage(uint idThread, uint msg, nuint wParam, nint lParam);

    [DllImport("user32.dll")]
    public static extern nuint SetTimer(nint hWnd, nuint nIDEvent, uint uElapse, nint lpTimerFunc);

    [DllImport("user32.dll")]
    public static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);

    public delegate nint HookProc(int nCode, nint wParam, nint lParam);

    public struct KBDLLHOOKSTRUCT
    {
      public uint vkCode;
      public uint scanCode;
      public uint flags;
      public uint time;
      public nint dwExtraInfo;
    }

    public struct LASTINPUTINFO
    {
      public uint cbSize;
      public uint dwTime;
    }

    public struct MSG
    {
      public nint hwnd;
      public uint message;
      public nuint wParam;
      public nint lParam;
      public uint time;
      public int ptX;
      public int ptY;
    }

    public struct MSLLHOOKSTRUCT
    {
      public int ptX;
      public int ptY;
      public uint mouseData;
      public uint flags;
      public uint time;
      public nint dwExtraInfo;
    }
  }

  /// <summary>One keyboard or mouse event as the matcher sees it.</summary>
  private readonly record struct RawInput(
    RawInputKind Kind,
    ushort KeyCode,     // virtual-key, keyboard only
    bool IsDown,
    int Button,         // mouse button index, mouse only
    bool IsRepeat);

  private enum RawInputKind { Key, Mouse }

  /// <summary>
  /// The keyboard hook callback. Matching needs no text conversion, so it runs on the hook thread and returns
  /// immediately. Returns 1 to swallow, else passes the event on.
  /// </summary>
  private nint KeyboardCallback(int code, nint wParam, nint lParam)
  {
    // A negative code must be passed on untouched.
    if (code < 0) return Interop.CallNextHookEx(0, code, wParam, lParam);

    MarkAlive();

    var info = Marshal.PtrToStructure<Interop.KBDLLHOOKSTRUCT>(lParam);
    var msg = (int)wParam;
    // WM_SYSKEYDOWN is what arrives while Alt is held (and for F10), so both kinds count as a
    // press.
    var isDown = msg is Interop.WM_KEYDOWN or Interop.WM_SYSKEYDOWN;
    var isUp = msg is Interop.WM_KEYUP or Interop.WM_SYSKEYUP;
    if (!isDown && !isUp) return Interop.CallNextHookEx(0, code, wParam, lParam);

    // Our own synthetic input (menu-mask) must be invisible to the hook: only a physical event may become a
    // Settings shortcut.
    if (IsOwnInjection(info.flags, Interop.LLKHF_INJECTED, info.dwExtraInfo))
      return Interop.CallNextHookEx(0, code, wParam, lParam);

    // IsAutoRepeat updates _keysDown, so it must run exactly once per event.
    var raw = new RawInput(RawInputKind.Key, (ushort)info.vkCode, isDown, 0, IsAutoRepeat((ushort)info.vkCode, isDown));
    var (swallow, mask) = Handle(raw);
    // The mask is sent only for an event that passes on, and outside the lock, because SendInput
    // reaches other processes.
    if (mask && !swallow) SendMenuMask();
    // Returning 1 stops the event reaching later hooks and the application.
    return swallow ? 1 : Interop.CallNextHookEx(0, code, wParam, lParam);
  }

  /// <summary>Sends one press plus its release of the unassigned virtual key 0xE8, so the Alt in progress is not
  /// taken as a bare Alt by the menu bar.</summary>
  private static void SendMenuMask()
  {
    var sent = OwnInput.SendKeys([(0xE8, true), (0xE8, false)]);
    // A partial send is only logged.
    if (sent != 2) Log.Notice("Hook", $"menu mask: SendInput accepted {sent} of 2");
  }

  /// <summary>WM_KEYDOWN with the "was already down" bit set is Windows' auto-repeat. That bit is not exposed to a
  /// low-level hook, so it is derived from the set of keys down: a keydown for a key already down is a repeat.
  /// Only used to tell a repeat from a fresh press for exact matches.</summary>
  private bool IsAutoRepeat(ushort vk, bool isDown)
  {
    lock (_lock)
    {
      if (!isDown)
      {
        // A release removes the key even if its press was never seen.
        _keysDown.Remove(vk);
        return false;
      }
      // Add returns false for a key already down. Holding A gives down (fresh), then down, down
      // (repeats).
      return !_keysDown.Add(vk);
    }
  }

  /// <summary>Swallowing steers the app, same as the keyboard hook: a physical button that is not part of any
  /// binding must reach the application untouched.</summary>
  private nint MouseCallback(int code, nint wParam, nint lParam)
  {
    if (code < 0) return Interop.CallNextHookEx(0, code, wParam, lParam);

    MarkAlive();

    var msg = (int)wParam;
    // Left, right and wheel messages never reach matching; only middle and X buttons can bind.
    var isDown = msg is Interop.WM_MBUTTONDOWN or Interop.WM_XBUTTONDOWN;
    var isUp = msg is Interop.WM_MBUTTONUP or Interop.WM_XBUTTONUP;
    if (!isDown && !isUp) return Interop.CallNextHookEx(0, code, wParam, lParam);

    var info = Marshal.PtrToStructure<Interop.MSLLHOOKSTRUCT>(lParam);

    // Our own synthetic input must never look like a user gesture.
    if (IsOwnInjection(info.flags, Interop.LLMHF_INJECTED, info.dwExtraInfo))
      return Interop.CallNextHookEx(0, code, wParam, lParam);

    // Button index: 2 = middle, 3 = first X button, 4 = second X button.
    var button = msg is Interop.WM_MBUTTONDOWN or Interop.WM_MBUTTONUP
      ? 2
      : (info.mouseData >> 16 & 0xFFFF) == Interop.XBUTTON1 ? 3 : 4;
    // Mouse buttons never auto-repeat, so IsRepeat is always false here.
    var raw = new RawInput(RawInputKind.Mouse, 0, isDown, button, false);

    if (!Handle(raw).Swallow) return Interop.CallNextHookEx(0, code, wParam, lParam);
    return 1;
  }

  /// <summary>The dwExtraInfo tag carried by this program's own SendInput events.</summary>
  public static readonly nint OwnInjectionTag = 0x44574953;

  /// <summary>
  /// Whether a low-level-hook event is our own SendInput, which must neither fire a binding nor feed capture.
  /// <paramref name="injectedFlag"/> is LLKHF_INJECTED/LLMHF_INJECTED; the tag tells our own injections apart
  /// from those of other programs, which are handled like any other input.
  /// </summary>
  internal static bool IsOwnInjection(uint flags, uint injectedFlag, nint extraInfo) =>
    (flags & injectedFlag) != 0 && extraInfo == OwnInjectionTag;

  /// <summary>
  /// Drives the same per-event path the hook callbacks use, for tests — no Win32 callbacks or hook thread needed.
  /// Returns whether the event would be swallowed. Production events enter only through the two callbacks.
  /// </summary>
  internal bool FeedKey(ushort vk, bool isDown) => FeedKeyMasked(vk, isDown).Swallow;

  /// <summary>
  /// The same, plus whether this event would send the menu-mask — which the callback does outside the lock
  /// (SendInput crosses processes). Swallowing and masking are independent
  /// (evidence/alt-tab-menu-mask-probe-2026-07-21.md).
  /// </summary>
  internal (bool Swallow, bool Mask) FeedKeyMasked(ushort vk, bool isDown) =>
    Handle(new RawInput(RawInputKind.Key, vk, isDown, 0, IsAutoRepeat(vk, isDown)));

  /// <summary>See <see cref="FeedKey"/>. <paramref name="button"/> is the mouse button index.</summary>
  internal bool FeedMouse(int button, bool isDown) =>
    Handle(new RawInput(RawInputKind.Mouse, 0, isDown, button, false)).Swallow;

  private (bool Swallow, bool Mask) Handle(RawInput input)
  {
    // Events are collected under the lock and raised after it. Handlers then run unlocked and may
    // call the setters.
    var events = new List<(HotkeyEvent Event, Shortcut Shortcut)>();
    CaptureOutcome? outcome = null;
    var swallow = false;
    var mask = false;
    // The clock is read once per event, so every gate judges the same instant.
    var nowMs = NowMs();
    List<string>? gateLines = null;

    lock (_lock)
    {
      // Track held state first, so a modifier pressed with the key it qualifies is seen.
      TrackHeld(input);

      if (_capturing)
      {
        (swallow, outcome) = ConsumeForCapture(input);
        // The captured combination counts as a use of the held modifiers for the menu mask.
        if (outcome is { Kind: CaptureOutcomeKind.Finished })
          _menuMask.NoteUsed([.. _heldModifiers, input.KeyCode]);
      }
      else
      {
        // Bindings are matched only when not capturing; capture gets every event instead.
        swallow = Match(input, events, nowMs, ref gateLines);
      }

      // Decided in the same lock as the matching, so it sees the held state this event left.
      if (input.Kind == RawInputKind.Key)
        mask = _menuMask.ShouldMask(input.KeyCode, input.IsDown, _heldModifiers);
    }

    // Logged outside the lock.
    if (events.Any(e => e.Event == HotkeyEvent.DictateResync))
      Log.Notice("Hook", "resync: a fresh " + input.Kind.ToString().ToLowerInvariant() + " press for a dictate shortcut already believed held");

    if (gateLines != null)
      Log.Notice("Hook", $"chord t={nowMs} vk={input.KeyCode} {(input.IsDown ? "down" : "up")} gates=[{string.Join("; ", gateLines)}]");

    foreach (var (hotkeyEvent, shortcut) in events)
    {
      // OnEvent fires before OnShortcutEvent for each event. Cancel, arrow, resync and one-shot
      // events carry a null shortcut.
      OnEvent?.Invoke(hotkeyEvent);
      OnShortcutEvent?.Invoke(hotkeyEvent, shortcut);
    }

    if (outcome is { } captured)
      OnCaptureOutcome?.Invoke(captured);

    return (swallow, mask);
  }

  private void TrackHeld(RawInput input)
  {
    if (input.Kind == RawInputKind.Mouse)
    {
      if (input.IsDown) _heldMouseButtons.Add(input.Button);
      else _heldMouseButtons.Remove(input.Button);
      return;
    }

    // Only modifier keys enter this set; other keys are tracked in _keysDown.
    if (ModifierKey.ByKeyCode.ContainsKey(input.KeyCode))
    {
      if (input.IsDown) _heldModifiers.Add(input.KeyCode);
      else _heldModifiers.Remove(input.KeyCode);
    }
  }

  /// <summary>Core matching. Returns whether the event should be swallowed.</summary>
  private bool Match(RawInput input, List<(HotkeyEvent, Shortcut)> events, ulong nowMs, ref List<string>? gateLines)
  {
    // Esc and Up/Down bind to nothing; they are swallowed only while the host asks for them, so the keys stay the
    // app's whenever no dictation is in flight.
    if (input.Kind == RawInputKind.Key && input.IsDown && _interceptEscape && input.KeyCode == Shortcut.VirtualKeys.Escape)
    {
      events.Add((HotkeyEvent.Cancel, null!));
      // Returns before any binding is tried, so while intercepting, Esc fires nothing but Cancel.
      return true;
    }
    if (input.Kind == RawInputKind.Key && input.IsDown && _interceptArrows)
    {
      if (input.KeyCode == Shortcut.VirtualKeys.Up)
      {
        events.Add((HotkeyEvent.ArrowUp, null!));
        return true;
      }
      if (input.KeyCode == Shortcut.VirtualKeys.Down)
      {
        events.Add((HotkeyEvent.ArrowDown, null!));
        return true;
      }
    }

    var swallow = false;
    var used = false;
    // Snapshot of the combined state. Pressing a second dictate shortcut while one is held changes
    // it, but produces no second Down.
    var wasHeld = _dictateHeld.Contains(true);

    // A fresh press of a dictate shortcut the hook already believes held means it missed the release; the host is
    // asked to resync (evidence/second-dictation-after-a-state-desync-does-not-fire-2026-07-21.md).
    var resyncDemand = false;
    Shortcut? changed = null;

    for (var i = 0; i < _bindings.Dictate.Count; i++)
    {
      // A swallow by any binding swallows the event.
      var (down, swallowed) = MatchOne(_bindings.Dictate[i], input, _dictateHeld[i]);
      swallow |= swallowed;
      if (down != _dictateHeld[i])
      {
        _dictateHeld[i] = down;
        // Only a press edge counts as a use of the modifiers.
        used |= down;
        // The first binding that changed is the one reported.
        changed ??= _bindings.Dictate[i];
      }
      else if (_dictateHeld[i] && IsFreshPress(_bindings.Dictate[i], input))
      {
        resyncDemand = true;

        // A mouse-bound dictate shortcut restarts the held-button map from the button just pressed.
        if (_bindings.Dictate[i] is Shortcut.MouseButton && input.Kind == RawInputKind.Mouse)
        {
          // The held-button set then holds only this button; stale entries from missed releases
          // are dropped.
          _heldMouseButtons.Clear();
          _heldMouseButtons.Add(input.Button);
        }
      }
    }

    // One down or up event when the overall held state changes, carrying the first shortcut that changed.
    var isHeld = _dictateHeld.Contains(true);
    // Some entry flipped whenever the combined state did, so changed is set on this path.
    if (isHeld != wasHeld)
      events.Add((isHeld ? HotkeyEvent.DictateDown : HotkeyEvent.DictateUp, changed!));
    else if (resyncDemand)
      events.Add((HotkeyEvent.DictateResync, null!));

    for (var i = 0; i < _bindings.PasteAgain.Count; i++)
    {
      // Every one-shot list sees every event, so one event can fire several actions.
      if (OneShot(_bindings.PasteAgain[i], input, ref _pasteAgainHeld[i], ref _pasteAgainGates[i], "pasteAgain", nowMs, ref swallow, ref used, ref gateLines))
        events.Add((HotkeyEvent.PasteAgain, null!));
    }

    for (var i = 0; i < _bindings.HandsFree.Count; i++)
    {
      if (OneShot(_bindings.HandsFree[i], input, ref _handsFreeHeld[i], ref _handsFreeGates[i], "handsFree", nowMs, ref swallow, ref used, ref gateLines))
        events.Add((HotkeyEvent.HandsFreeToggle, null!));
    }

    for (var i = 0; i < _bindings.ToggleTranslate.Count; i++)
    {
      if (OneShot(_bindings.ToggleTranslate[i], input, ref _toggleTranslateHeld[i], ref _toggleTranslateGates[i], "translate", nowMs, ref swallow, ref used, ref gateLines))
        events.Add((HotkeyEvent.TranslateToggle, null!));
    }

    foreach (var kind in TransformInfo.All)
    {
      var bindings = _bindings.TransformKeys(kind);
      // Kinds whose arrays do not match the binding count are skipped.
      if (!_transformHeld.TryGetValue(kind, out var held) || held.Length != bindings.Count) continue;
      if (!_transformGates.TryGetValue(kind, out var gates) || gates.Length != bindings.Count) continue;

      for (var i = 0; i < bindings.Count; i++)
      {
        if (OneShot(bindings[i], input, ref held[i], ref gates[i], $"transform.{kind}", nowMs, ref swallow, ref used, ref gateLines))
          events.Add((HotkeyEventInfo.EventFor(kind), null!));
      }
    }

    // A press that used the held modifiers is recorded with the menu mask.
    if (used) _menuMask.NoteUsed(_heldModifiers);

    // This is the combined swallow decision over all bindings for this event.
    return swallow;
  }

  /// <summary>
  /// Matches one one-shot binding and returns whether it fires. A key or mouse binding fires on the press that
  /// makes it held; a modifier-only chord fires when its <see cref="ChordGate"/> says so, and every decision the
  /// gate reports is collected in <paramref name="gateLines"/> for the log.
  /// </summary>
  private bool OneShot(Shortcut shortcut, RawInput input, ref bool held, ref ChordGate gate, string gesture, ulong nowMs,
    ref bool swallow, ref bool used, ref List<string>? gateLines)
  {
    var (isHeld, swallowed) = MatchOne(shortcut, input, held);
    swallow |= swallowed;
    // Fires only on the rising edge, not while held.
    var pressed = isHeld && !held;
    used |= pressed;
    held = isHeld;

    // Non-chord bindings are decided by the press edge alone.
    if (shortcut is not Shortcut.ModifierChord chord) return pressed;
    // Mouse events never feed the gate, so a modifier chord never fires from the mouse.
    if (input.Kind != RawInputKind.Key) return false;

    ulong heldBits = 0;
    // Only the first 64 codes fit the bit mask.
    var count = Math.Min(chord.Codes.Count, 64);
    for (var i = 0; i < count; i++)
    {
      if (_heldModifiers.Contains(chord.Codes[i]))
        heldBits |= 1UL << i;
    }
    // Three codes give 0b111. At 64, the shift would wrap, so all bits are set explicitly.
    var allBits = count == 64 ? ulong.MaxValue : (1UL << count) - 1;

    var decision = gate.Observe(heldBits, allBits, nowMs);
    // The default kind means nothing to report.
    if (decision.Kind != default)
      (gateLines ??= new List<string>()).Add($"{gesture} {decision}");
    return decision.Kind == ChordGate.Kind.Fire;
  }

  /// <summary>
  /// Whether <paramref name="input"/> is a fresh, user-initiated press of <paramref name="shortcut"/>, whatever
  /// state the hook currently believes it to be in — the demand signal for <see cref="HotkeyEvent.DictateResync"/>
  /// above. An auto-repeat never counts.
  /// </summary>
  private static bool IsFreshPress(Shortcut shortcut, RawInput input) => shortcut switch
  {
    Shortcut.Key key => input is { Kind: RawInputKind.Key, IsDown: true, IsRepeat: false } && input.KeyCode == key.Code,
    Shortcut.MouseButton button => input is { Kind: RawInputKind.Mouse, IsDown: true } && input.Button == button.Button,
    Shortcut.MouseChord { Code: { } code } => input is { Kind: RawInputKind.Key, IsDown: true, IsRepeat: false } && input.KeyCode == code,
    Shortcut.MouseChord chord => input is { Kind: RawInputKind.Mouse, IsDown: true } && input.Button == chord.Button,
    _ => false,
  };

  /// <summary>
  /// Walks one configured binding against one input, against that binding's own held state.
  /// Returns the new held state and whether the event should be swallowed.
  /// </summary>
  private (bool Held, bool Swallow) MatchOne(Shortcut shortcut, RawInput input, bool wasHeld)
  {
    switch (shortcut)
    {
      case Shortcut.ModifierChord chord:
        // Mouse events leave a modifier chord's state as it was.
        if (input.Kind != RawInputKind.Key) return (wasHeld, false);
        // An empty chord is never held.
        if (chord.Codes.Count == 0) return (false, false);
        // Extra modifiers still satisfy the chord. Modifiers are never swallowed, so the app
        // always sees them.
        return (chord.Codes.All(_heldModifiers.Contains), false); // modifiers are state, not toggles

      case Shortcut.Key key:
        if (input.Kind != RawInputKind.Key || input.KeyCode != key.Code)
          return (wasHeld, false);

        if (input.IsDown)
        {
          // Repeats are swallowed only while held, so a held shortcut does not leak repeats to the
          // app.
          if (input.IsRepeat) return (wasHeld, wasHeld);                                 // hold: fire once
          // Modifiers must match exactly: Ctrl+Shift+X does not match Ctrl+X.
          if (CurrentModifiers() == key.Modifiers) return (true, true);
          return (wasHeld, false);                                                       // wrong combination
        }

        // The release is swallowed only if the press was, so the app sees balanced down/up pairs.
        return (false, wasHeld);                                                         // release always counts

      case Shortcut.MouseButton button:
        if (input.Kind != RawInputKind.Mouse || input.Button != button.Button)
          return (wasHeld, false);

        if (!input.IsDown) return (false, wasHeld);
        return (true, true); // mouse buttons do not auto-repeat

      case Shortcut.MouseChord chord:
        if (input.Kind == RawInputKind.Mouse && !input.IsDown)
        {
          // Releasing the button ends the gesture even if the modifiers were let go first. No auto-repeat: a
          // mouse button never repeats.
          if (input.Button != chord.Button) return (wasHeld, false);
          // Swallowed only if the press was swallowed.
          return (false, wasHeld);
        }

        if (input.Kind == RawInputKind.Mouse && input.IsDown)
        {
          // Without a key, the chord is the button pressed with the modifiers held.
          if (chord.Code is null)
          {
            // Exact modifier match, as for keys.
            if (input.Button != chord.Button || CurrentModifiers() != chord.Modifiers) return (wasHeld, false);
            return (true, true);
          }
        }

        if (input.Kind == RawInputKind.Key)
        {
          // Keyless chords never match a key event.
          if (chord.Code is not { } code || input.KeyCode != code) return (wasHeld, false);

          if (!input.IsDown) return (false, wasHeld);

          // Auto-repeat of the key keeps the held state as it is.
          if (input.IsRepeat) return (wasHeld, wasHeld);

          // The button must already be down and the modifiers exact.
          if (!_heldMouseButtons.Contains(chord.Button) || CurrentModifiers() != chord.Modifiers) return (wasHeld, false);
          return (true, true);
        }

        // A button press for a keyed chord does nothing here; TrackHeld has already recorded the
        // button.
        return (wasHeld, false);

      default:
        // Returning wasHeld never swallows, so the key stays the app's.
        return (wasHeld, false);
    }
  }

  private ModifierMask CurrentModifiers()
  {
    var mask = ModifierMask.None;
    foreach (var code in _heldModifiers) mask |= ModifierKey.MaskFor(code);
    return mask;
  }

  /// <summary>
  /// While capturing, every input goes to the dialog: bindings do not fire. Esc cancels the capture, Caps Lock is
  /// rejected and passed on, and a modifier-only chord ends on the first modifier release, which is passed on too.
  /// </summary>
  private (bool Swallow, CaptureOutcome? Outcome) ConsumeForCapture(RawInput input)
  {
    switch (input.Kind)
    {
      case RawInputKind.Key:
      {
        var vk = input.KeyCode;

        // Checked before the modifier branch. Caps Lock is passed on, and capture stays on.
        if (vk == Shortcut.VirtualKeys.CapsLock)
          return Rejecting(L.T("dictation.shortcut.capsLockRejected"));

        if (ModifierKey.ByKeyCode.ContainsKey(vk))
        {
          if (input.IsDown)
          {
            // A list, not a set, keeps the order the modifiers were pressed in the recorded chord.
            if (!_captureHeldModifiers.Contains(vk)) _captureHeldModifiers.Add(vk);
          }
          else if (_captureHeldModifiers.Count > 0)
          {
            // The first release → modifier-only chord.
            return (false, Finish(new Shortcut.ModifierChord(_captureHeldModifiers.ToArray())).Outcome);
          }

          // Modifier presses are never swallowed during capture.
          return (false, null);
        }

        // Non-modifier key-ups are swallowed.
        if (!input.IsDown) return (true, null);          // swallow the up of the opening press
        if (input.IsRepeat) return (true, null);         // hold auto-repeat: ignore, keep the dialog open
        // Finishing with no shortcut is how a cancelled capture is reported.
        if (vk == Shortcut.VirtualKeys.Escape) return Finish(null);

        // A mouse button still held when the key goes down makes a mouse chord.
        if (_capturePendingButton is { } pendingButton)
          return Finish(new Shortcut.MouseChord(pendingButton, vk, CurrentModifiers()));

        // Modifiers are read at the key press, not from _captureHeldModifiers.
        return Finish(new Shortcut.Key(vk, CurrentModifiers()));
      }

      case RawInputKind.Mouse:
      {
        if (input.IsDown)
        {
          // A later button replaces an earlier pending one.
          _capturePendingButton = input.Button;
          // Modifiers are fixed at button-down, so releasing them before the button still records
          // a chord.
          _capturePendingButtonMods = CurrentModifiers();

          return (true, null);
        }

        // Only the release of the pending button finishes the capture.
        if (_capturePendingButton != input.Button) return (true, null);     // up of an ignored button
        if (_capturePendingButtonMods == ModifierMask.None)
          return Finish(new Shortcut.MouseButton(input.Button));

        // Modifiers held when the button went down make a mouse chord without a key.
        return Finish(new Shortcut.MouseChord(input.Button, null, _capturePendingButtonMods));
      }

      default:
        return (false, null);
    }

    (bool Swallow, CaptureOutcome? Outcome) Rejecting(string message)
    {
      // A rejection leaves _capturing on, so the dialog keeps listening.
      return (false, new CaptureOutcome(CaptureOutcomeKind.Rejected, null, message));
    }

    (bool Swallow, CaptureOutcome? Outcome) Finish(Shortcut? shortcut)
    {
      // Capture ends here, so the next event goes to Match.
      _capturing = false;
      _captureHeldModifiers.Clear();
      _capturePendingButton = null;
      _capturePendingButtonMods = ModifierMask.None;
      return (true, new CaptureOutcome(CaptureOutcomeKind.Finished, shortcut, null));
    }
  }
}
