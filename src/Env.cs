using System.Reflection;

namespace NorneVik;

/// <summary>
/// Where this build talks, and how it presents itself. <see cref="ServerUrl"/> is a constant
/// of the build, never read from anything outside it.
/// </summary>
public static partial class Env
{
    /// <summary>Compile-time variant selector.</summary>
    public const bool IsDevBuild = false;

    /// <summary>The "Preview as Release" switch.</summary>
    public const bool PreviewAsRelease = false;

    /// <summary>Receives every <c>mailto:</c> button in the app.</summary>
    public const string FeedbackAddress = "support@service.example";

    /// <summary>Whether this process resolves like a developer build.</summary>
    public static bool LooksDev => IsDevBuild && !PreviewAsRelease;

    /// <summary>The product name as this running build presents it.</summary>
    public static string DisplayName => LooksDev ? "NorneVik (Dev)" : "NorneVik";

    /// <summary>The storage segment for this build's settings.</summary>
    public static string SettingsScope => LooksDev ? "win-dev" : "win-release";

    /// <summary>The running build's own version, for diagnostics.</summary>
    public static string AppVersion =>
        typeof(Env).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    /// <summary>
    /// The server address is fixed in the build (the ServerUrl build property) and not configurable at run time.
    /// </summary>
    public static readonly Uri ServerUrl = new(BuildServerUrl);

    public static readonly Uri SiteUrl = new("https://service.example");
    /// <summary>
    /// The base ends without a slash, so relative paths resolve directly beneath the root.
    /// </summary>
    public static readonly Uri TermsUrl = new(SiteUrl, "terms");
    public static readonly Uri PrivacyUrl = new(SiteUrl, "privacy");
}
