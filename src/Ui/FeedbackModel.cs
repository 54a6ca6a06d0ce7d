using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using NorneVik.Core;
using SkiaSharp;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace NorneVik.Ui;

/// The feedback form's state — one object, shared by every dialog that presents it,
/// so unsent text survives the dialog being closed and reopened.
///
/// <see cref="Prepare"/> runs on the UI thread; the log read and the screenshot
/// encode run on the thread pool.
public sealed class FeedbackModel : Observable
{
    public static readonly FeedbackModel Shared = new();

    /// Captures the window as the user is looking at it — the form's "what you see"
    /// picture, taken when the form opens so the dialog's own pixels aren't in it.
    public static Func<Bitmap?>? CaptureWindow;

    /// What the form is doing. The dialog watches it to keep the buttons honest.
    public enum PhaseKind { Editing, Sending, Sent, Failed }

    private FeedbackModel() { }

    public FeedbackReport.Kind Selected
    {
        get => _kind;
        set => SetProperty(ref _kind, value);
    }
    private FeedbackReport.Kind _kind;

    public string Text
    {
        get => _text;
        set => SetProperty(ref _text, value);
    }
    private string _text = "";

    public bool IncludeDiagnostics
    {
        get => _includeDiagnostics;
        set => SetProperty(ref _includeDiagnostics, value);
    }
    private bool _includeDiagnostics = true;

    public bool IncludeScreenshot
    {
        get => _includeScreenshot;
        set => SetProperty(ref _includeScreenshot, value);
    }
    private bool _includeScreenshot;

    /// The capture, for the dialog's preview. Null when the platform had nothing to
    /// capture (no host window yet, or the pixels wouldn't copy out).
    public Bitmap? Screenshot
    {
        get => _screenshot;
        private set => SetProperty(ref _screenshot, value);
    }
    private Bitmap? _screenshot;

    public PhaseKind Phase
    {
        get => _phase;
        private set => SetProperty(ref _phase, value);
    }
    private PhaseKind _phase = PhaseKind.Editing;

    /// The seq the desk assigned to the filed report, once <see cref="Phase"/> is
    /// <see cref="PhaseKind.Sent"/>.
    public int SentSeq { get; private set; }

    /// The transport's complaint, for the failure note.
    public string? FailureMessage { get; private set; }

    private string _surface = "app_shell";
    private Task<string>? _logRead;
    private Task<byte[]?>? _jpeg;

    public static string Placeholder(FeedbackReport.Kind kind) => kind switch
    {
        FeedbackReport.Kind.Bug => L.T("feedback.placeholder.bug"),
        FeedbackReport.Kind.Idea => L.T("feedback.placeholder.idea"),
        _ => L.T("feedback.placeholder.other"),
    };

    /// Starts a fresh form and kicks off what it can before any typing happens. The
    /// window's pixels are taken here, synchronously, on the UI thread — the dialog
    /// about to come up would be in them, and a capture later than this is a capture
    /// after the form has been seen.
    public void Prepare(string surface)
    {
        _surface = surface;
        Selected = FeedbackReport.Kind.Bug;
        // The text is reset only once the last report was sent, so unsent text survives a close
        // and reopen.
        if (Phase == PhaseKind.Sent)
            Text = "";
        IncludeDiagnostics = true;
        IncludeScreenshot = false;
        FailureMessage = null;
        Phase = PhaseKind.Editing;

        // Both off the UI thread: the log is a file read and the screenshot a
        // downscale and a JPEG encode, neither of which belongs in a pointer handler.
        // Send awaits whichever is still running.
        _logRead = Task.Run(FeedbackReport.ReadRecentLog);
        // This is cleared before capture so that a failed or absent capture leaves no stale encode
        // from an earlier opening.
        _jpeg = null;
        try
        {
            // A null CaptureWindow counts the same as a platform with nothing to capture.
            Screenshot = CaptureWindow?.Invoke();
            if (Screenshot is { } raw &&
                Pixels(raw) is { } pixels)
                _jpeg = Task.Run(() => EncodeJpeg(pixels));
        }
        catch (Exception ex)
        {
            // No preview and no attachment rather than a form that won't come up.
            Log.Error("Feedback", $"Couldn't take the window's picture: {ex.Message}");
            // If Pixels threw after Screenshot was set, clearing it here keeps the preview and the
            // attachment consistent.
            Screenshot = null;
        }
    }

