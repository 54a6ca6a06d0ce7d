// Part of the stand-in for the NorneVik service (see Program.cs): its stand-in for the language model
// behind the coach, the transforms and the dictionary's judgement. No model can be had here, so these
// are plain text rules: a small table of common learner slips, each with its fix and explanation.
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ServiceStub;

public sealed record Rule(string Id, string Kind, string Label, string Short, Regex Re, string Fix, string Headline, string Explanation, int Score);
public sealed record Finding(Rule Rule, string Before, string After, int Index);
public sealed record Tip(string kind, int score, string before, string after, string headline, string explanation, string[]? alternatives, string? target = null);
public sealed record CoachAnswer(string language, Tip? tip, Tip[] also, bool celebrationPending, string[] saidInEnglish);

public static class Rules
{
    static Regex R(string pattern, bool ignoreCase = true) => new(pattern, ignoreCase ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : RegexOptions.CultureInvariant);

    public static readonly Rule[] All =
    [
        new("could-of", "grammar", "“Could have”, not “could of”", "could of", R(@"\b(could|should|would|must|might) of\b"), "$1 have",
            "Say “have” after could, should and would", "“Could of” is how “could’ve” sounds; the word written is “have”.", 2),
        new("lowercase-i", "grammar", "Capital I for yourself", "lowercase i", R(@"(?<![\w'’])i(?![\w'’])", false), "I",
            "Write “I” as a capital", "The pronoun I is always a capital letter, wherever it stands.", 2),
        new("alot", "vocabulary", "“A lot” is two words", "alot", R(@"\balot\b"), "a lot",
            "“A lot” is two words", "“Alot” is not a word; “a lot” is an article and a noun.", 3),
        new("repeated-word", "phrasing", "Saying a word twice", "repeats", R(@"\b(\w+)\s+\1\b"), "$1",
            "Say it once", "The same word twice in a row reads as a stumble.", 4),
        new("interested-in", "vocabulary", "“Interested in”, not “interesting in”", "interesting in", R(@"\binteresting in\b"), "interested in",
            "You are interested; the thing is interesting", "“Interested” says how you feel; “interesting” describes what causes it.", 2),
        new("discuss-about", "grammar", "“Discuss” takes no “about”", "discuss about", R(@"\bdiscuss about\b"), "discuss",
            "Discuss something, not about it", "“Discuss” already means “talk about”, so it takes its object directly.", 3),
        new("double-comparative", "grammar", "One comparative at a time", "more better", R(@"\bmore (better|worse|easier|harder|bigger|smaller|faster|slower)\b"), "$1",
            "“Better” is already more", "A comparative form like “better” needs no “more” in front of it.", 2),
        new("uncountable", "grammar", "Uncountable nouns take no -s", "informations", R(@"\b(information|advice|equipment|furniture|feedback)s\b"), "$1",
            "No plural for this noun", "Nouns like information and advice are uncountable: they have no plural -s.", 3),
        new("convenience", "vocabulary", "“At your earliest convenience”", "earliest convenient", R(@"\bearliest convenient\b"), "earliest convenience",
            "The fixed phrase ends in a noun", "The phrase is “at your earliest convenience”, with the noun.", 3),
        new("filler", "phrasing", "Filler words", "fillers", R(@"\b(um+|uh+|erm|you know|basically)\b,?\s*"), "",
            "Leave the filler out", "Fillers help while speaking but weaken the written line.", 4),
    ];

    public static string[] Words(string text) => Regex.Matches(text, @"[\p{L}\p{N}](?:[\p{L}\p{N}'’-]|\.(?=\p{N}))*").Select(m => m.Value).ToArray();
    public static int WordCount(string text) => Words(text).Length;

    static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    { "a", "an", "the", "and", "or", "but", "of", "to", "in", "on", "at", "is", "it", "be", "as", "by", "for" };

    static readonly HashSet<string> Common = new(Stop.Concat(("i you he she we they me him her us them my your his our their this that these those " +
        "what which who when where why how all any some no not yes very can will would could should may might must do does did have has had " +
        "was were been are am with from up down out over under again then once here there more most other such only own same so than too " +
        "just now get got go going make made say said see know think take come want look use find give tell work call try ask need feel " +
        "become leave put mean keep let begin seem help talk turn start show hear play run move like live believe bring happen write " +
        "time year people way day man woman thing world life hand part child eye place week case point number group problem fact good new " +
        "first last long great little old big high different small large next early young important few public bad able apple house water " +
        "today tomorrow yesterday morning evening night home office meeting email message please thanks thank hello okay").Split(' ')),
        StringComparer.OrdinalIgnoreCase);

    public static bool IsCommon(string word) => Common.Contains(word.Trim());

    /// <summary>Every slip in the text, in reading order: the whole sentence it sits in, and that sentence with
    /// this one slip repaired.</summary>
    public static List<Finding> Find(string text)
    {
        var sentences = Regex.Matches(text, @"[^.!?\n]+[.!?]*").ToArray();
        var found = new List<Finding>();
        foreach (var rule in All)
            foreach (Match m in rule.Re.Matches(text))
            {
                var s = sentences.FirstOrDefault(x => m.Index >= x.Index && m.Index < x.Index + x.Length);
                var before = (s?.Value ?? text).Trim();
                var after = Tidy(rule.Re.Replace(before, rule.Fix));
                if (after != before && !found.Any(f => f.Rule == rule && f.Before == before)) found.Add(new(rule, before, after, m.Index));
            }
        return found.OrderBy(f => f.Index).ToList();
    }

