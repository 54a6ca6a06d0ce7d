using System;
using System.Runtime.InteropServices;
using System.Threading;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// Whether the laptop's lid is shut. Windows reports the lid switch as a power setting (GUID_LIDSWITCH_STATE_CHANGE)
/// to a window that registered for it, once at registration with the current state and then on every change; a
/// message-only window on its own thread receives it. A machine without a lid never reports, and reads as open.
/// </summary>
public static class LidState
{
    private static volatile bool _closed;
    private static int _started;
    // Kept in a field so the window procedure is not collected while Windows can call it.
    private static WndProc? _proc;

    public static bool IsClosed => _closed;

    /// <summary>Raised on the lid thread with the new state, only when it changes.</summary>
    public static event Action<bool>? Changed;

    /// <summary>Starts listening; later calls do nothing.</summary>
    public static void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        new Thread(Listen) { Name = "nornevik.lid", IsBackground = true }.Start();
    }

    private static void Listen()
    {
        try
        {
            _proc = Receive;
            var wc = new WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
                hInstance = GetModuleHandle(null),
                lpszClassName = ClassName,
            };
            if (RegisterClassEx(ref wc) == 0) throw new InvalidOperationException($"RegisterClassEx error {Marshal.GetLastWin32Error()}");
            var window = CreateWindowEx(0, ClassName, "", 0, 0, 0, 0, 0, HWND_MESSAGE, 0, wc.hInstance, 0);
            if (window == 0) throw new InvalidOperationException($"CreateWindowEx error {Marshal.GetLastWin32Error()}");
            var lid = LidSwitch;
            if (RegisterPowerSettingNotification(window, ref lid, DEVICE_NOTIFY_WINDOW_HANDLE) == 0)
                throw new InvalidOperationException($"RegisterPowerSettingNotification error {Marshal.GetLastWin32Error()}");
            while (GetMessage(out var msg, 0, 0, 0) > 0)
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }
        catch (Exception e)
        {
            Log.Error("Lid", $"Lid state not watched: {e.Message}");
        }
    }

    private static nint Receive(nint window, uint message, nint wParam, nint lParam)
    {
        if (message == WM_POWERBROADCAST && wParam == PBT_POWERSETTINGCHANGE)
        {
            var setting = Marshal.PtrToStructure<POWERBROADCAST_SETTING>(lParam);
            if (setting.PowerSetting == LidSwitch && setting.DataLength >= 1)
            {
                // 0 is closed, 1 open.
                var closed = Marshal.ReadByte(lParam, Marshal.OffsetOf<POWERBROADCAST_SETTING>(nameof(POWERBROADCAST_SETTING.Data)).ToInt32()) == 0;
                if (closed != _closed)
                {
                    _closed = closed;
                    Log.Info("Lid", closed ? "lid closed" : "lid opened");
                    Changed?.Invoke(closed);
                }
            }
            return 1;
        }
        return DefWindowProc(window, message, wParam, lParam);
    }

    private const string ClassName = "nornevik.lid";
    private static readonly Guid LidSwitch = new("ba3e0f4d-b817-4094-a2d1-d56379e6a0f3");
    private const uint WM_POWERBROADCAST = 0x0218;
    private const nint PBT_POWERSETTINGCHANGE = 0x8013;
    private const uint DEVICE_NOTIFY_WINDOW_HANDLE = 0;
    private static readonly nint HWND_MESSAGE = -3;

    private delegate nint WndProc(nint window, uint message, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEX
    {
        public uint cbSize, style;
        public nint lpfnWndProc;
        public int cbClsExtra, cbWndExtra;
        public nint hInstance, hIcon, hCursor, hbrBackground;
        public string? lpszMenuName, lpszClassName;
        public nint hIconSm;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POWERBROADCAST_SETTING
    {
        public Guid PowerSetting;
        public uint DataLength;
        public byte Data;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public nint hwnd;
        public uint message;
        public nuint wParam;
        public nint lParam;
        public uint time;
        public int ptX, ptY;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint DefWindowProc(nint window, uint message, nint wParam, nint lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint RegisterPowerSettingNotification(nint recipient, ref Guid setting, uint flags);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out MSG msg, nint window, uint filterMin, uint filterMax);

    [DllImport("user32.dll")]
    private static extern bool TranslateMessage(ref MSG msg);

    [DllImport("user32.dll")]
    private static extern nint DispatchMessage(ref MSG msg);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
}

/// <summary>What the machine's power hardware reports about itself.</summary>
internal static class PowerCapabilities
{
    /// <summary>Whether the machine has a lid — what tells a laptop's built-in microphone from a desktop's board
    /// input. LidPresent is the third byte of SYSTEM_POWER_CAPABILITIES.</summary>
    public static bool HasLid()
    {
        try
        {
            var capabilities = new byte[128];
            return GetPwrCapabilities(capabilities) && capabilities[2] != 0;
        }
        catch (Exception) { return false; }
    }

    [DllImport("powrprof.dll")]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool GetPwrCapabilities([Out] byte[] capabilities);
}