    /// Back door for tests: whether Send has a screenshot to wait for.
    internal Task<byte[]?>? PreparedJpeg => _jpeg;

    /// <summary>
    /// Whitespace-only text can't be sent, and the same trimmed text is what gets filed.
    /// </summary>
    public bool CanSend =>
        Text.Trim().Length > 0 && Phase != PhaseKind.Sending;

    /// Files the form's content hand-addressed to the desk. Only
    /// <see cref="FeedbackReport.Envelope"/>'s bytes would leave this machine, and
    /// exactly when the user clicks Send here.
    public async void Send()
    {
        // The Sending check stops a double click from filing twice, because Phase is set before
        // the first await.
        if (!CanSend)
            return;
        Phase = PhaseKind.Sending;

        // Every input is copied before the first await. Edits, toggles or a fresh Prepare made
        // while sending don't change the report in flight.
        var words = Text.Trim();
        var diagnostics = IncludeDiagnostics;
        // The checkbox decides whether the picture is attached. A null Screenshot means no
        // attachment even when the box is ticked.
        var screenshot = IncludeScreenshot ? Screenshot : null;
        var kind = Selected;
        var surface = _surface;
        var shell = MainWindowModel.Shared;
        var page = shell.Tab.ToString().ToLowerInvariant();
        var habitOpen = shell.HabitId is not null;
        var jpegTask = _jpeg;
        var logRead = _logRead;
        try
        {
            // The form prepares the encode in the common case; when it couldn't, it
            // is tried once more here, and a second failure files without the picture.
            byte[]? jpeg = null;
            if (screenshot is not null)
            {
                // A null _jpeg with a non-null Screenshot means Pixels failed during Prepare, so a
                // second attempt is made once here.
                if (jpegTask is null &&
                    Pixels(screenshot) is { } pixels)
                    jpegTask = Task.Run(() => EncodeJpeg(pixels));
                if (jpegTask is not null)
                    jpeg = await jpegTask;
            }

            // The log is waited for only up to a limit; late is absent.
            string? log = null;
            if (diagnostics)
                log = await FeedbackReport.LogWithinAsync(
                    logRead ?? Task.Run(FeedbackReport.ReadRecentLog),
                    FeedbackReport.LogWait);

            // Building the envelope can be heavy with a JPEG in it, so it runs on the pool and the
            // UI thread isn't held up.
            var body = await Task.Run(() => FeedbackReport.Envelope(
                surface, kind, words, diagnostics, jpeg, page, habitOpen, log));
            SentSeq = await ServerClient.Shared.FileDebugReportAsync(body);
            Phase = PhaseKind.Sent;
        }
        catch (Exception ex)
        {
            Log.Error("Feedback", $"Couldn't file the report: {ex.Message}");
            FailureMessage = ex.Message;
            Phase = PhaseKind.Failed;
        }
    }

    /// Opens the desk mailbox with the report pasted into the draft — for when
    /// sending from inside the app isn't getting through.
    public void EmailInstead() =>
        SignInPage.OpenUrl(FeedbackReport.MailDraft(Selected, Text));

    /// The window, as a JPEG small enough to send: at most 1600px wide, quality 70.
    /// Returns null when the pixels wouldn't copy out, and the form falls back to
    /// sending the words alone.
    ///
    /// When <c>CopyPixels</c> fails, the pixels are pulled through
    /// <c>Bitmap.Save</c>'s PNG and decoded by SkiaSharp.
    public static byte[]? Jpeg(Bitmap bitmap) =>
        Pixels(bitmap) is { } pixels ? EncodeJpeg(pixels) : null;

