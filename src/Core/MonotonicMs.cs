namespace NorneVik.Core;

/// <summary>
/// 64-bit monotonic milliseconds from Environment.TickCount64, free of the 2^32 wrap.
/// </summary>
public static class MonotonicMs
{
    /// <summary>
    /// TickCount64 is never negative, so the cast does not change its value.
    /// </summary>
    public static ulong Now => (ulong)Environment.TickCount64;
}
