using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// The Windows clipboard through user32. A paste or a copy goes through the person's clipboard, so what was there is
/// snapshotted first and put back after — every format held in global memory, not only the text. The sequence number
/// tells whether anyone has written to it since.
/// </summary>
public static class Clipboard
{
    /// <summary>What the clipboard held: each format's bytes, in the order the owner offered them.</summary>
    public sealed record Saved(IReadOnlyList<(uint Format, byte[] Data)> Formats);

    /// <summary>Bumped by Windows on every change of the clipboard's contents.</summary>
    public static uint SequenceNumber() => GetClipboardSequenceNumber();

    /// <summary>
    /// Copies out every format held in global memory. Formats held as GDI objects (bitmaps, metafiles, palettes) or
    /// as private handles cannot be copied as bytes and are left out; Windows makes a bitmap again from the DIB.
    /// </summary>
    public static Saved Snapshot()
    {
        var formats = new List<(uint, byte[])>();
        if (!Open()) return new Saved(formats);
        try
        {
            for (uint format = EnumClipboardFormats(0); format != 0; format = EnumClipboardFormats(format))
            {
                if (!IsMemoryFormat(format)) continue;
                var handle = GetClipboardData(format);
                if (handle != 0 && Read(handle) is { } data) formats.Add((format, data));
            }
        }
        finally { CloseClipboard(); }
        return new Saved(formats);
    }

    /// <summary>Puts a snapshot back; an empty snapshot empties the clipboard, as it was.</summary>
    public static void Restore(Saved saved)
    {
        if (!Open()) return;
        try
        {
            EmptyClipboard();
            foreach (var (format, data) in saved.Formats) Put(format, data);
        }
        finally { CloseClipboard(); }
    }

    /// <summary>The clipboard's text, or null when it holds none.</summary>
    public static string? GetText()
    {
        if (!Open()) return null;
        try
        {
            var handle = GetClipboardData(CF_UNICODETEXT);
            if (handle == 0) return null;
            var pointer = GlobalLock(handle);
            if (pointer == 0) return null;
            try { return Marshal.PtrToStringUni(pointer, (int)(GlobalSize(handle) / 2)).Split('\0')[0]; }
            finally { GlobalUnlock(handle); }
        }
        finally { CloseClipboard(); }
    }

    /// <summary>Replaces the clipboard's contents with the text; Windows offers it in the older text formats too.</summary>
    public static void SetText(string text)
    {
        if (!Open()) return;
        try
        {
            EmptyClipboard();
            var bytes = new byte[(text.Length + 1) * 2];
            System.Text.Encoding.Unicode.GetBytes(text, 0, text.Length, bytes, 0);
            Put(CF_UNICODETEXT, bytes);
        }
        finally { CloseClipboard(); }
    }

    /// <summary>
    /// Opens the clipboard for this thread. Another app may hold it open for a moment, so a refusal is retried for a
    /// little while before giving up.
    /// </summary>
    private static bool Open()
    {
        for (var attempt = 0; attempt < 10; attempt++)
        {
            if (OpenClipboard(0)) return true;
            Thread.Sleep(10);
        }
        Log.Error("Clipboard", $"Could not open the clipboard (error {Marshal.GetLastWin32Error()})");
        return false;
    }

    private static byte[]? Read(nint handle)
    {
        var size = (int)GlobalSize(handle);
        var pointer = GlobalLock(handle);
        if (pointer == 0) return null;
        try
        {
            var data = new byte[size];
            Marshal.Copy(pointer, data, 0, size);
            return data;
        }
        finally { GlobalUnlock(handle); }
    }

    /// <summary>Hands the bytes to the clipboard in fresh global memory, which the clipboard then owns; memory it
    /// refused is freed here.</summary>
    private static void Put(uint format, byte[] data)
    {
        var handle = GlobalAlloc(GMEM_MOVEABLE, (nuint)Math.Max(data.Length, 1));
        if (handle == 0) return;
        var pointer = GlobalLock(handle);
        if (pointer == 0) { GlobalFree(handle); return; }
        Marshal.Copy(data, 0, pointer, data.Length);
        GlobalUnlock(handle);
        if (SetClipboardData(format, handle) == 0) GlobalFree(handle);
    }

    /// <summary>Formats whose handle is global memory: all but the GDI-object and private-handle ones.</summary>
    private static bool IsMemoryFormat(uint format) => format switch
    {
        CF_BITMAP or CF_METAFILEPICT or CF_PALETTE or CF_ENHMETAFILE
            or CF_OWNERDISPLAY or CF_DSPBITMAP or CF_DSPMETAFILEPICT or CF_DSPENHMETAFILE => false,
        >= CF_PRIVATEFIRST and <= CF_GDIOBJLAST => false,
        _ => true,
    };

    private const uint CF_BITMAP = 2, CF_METAFILEPICT = 3, CF_PALETTE = 9, CF_UNICODETEXT = 13, CF_ENHMETAFILE = 14,
        CF_OWNERDISPLAY = 0x80, CF_DSPBITMAP = 0x82, CF_DSPMETAFILEPICT = 0x83, CF_DSPENHMETAFILE = 0x8E,
        CF_PRIVATEFIRST = 0x200, CF_GDIOBJLAST = 0x3FF;
    private const uint GMEM_MOVEABLE = 0x0002;

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint newOwner);

    [DllImport("user32.dll")]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll")]
    private static extern uint EnumClipboardFormats(uint format);

    [DllImport("user32.dll")]
    private static extern nint GetClipboardData(uint format);

    [DllImport("user32.dll")]
    private static extern nint SetClipboardData(uint format, nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalAlloc(uint flags, nuint bytes);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalFree(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nint GlobalLock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalUnlock(nint memory);

    [DllImport("kernel32.dll")]
    private static extern nuint GlobalSize(nint memory);
}
