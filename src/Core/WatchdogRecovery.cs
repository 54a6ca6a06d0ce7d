namespace NorneVik.Core;

/// <summary>
/// What happens once the deadline has passed with no heartbeat, kept apart from the process
/// primitives so the ladder can be exercised without killing the test runner.
/// </summary>
/// <remarks>
/// Between every step the engine is asked again whether it has recovered; as soon as it has,
/// the process stays up.
/// </remarks>
public static class WatchdogRecovery
{
    /// <param name="recovered">Was the engine heard from — did a fresh heartbeat land in time.</param>
    /// <param name="restoreAudio">Bring the system microphone back.</param>
    /// <param name="report">Report the timeout.</param>
    /// <param name="survive">Say so and stay up.</param>
    /// <param name="release">Shut the engine down.</param>
    /// <param name="terminate">Kill the process.</param>
    public static void Complete(
        Func<bool> recovered,
        Action restoreAudio,
        Action report,
        Action survive,
        Action release,
        Action terminate)
    {
        // The engine is checked before each step that touches the outside world. A heartbeat that
        // arrives late still saves the process before anything is released.
        if (recovered())
        {
            survive();
            return;
        }

        restoreAudio();

        if (recovered())
        {
            survive();
            return;
        }

        // The timeout is reported only after audio has been restored, so the microphone comes back
        // even if reporting hangs or throws.
        report();

        if (recovered())
        {
            survive();
            return;
        }

        // The engine is released before the kill, so it is not left running.
        release();
        terminate();
    }
}
