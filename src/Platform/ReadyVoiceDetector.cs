using System;
using System.Threading.Tasks;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>Keeps one voice detector already built, so noticing that the person started speaking costs no wait.</summary>
internal sealed class ReadyVoiceDetector : IDisposable
{
    /// <summary>
    /// The shared instance builds SileroVoiceDetector instances.
    /// </summary>
    public static ReadyVoiceDetector Shared { get; } = new(() => new SileroVoiceDetector());
    
    private readonly Func<IVoiceDetector> create;
    private readonly object sync = new();
    private IVoiceDetector spare;
    private Task building;
    private bool disposed, preparing;
    
    public ReadyVoiceDetector(Func<IVoiceDetector> create) { this.create = create; }
    
    /// <summary>Starts building one so a later attempt finds it ready. Does nothing when one already is.</summary>
    public Task Prepare()
    {
        lock (sync)
        {
            if (disposed || spare != null) return Task.CompletedTask;
            // Reused while a build is already in flight, so two are never built at once.
            if (preparing) return building;
            preparing = true;
            
            return building = Task.Run(() =>
            {
                IVoiceDetector detector = null;
                try
                {
                    detector = create();
                }
                catch (Exception ex)
                {
                    Log.Error("SpeechGate", $"Detector preparation failed; take runs ungated: {ex.GetType().Name}");
                }
                // A failed create stores null, so the next Prepare tries again. A detector
                // finished after Dispose is not stored and is disposed below, outside the lock.
                lock (sync)
                {
                    preparing = false;
                    if (!disposed)
                    {
                        spare = detector;
                        detector = null;
                    }
                }
                detector?.Dispose();
            });
        }
    }
    
    /// <summary>Whatever is ready, or null. Asking also starts building the next one, whatever this call finds.</summary>
    public IVoiceDetector TakeReady()
    {
        IVoiceDetector ready;
        lock (sync)
        {
            ready = spare;
            spare = null;
        }
        // Called after the lock is released, since Prepare takes the same lock.
        Prepare();
        return ready;
    }
    
    public void Dispose()
    {
        IVoiceDetector ready;
        lock (sync)
        {
            // From here on Prepare does nothing, and a build still in flight disposes its own
            // result.
            disposed = true;
            ready = spare;
            spare = null;
        }
        ready?.Dispose();
    }
}
