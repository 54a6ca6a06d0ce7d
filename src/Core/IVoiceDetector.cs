/*
 * Declares a disposable detector whose one method returns a float score for a window of short
 * samples.
 */
namespace NorneVik.Core;

public interface IVoiceDetector : IDisposable
{
    float VoiceScore(short[] window);
}
