namespace NorneVik.Core;

/// <summary>Verdicts and message reads the take acts on, shared so they cannot drift.</summary>
public static class TakeOutcomes
{
    /// <summary>The "eval" line's own word for the verdict; an unread word answers nothing.</summary>
    public static SpeechVerdict? ParseSpeech(string value) => value switch
    {
        "none" => SpeechVerdict.None,
        "present" => SpeechVerdict.Present,
        "unknown" => SpeechVerdict.Unknown,
        _ => null,
    };

    /// <summary>The one durable outcome for a finished take, from what it heard and its own verdict.</summary>
    /// <remarks>
    /// A dead mic outranks everything, and a verdict of no speech outranks the text.
    /// </remarks>
    public static TakeOutcome Resolve(string text, SpeechVerdict? speech, MicSummary mic)
    {
        // Text is not trusted when the mic was dead or the verdict found no speech.
        if (mic.IsDead) return TakeOutcome.NoSound;
        if (speech == SpeechVerdict.None) return TakeOutcome.NoSpeech;
        if (TakeAnswers.HasWords(text)) return TakeOutcome.Paste;
        // No words, so a quiet mic is blamed before plain silence.
        if (mic.IsQuiet) return TakeOutcome.TooQuiet;
        return TakeOutcome.Silence;
    }
}