    /// The bitmap as straight BGRA with a known stride. Pixel size, never
    /// <c>bitmap.Size</c>.
    public static PixelCopy? Pixels(Bitmap bitmap)
    {
        var size = bitmap.PixelSize;
        if (size.Width < 1 || size.Height < 1)
            return null;
        // The stride is four bytes per pixel with no padding. This is the same row layout that
        // EncodeJpeg's SKImageInfo expects for Bgra8888.
        var stride = size.Width * 4;
        var pixels = new byte[stride * size.Height];
        try
        {
            var handle = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                bitmap.CopyPixels(new Avalonia.PixelRect(size),
                    handle.AddrOfPinnedObject(), pixels.Length, stride);
            }
            finally
            {
                handle.Free();
            }
            // The copy is trusted only for a format that's certainly the byte
            // layout assumed. Anything but Bgra8888 takes the PNG path below instead.
            if (bitmap.Format is { } known && known != PixelFormat.Bgra8888)
                throw new NotSupportedException($"pixel format {known}");
            return new PixelCopy(size.Width, size.Height, pixels);
        }
        catch (Exception)
        {
            // Every failure above, including the format rejection, ends here: the bitmap's own PNG
            // output is decoded and converted to Bgra8888.
            using var stream = new MemoryStream();
            bitmap.Save(stream);
            stream.Position = 0;
            using var decoded = SKBitmap.Decode(stream);
            if (decoded is null)
                return null;
            using var bgra = decoded.Copy(SKColorType.Bgra8888);
            // The width and height come from the decoded image, not from PixelSize, so they match
            // the bytes actually returned.
            return bgra is null ? null : new PixelCopy(bgra.Width, bgra.Height, bgra.Bytes);
        }
    }

    /// Straight BGRA in a known layout — what the capture hands over and what
    /// <see cref="EncodeJpeg(PixelCopy)"/> takes, so the encode is callable (and
    /// testable) without a window to take a picture of.
    public sealed record PixelCopy(int Width, int Height, byte[] Bgra);

    /// The pixels, straight to JPEG at quality 70 with the width capped at 1600px.
    /// Null when the pixels can't be installed at the claimed size.
    public static byte[]? EncodeJpeg(PixelCopy pixels)
    {
        // The wrapper only borrows the pinned array; the handle stays pinned until the encode
        // returns, since InstallPixels copies nothing and no release callback is given.
        using var wrap = new SKBitmap();
        var info = new SKImageInfo(pixels.Width, pixels.Height,
            SKColorType.Bgra8888, SKAlphaType.Premul);
        var handle = GCHandle.Alloc(pixels.Bgra, GCHandleType.Pinned);
        try
        {
            if (!wrap.InstallPixels(info, handle.AddrOfPinnedObject(), info.RowBytes))
                return null;
            return EncodeJpeg(wrap);
        }
        finally
        {
            handle.Free();
        }
    }

    private static byte[]? EncodeJpeg(SKBitmap bitmap)
    {
        SKBitmap encode = bitmap;
        SKBitmap? scaled = null;
        if (bitmap.Width > 1600) // height follows width, same ratio
        {
            // Integer division rounds down, e.g. 3200x1801 becomes 1600x900. A tall, narrow source
            // can reach a height of 0 here.
            var height = bitmap.Height * 1600 / bitmap.Width;
            scaled = bitmap.Resize(
                new SKImageInfo(1600, height),
                SKFilterQuality.High);
            // If Resize returns null, the full-size bitmap is encoded rather than nothing at all.
            encode = scaled ?? bitmap;
        }

        using var image = SKImage.FromBitmap(encode);
        using var data = image.Encode(SKEncodedImageFormat.Jpeg, 70);
        // The scaled copy is released only after Encode has produced its data, because the image
        // was built from it.
        scaled?.Dispose();
        return data?.ToArray();
    }
}
