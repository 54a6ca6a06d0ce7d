using System;

namespace NorneVik.Core;

/// <summary>Presentation of a score dimension: its title and wire name.</summary>
public static class ScoreDimensionInfo
{
    /// <summary>The dimensions in report order.</summary>
    public static readonly ScoreDimension[] All =
    {
        ScoreDimension.Grammar, ScoreDimension.Vocabulary,
        ScoreDimension.Coherence, ScoreDimension.Fluency, ScoreDimension.Speed,
    };

    /// <summary>
    /// Any value other than the four named dimensions, including Speed, takes the speed title.
    /// </summary>
    public static string Title(this ScoreDimension d) => d switch
    {
        ScoreDimension.Grammar => L.T("report.dimension.grammar"),
        ScoreDimension.Vocabulary => L.T("report.dimension.vocabulary"),
        ScoreDimension.Coherence => L.T("report.dimension.coherence"),
        ScoreDimension.Fluency => L.T("report.dimension.fluency"),
        _ => L.T("win.report.dimension.speed"),
    };

    /// <summary>The wire name of the dimension.</summary>
    public static string WireValue(this ScoreDimension d) => d switch
    {
        ScoreDimension.Grammar => "grammar",
        ScoreDimension.Vocabulary => "vocabulary",
        ScoreDimension.Coherence => "coherence",
        ScoreDimension.Fluency => "fluency",
        _ => "speed",
    };
}

/// <summary>The proficiency band label for a score.</summary>
public static class ScoreBands
{
    /// <summary>
    /// Bands are half-open at the upper end: 22 is A1, 23 is A2, 82 is C1 and 83 and above are C2.
    /// Negative scores fall in A1.
    /// </summary>
    public static string Label(int points) => points switch
    {
        < 23 => "A1",
        < 38 => "A2",
        < 53 => "B1",
        < 68 => "B2",
        < 83 => "C1",
        _ => "C2",
    };
}

/// <summary>An account request failure, carrying its message.</summary>
public sealed class AccountException : Exception
{
    public AccountException(string message) : base(message) { }
}

/// <summary>The wire form of an unavailable reason.</summary>
public static class UnavailableReasonInfo
{
    /// <summary>
    /// Every reason not listed, not only 5xx responses, is sent as "http_5xx".
    /// </summary>
    public static string Wire(this UnavailableReason reason) => reason switch
    {
        UnavailableReason.Timeout => "timeout",
        UnavailableReason.Offline => "offline",
        UnavailableReason.Http408 => "http_408",
        UnavailableReason.Http429 => "http_429",
        _ => "http_5xx",
    };
}

/// <summary>A server request failure, classified by kind.</summary>
public sealed class ServerException : Exception
{
    /// <summary>A transient failure: the service is unavailable for the given
    /// reason, optionally with the time the server asked to wait.</summary>
    public ServerException(UnavailableReason reason, string detail, TimeSpan? retryAfter = null)
        : base(detail)
    {
        // Only this constructor sets Reason, which keeps Reason non-null exactly when Kind is
        // Unavailable.
        Kind = ServerErrorKind.Unavailable;
        Reason = reason;
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// A null detail falls back to the localized message for the kind, so Message is never null
    /// here; Reason stays null for this constructor.
    /// </summary>
    public ServerException(ServerErrorKind kind, string? detail = null)
        : base(detail ?? Describe(kind)) => Kind = kind;

    public ServerErrorKind Kind { get; }

    /// <summary>Set iff Kind is unavailable — the classified transient reason.</summary>
    public UnavailableReason? Reason { get; }

    /// <summary>The advertised <c>Retry-After</c>, when there was one.</summary>
    public TimeSpan? RetryAfter { get; init; }

    /// <summary>The server's error code, verbatim when it sent one.</summary>
    public string? Code { get; init; }

    /// <summary>A character the server's error body supplied, when it sent one.</summary>
    public string? Character { get; init; }

    /// <summary>The user-facing message for a failure kind.</summary>
    private static string Describe(ServerErrorKind kind) => kind switch
    {
        ServerErrorKind.Unauthorized => L.T("error.sessionExpired"),
        ServerErrorKind.SubscriptionRequired => L.T("error.subscriptionRequired"),
        ServerErrorKind.NotSignedIn => L.T("error.notSignedIn"),
        ServerErrorKind.UploadExpired => L.T("error.uploadExpired"),
        ServerErrorKind.UpdateRequired => ForceUpdate.Shared.CanInstall
            ? L.T("dictation.updating")
            : L.T("win.error.updateRequired"),
        ServerErrorKind.PaidSubscriptionLive => L.T("error.paidSubscriptionLive"),
        ServerErrorKind.DailyLimit => L.T("win.dailyLimit.title"),
        _ => L.T("win.error.requestFailed"),
    };
}
