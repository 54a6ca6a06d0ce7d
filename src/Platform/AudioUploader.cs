using System.Net.Http.Headers;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// Uploads the dictation to the server in slices while it is still being recorded, so the server
/// can start transcribing before the user stops speaking.
/// <para/>
/// Lifecycle is a single id: every slice and the stop call are tagged with it.
/// </summary>
public sealed class AudioUploader
{
    /// <summary>How long the stop call waits for slice uploads still in flight.</summary>
    private static readonly TimeSpan FinalWait = TimeSpan.FromSeconds(10);

    /// <summary>
    /// A fresh id for each uploader, so each dictation needs its own instance.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString();

    /// <summary>Slices queued so far; each one's index in the upload.</summary>
    private int _sent;
    private bool _abandoned;

    /// <summary>
    /// The word list rides on every slice, not just the first.
    /// </summary>
    private readonly string? _keywords;

    /// <summary>Gate the stop fetch behind unfinished slice uploads.</summary>
    private Task<bool>? _inFlight;

    /// <summary>
    /// Identifies the dictation the slices belong to, sent along with every slice.
    /// </summary>
    private readonly DictationMeta? _meta;

    public AudioUploader(IReadOnlyList<string>? keywords = null, DictationMeta? meta = null)
    {
        // An empty or null word list is sent as no keywords at all.
        _keywords = keywords is { Count: > 0 } ? string.Join(",", keywords) : null;
        _meta = meta;
    }

    /// <summary>
    /// Queues one captured piece (typically <see cref="AudioRecorder.DrainNewSamples"/>). Calls
    /// run in order on one background chain; a failed slice flips to abandoned and the stop then
    /// sends the whole recording instead.
    /// </summary>
    public void Send(byte[] pcm)
    {
        // Empty drains do not use up a slice index, so the indices the server sees stay
        // contiguous.
        if (_abandoned || pcm.Length == 0) return;
        // The index is taken on the caller's thread before queuing, so slices keep the order Send
        // was called in.
        int index = _sent;
        _sent++;
        var previous = _inFlight;
        _inFlight = Task.Run(async () =>
        {
            // Each slice waits on the one before; once any slice fails, every later one returns
            // false without uploading.
            if (previous is not null && !await previous) return false;
            return await UploadAsync(pcm, index);
        });
    }

    /// <summary>
    /// The completed-upload handle for the stop call — or <c>null</c> once the slices have been
    /// given up on, in which case the caller attaches the whole recording instead.
    /// </summary>
    public async Task<UploadHandle?> HandleAsync()
    {
        var inFlight = _inFlight;
        // Cleared so a second call does not wait again on the same chain.
        _inFlight = null;
        // A timeout counts as failure as well: after 10 seconds the slices are abandoned and the
        // caller sends the whole recording.
        if (inFlight is not null && await SettledAsync(inFlight, FinalWait) != true)
        {
            _abandoned = true;
            return null;
        }
        // No slices sent means there is nothing on the server to reference, so the caller must
        // attach the recording.
        if (_abandoned || _sent == 0) return null;
        return new UploadHandle(Id, _sent);
    }

    /// <summary>
    /// Throws the upload away on the server — deleting its chunks — because the server does not
    /// learn the difference between a recording that was discarded and one that was never sent.
    /// Best effort only, and it never blocks the caller.
    /// </summary>
    public void Discard()
    {
        // Setting abandoned first also stops any queued slice from uploading after the delete.
        if (_abandoned) return;
        _abandoned = true;
        string uploadId = Id;
        _ = Task.Run(async () =>
        {
            try
            {
                using var request = ServerClient.Shared.ChunkRequest(HttpMethod.Delete, uploadId);
                await ServerClient.Shared.SendAsync(request, NetSessions.SliceTimeout, lane: NetLane.Slices);
            }
            catch (Exception) { /* best effort: a failed delete is not reported */ }
        });
    }

    /// <summary>The stop-fetch gate. <c>null</c> = the upload is taking too long; the caller
    /// abandons slices and sends the whole recording.</summary>
    private static async Task<bool?> SettledAsync(Task<bool> task, TimeSpan limit) =>
        await Task.WhenAny(task, Task.Delay(limit)) == task ? await task : null;

    private async Task<bool> UploadAsync(byte[] pcm, int index)
    {
        // Checked again here because a failure or a discard may have happened while this slice was
        // queued.
        if (_abandoned) return false;

        try
        {
            using var request = ServerClient.Shared.ChunkRequest(HttpMethod.Post, Id, index, _keywords, _meta);
            request.Content = new ByteArrayContent(pcm);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            await NetTrace.Tagged(new NetTrace.Tag(Id, "slice", index),
                () => ServerClient.Shared.SendAsync(request, NetSessions.SliceTimeout, lane: NetLane.Slices));
            return true;
        }
        catch (Exception ex)
        {
            Log.Notice("Uploader", $"Slice {index} failed: {ex.Message}; sending the whole recording instead");
            // Abandoning here makes later queued slices return false, and the stop sends the whole
            // recording.
            _abandoned = true;
            return false;
        }
    }
}
