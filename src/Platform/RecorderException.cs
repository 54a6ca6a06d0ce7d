using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// Typed start-up failures of the audio recorder.
/// </summary>
public sealed class RecorderException : Exception
{
    public RecorderError Error { get; }

    /// <summary>
    /// The message comes from the localised error text; the raw device detail is kept apart in
    /// Detail.
    /// </summary>
    public RecorderException(RecorderError error, string? detail = null)
        : base(Describe(error))
    {
        Error = error;
        Detail = detail;
    }

    /// <summary>
    /// What the capture path actually reported — a WASAPI error, in practice. <see cref="Error"/>
    /// only says "the device will not start"; this is the part that is never the same twice.
    /// </summary>
    public string? Detail { get; }

    /// <summary>
    /// Any error without its own text, CaptureFailed included, gets the generic could-not-start
    /// message.
    /// </summary>
    private static string Describe(RecorderError error) => error switch
    {
        RecorderError.NoInputDevice => L.T("audio.error.noInputDevice"),
        RecorderError.StartTimedOut => L.T("audio.error.startTimedOut"),
        _ => L.T("audio.error.couldntStart"),
    };
}
