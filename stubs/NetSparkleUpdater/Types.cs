// Stand-in for NetSparkleUpdater, which is not served here: the enums, the appcast item, the check
// result and the event shapes that NorneVik's updater uses, and nothing more.

using NetSparkleUpdater.Enums;

namespace NetSparkleUpdater.Enums
{
    /// <summary>What the updater does by itself once a check finds something newer.</summary>
    public enum UserInteractionMode { DownloadNoInstall }

    /// <summary>What an UpdateDetected handler tells the updater to do next.</summary>
    public enum NextUpdateAction { PerformUpdateUnattended, ProhibitUpdate }

    /// <summary>The outcome of a check.</summary>
    public enum UpdateStatus { UpdateAvailable, UpdateNotAvailable, CouldNotDetermine }

    /// <summary>What gets verified: OnlyVerifySoftwareDownloads verifies each download but not the
    /// appcast itself.</summary>
    public enum SecurityMode { OnlyVerifySoftwareDownloads }

    /// <summary>A signature check's answer.</summary>
    public enum ValidationResult { Valid, Invalid }

    /// <summary>Why InstallUpdate could not start the installer.</summary>
    public enum InstallUpdateFailureReason { CouldNotFindDownload, CouldNotStartInstaller }
}

namespace NetSparkleUpdater.Interfaces
{
    /// <summary>Checks a downloaded file against the signature its appcast item carries.</summary>
    public interface ISignatureVerifier
    {
        SecurityMode SecurityMode { get; }
        ValidationResult VerifySignatureOfFile(string? signature, string filePath);
    }

    /// <summary>The updater's own UI; this stand-in has none, so only null is ever set.</summary>
    public interface IUIFactory { }
}

namespace NetSparkleUpdater
{
    /// <summary>One &lt;item&gt; of the appcast: its version and its enclosure.</summary>
    public sealed class AppCastItem
    {
        public string? Version { get; init; }
        public string? DownloadLink { get; init; }
        /// <summary>Base64 Ed25519 signature of the enclosure's bytes (sparkle:edSignature).</summary>
        public string? DownloadSignature { get; init; }
        /// <summary>The enclosure's length in bytes; 0 when the feed gives none.</summary>
        public long UpdateSize { get; init; }
    }

    /// <summary>A check's result: the items newer than the running build, newest first.</summary>
    public sealed class UpdateInfo(UpdateStatus status, List<AppCastItem> updates)
    {
        public UpdateStatus Status { get; } = status;
        public List<AppCastItem> Updates { get; } = updates;
    }

    public sealed class UpdateDetectedEventArgs(List<AppCastItem> items) : EventArgs
    {
        public List<AppCastItem> AppCastItems { get; } = items;
        /// <summary>ProhibitUpdate stops the updater from downloading on its own.</summary>
        public NextUpdateAction NextAction { get; set; } = NextUpdateAction.PerformUpdateUnattended;
    }

    public delegate void UpdateDetectedHandler(object sender, UpdateDetectedEventArgs e);
    public delegate void CloseApplicationHandler();
    public delegate void DownloadEvent(AppCastItem item, string path);
    public delegate void DownloadErrorEvent(AppCastItem item, string? path, Exception exception);
    /// <summary>Returns whether to go on closing the application after the failure.</summary>
    public delegate bool InstallUpdateFailedHandler(InstallUpdateFailureReason reason, string? path);
}
