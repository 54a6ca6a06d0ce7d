using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using FlaUI.Core.AutomationElements;
using FlaUI.UIA3;
using NorneVik.Core;

namespace NorneVik.Platform;

/// <summary>
/// What the field in front holds when a take starts, read through UI Automation: the names and terms written there,
/// which go with the take as vocabulary so the transcript spells them as the person already does. Password fields are
/// never read. Every read is off the UI thread — UI Automation waits on the app in front, which may hang.
/// </summary>
public static class ContextSnapshot
{
    /// <summary>The terms found near the cursor, latest first.</summary>
    public sealed record Capture(IReadOnlyList<string> Terms);

    /// <summary>Built on first use; the COM automation object is shared by every reader.</summary>
    public static readonly Lazy<UIA3Automation> Automation = new(() => new UIA3Automation());

    /// <summary>How much of the field's end is read: the part nearest where the person writes.</summary>
    private const int Reach = 4000;
    private const int MaxTerms = 50;

    /// <summary>The terms in the focused field of the app in front, or null when there is no readable field.</summary>
    public static Capture? Read()
    {
        try
        {
            if (Focused() is not { } element || IsPassword(element) || ValueOf(element) is not { Length: > 0 } text)
                return null;
            return new Capture(Terms(text.Length > Reach ? text[^Reach..] : text));
        }
        catch (Exception ex)
        {
            Log.Info("Context", $"Context not read: {ex.Message}");
            return null;
        }
    }

    /// <summary>Words selected in the focused field, 0 when nothing is selected or it cannot be read.</summary>
    public static int SelectedWordCount()
    {
        try
        {
            if (Focused() is not { } element || IsPassword(element)) return 0;
            if (!element.Patterns.Text.TryGetPattern(out var pattern)) return 0;
            return pattern.GetSelection().Sum(range => Words(range.GetText(-1)));
        }
        catch (Exception) { return 0; }
    }

    /// <summary>A field that will not say whether it is a password field is treated as one.</summary>
    public static bool IsPassword(AutomationElement element)
    {
        try { return element.Properties.IsPassword.ValueOrDefault; }
        catch (Exception) { return true; }
    }

    /// <summary>The element's value through the Value pattern, or null when it has none or cannot be read.</summary>
    public static string? ValueOf(AutomationElement element)
    {
        try { return element.Patterns.Value.TryGetPattern(out var value) ? value.Value.ValueOrDefault : null; }
        catch (Exception) { return null; }
    }

    public static string? ForegroundProcessName() => ForegroundApp.Current()?.Exe;

    public static nint GetForegroundWindow() => ForegroundApp.Window();

    /// <summary>The focused element, when it belongs to the app in front; an element of another process is some
    /// other window's leftover focus.</summary>
    private static AutomationElement? Focused()
    {
        var front = ForegroundApp.Current();
        if (front is null) return null;
        var element = Automation.Value.FocusedElement();
        if (element is null) return null;
        var owner = element.Properties.ProcessId.ValueOrDefault;
        return owner == 0 || owner == front.ProcessId ? element : null;
    }

    private static int Words(string text) =>
        text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// The words that are names or terms rather than ordinary words: a capital letter past the first one of a
    /// sentence (<c>Oslo</c> mid-sentence, <c>iPhone</c>, <c>NorneVik</c>), or letters and digits together
    /// (<c>B2B</c>, <c>gpt4</c>). Latest first, each once.
    /// </summary>
    internal static IReadOnlyList<string> Terms(string text)
    {
        var found = new List<string>();
        var sentenceStart = true;
        foreach (Match m in Word.Matches(text))
        {
            var word = m.Value;
            var first = sentenceStart;
            // A sentence ends where the text between this word and the next holds a stop.
            var next = m.Index + word.Length;
            sentenceStart = next < text.Length && EndsSentence(text, next);
            // A single letter is no term, and neither is the pronoun I in "I'm" or "I'd".
            if (word.Length < 2 || word.StartsWith("I'") || word.StartsWith("I’")) continue;
            var capital = word.Skip(first ? 1 : 0).Any(char.IsUpper);
            var mixed = word.Any(char.IsDigit) && word.Any(char.IsLetter);
            if (capital || mixed) found.Add(word);
        }
        return found.AsEnumerable().Reverse().Distinct().Take(MaxTerms).ToArray();
    }

    /// <summary>Whether the run of non-word characters at <paramref name="at"/> holds a sentence stop or a line break.</summary>
    private static bool EndsSentence(string text, int at)
    {
        for (var i = at; i < text.Length && !char.IsLetterOrDigit(text[i]); i++)
            if (text[i] is '.' or '!' or '?' or '\n' or '\r' or ':') return true;
        return false;
    }

    /// <summary>Letters and digits, joined by an apostrophe, hyphen or dot inside the word.</summary>
    private static readonly Regex Word = new(@"[\p{L}\p{N}]+(?:['’.\-][\p{L}\p{N}]+)*", RegexOptions.Compiled);
}