    static string Tidy(string s) => Regex.Replace(s, @"\s+([,.!?])", "$1").Replace("  ", " ").Trim();

    static Tip TipOf(Finding f, bool top) => new(f.Rule.Kind, f.Rule.Score, f.Before, f.After, f.Rule.Headline, f.Rule.Explanation, top ? [] : null);

    /// <summary>The coach's reading: the first slip is the tip, the rest are asides. A text in which fewer than a
    /// fifth of the words are common English ones counts as another language (the first non-English one the
    /// client reads): the English rules are not applied to it, and with glossOtherLanguage its English words are
    /// the ones said in English.</summary>
    public static CoachAnswer Analyze(string text, string? languages, bool gloss)
    {
        var words = Words(text);
        if (words.Length >= 3 && words.Count(IsCommon) * 5 < words.Length)
        {
            var language = (languages ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).FirstOrDefault(l => !l.StartsWith("en")) ?? "und";
            var said = gloss ? words.Where(w => w.Length > 2 && IsCommon(w)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray() : [];
            return new(language, null, [], false, said);
        }
        var findings = Find(text);
        return new("en", findings.Count > 0 ? TipOf(findings[0], true) : null, findings.Skip(1).Select(f => TipOf(f, false)).ToArray(), false, []);
    }

    public static string FollowUp(string question, JsonElement? tip, string utterance, JsonElement? history)
    {
        string Field(string k) => tip is { ValueKind: JsonValueKind.Object } t && t.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        var (before, after, explanation) = (Field("before"), Field("after"), Field("explanation"));
        var turns = history is { ValueKind: JsonValueKind.Array } h ? h.GetArrayLength() : 0;
        var q = question.ToLowerInvariant();
        var answer = q.Contains("why") ? $"Because {(explanation.Length > 0 ? char.ToLowerInvariant(explanation[0]) + explanation[1..] : "that is how it is usually said.")}"
            : q.Contains("example") || q.Contains("another") ? $"Another way to put it: “{after.TrimEnd('.')}”. Compare it with what you said: “{before.TrimEnd('.')}”."
            : $"In “{(utterance.Length > 0 ? utterance : before)}”, “{before}” reads better as “{after}”. {explanation}";
        return turns > 0 ? answer + $" (That's {turns / 2 + 1} questions about this tip so far.)" : answer;
    }

    static string Sentences(string text)
    {
        var s = Regex.Replace(text.Trim(), @"(^|[.!?]\s+)(\p{Ll})", m => m.Groups[1].Value + m.Groups[2].Value.ToUpperInvariant());
        return s.Length > 0 && !".!?".Contains(s[^1]) ? s + "." : s;
    }

    /// <summary>The transcript at the formatting level asked for: off leaves the recogniser's raw line;
    /// any other level writes it as sentences.</summary>
    public static string Format(string raw, string level) => level == "off" ? raw : Sentences(raw);

    public static string Nativize(string text) => Tidy(All.Aggregate(text, (t, r) => r.Re.Replace(t, r.Fix)));

    public static string? Transform(string text, string kind)
    {
        var polished = Sentences(Nativize(text));
        return kind switch
        {
            "polish" => polished,
            "nativize" => Nativize(text),
            // A prompt: the first sentence is the task, the rest are its requirements.
            "prompt" => Regex.Split(polished, @"(?<=[.!?])\s+") is { Length: > 1 } parts
                ? parts[0] + "\n\nRequirements:\n" + string.Join("\n", parts.Skip(1).Select(p => "- " + p))
                : polished,
            _ => null,
        };
    }

    /// <summary>Why a term cannot be a dictionary entry (the 422 codes the client maps), or null.</summary>
    public static (string code, string message, string? character)? TermRefusal(string term)
    {
        if (Regex.IsMatch(term, @"^\S+@\S+\.\S+$|^(https?://|www\.)|^\+?\d[\d\s-]{3,}$", RegexOptions.IgnoreCase))
            return ("identifier", "That looks like an address or a number, not a word.", null);
        if (term.FirstOrDefault(c => !(char.IsLetterOrDigit(c) || c is ' ' or '-' or '\'' or '’' or '.' or '&')) is var ch and not '\0')
            return ("unsupported_character", $"“{ch}” can't be part of a term.", ch.ToString());
        if (term.Length is < 2 or > 64 || Stop.Contains(term)) return ("not_allowed", "That can't be added to the dictionary.", null);
        return null;
    }

    public static string GuessCategory(string term)
    {
        var words = term.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 1 && term.Length <= 6 && term.Any(char.IsLetter) && term.Where(char.IsLetter).All(char.IsUpper)) return "acronym";
        if (words.Length == 2 && words.All(w => char.IsUpper(w[0]))) return "person";
        if (words.Any(w => w is "Inc" or "Ltd" or "GmbH" or "AS" or "AB")) return "organisation";
        return "term";
    }

    public static string Title(string s) => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(s);
}
