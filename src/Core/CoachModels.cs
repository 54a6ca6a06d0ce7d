using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorneVik.Ui;

namespace NorneVik.Core;

/// <summary>The top tip shown on an answered card.
/// </summary>
/// <param name="Kind">What was corrected: vocabulary, phrasing, grammar, meaning — or a gap in the learner's line.</param>
/// <param name="Score">How far below native their answer sits, 1—5 (see <see cref="Clamp"/>).</param>
/// <param name="Before">The learner's own line, verbatim. The whole clause being repaired — "safe and sound", not "safe".</param>
/// <param name="After">The repaired clause.</param>
/// <param name="Headline">A short headline for the tip, or empty.</param>
/// <param name="Explanation">The explanation of the correction, or empty.</param>
/// <param name="Alternatives">One-tap substitutions. Empty when there is nothing to offer.</param>
[JsonConverter(typeof(CoachTipConverter))]
public sealed record CoachTip(
  CoachKind Kind,
  int Score,
  string Before,
  string After,
  string Headline,
  string Explanation,
  IReadOnlyList<string> Alternatives
) {
  /// <summary>The score shown when the response didn't carry one — the middle of the scale.
  /// </summary>
  public const int DefaultScore = 3;

  /// <summary>Which of the cycle's prompt forms this tip coaches for — or <c>null</c> (the primary form).
  /// See Shared/respond-schema.ts.</summary>
  public BriefForm? Form {
    get;
    init;
  }
  /// <summary>The target segment for a form-(a) tip (only sent when <see cref="Form"/> is
  /// <c>BriefForm.SentenceLanguage</c>) — or empty.</summary>
  public string Target {
    get;
    init;
  }

  /// <summary>Clamp a raw score to the 1—5 range; a missing score becomes <see cref="DefaultScore"/>.</summary>
  public static int Clamp(int? score) => score is { } raw ? Math.Min(5, Math.Max(1, raw)) : DefaultScore;

  /// <summary>Promote an aside into a top tip — same item, with no alternatives.</summary>
  public static CoachTip Promoting(CoachAside aside) =>
    new(aside.Kind, aside.Score, aside.Before, aside.After, aside.Headline ?? "", aside.Explanation ?? "", []) {
      Form = aside.Form,
      Target = aside.Target,
    };
}


/// <summary>
/// Unrecognised kinds fall back to grammar in WireValue, Label, Glyph and Tint, but Parse falls
/// back to phrasing; every named value round-trips through WireValue and Parse.
/// </summary>
public static class CoachKindInfo {
  /// <summary>The stable lowercase name the model page sends in <c>kind</c> — the wire contract
  /// (<c>Shared/respond-schema.ts</c> <c>coachKinds</c>).</summary>
  public static string WireValue(this CoachKind kind) => kind switch {
    CoachKind.Vocabulary => "vocabulary",
    CoachKind.Phrasing => "phrasing",
    CoachKind.Meaning => "meaning",
    CoachKind.Gap => "gap",
    _ => "grammar",
  };

  /// <summary>Whether the learner's <i>before</i> line is a mistake to mark (show it struck through, put the
  /// repair beside it and underline the changed words) — everything except <see cref="CoachKind.Gap"/>, where
  /// <i>before</i> is English and not wrong at all: it is marked with a marker on the spot instead, carrying
  /// the word to say.
  /// </summary>
  public static bool MarksBeforeAsWrong(this CoachKind kind) => kind != CoachKind.Gap;

  // A kind not sent by name (including "phrasing" itself) falls back to phrasing.
  public static CoachKind Parse(string raw) => raw switch {
    "vocabulary" => CoachKind.Vocabulary,
    "meaning" => CoachKind.Meaning,
    "grammar" => CoachKind.Grammar,
    "gap" => CoachKind.Gap,
    _ => CoachKind.Phrasing,
  };

  /// <summary>
  /// Labels come from the localisation table, so each key needs an entry there.
  /// </summary>
  public static string Label(this CoachKind kind) => kind switch {
    CoachKind.Vocabulary => L.T("coach.kind.vocabulary"),
    CoachKind.Phrasing => L.T("coach.kind.phrasing"),
    CoachKind.Meaning => L.T("coach.kind.meaning"),
    CoachKind.Gap => L.T("coach.kind.gap"),
    _ => L.T("coach.kind.grammar"),
  };

  /// <summary>The mark per category, in the app's icon font (Segoe Fluent).</summary>
  public static string Glyph(this CoachKind kind) => kind switch {
    CoachKind.Vocabulary => "\uE734", // FavoriteStar
    CoachKind.Phrasing => "\uE90A",
    CoachKind.Meaning => "\uE8AB",
    CoachKind.Gap => "\uE8C1",
    _ => "\uE9D5",
  };

  // Per-category tint on the Top Tip header.
  public static Avalonia.Media.IBrush Tint(this CoachKind kind) => kind switch {
    CoachKind.Vocabulary => Palette.Vocabulary,
    CoachKind.Phrasing => Palette.Phrasing,
    CoachKind.Meaning => Palette.Meaning,
    CoachKind.Gap => Palette.InEnglish,
    _ => Palette.Grammar,
  };
}


/// <summary>Optional soft coaching aside.
/// </summary>
[JsonConverter(typeof(CoachAsideConverter))]
public sealed record CoachAside(CoachKind Kind, int Score, string Before, string After, string Headline = null, string Explanation = null) {
  /// <summary>Stable across re-fetches (kind|before|after) so dismiss can survive a poll-driven feedback update.</summary>
  public string Id => $"{Kind.WireValue()}|{Before}|{After}";

  /// <summary>Which of the cycle's prompt forms this tip coaches for (see Shared/respond-schema.ts) — or
  /// <c>null</c> (the primary form).</summary>
  public BriefForm? Form {
    get;
    init;
  }
  // See CoachTip.Target — the form-(a) tip's target segment.

  /// <summary>The target segment for a form-(a) tip (only sent when <see cref="Form"/> is
  /// <c>BriefForm.SentenceLanguage</c>) — or empty.</summary>
  public string Target {
    get;
    init;
  }

  /// <summary>
  /// Alternatives are not carried over, so demoting a tip and promoting it back leaves it with no
  /// alternatives.
  /// </summary>
  public static CoachAside Demoting(CoachTip tip) => new(tip.Kind, tip.Score, tip.Before, tip.After, tip.Headline, tip.Explanation) {
    Form = tip.Form,
    Target = tip.Target,
  };
}


/// <summary>One conversational_tutor exchange — a message in the "Keep practicing with the coach"
/// thread.</summary>
public sealed class CoachChatTurn {
  // A stable identity for the thread's item list, never wire data.
  public Guid Id { get; } = Guid.NewGuid();

  /// <summary>
  /// Required, so every turn is created with a role; it cannot change afterwards.
  /// </summary>
  public required ChatRole Role {
    get;
    init;
  }
  /// <summary>
  /// Settable so a turn's text can be filled in after the turn is added to the thread.
  /// </summary>
  public string Content { get; set; } = "";

  /// <summary>True only while this turn waits on the tutor's reply — drives the bubble's typing indicator.</summary>
  public bool Pending { get; set; }
}


/// <summary>The coach's feedback on one answer: the detected language, the top tip and the asides.</summary>
public sealed record CoachResult(string Language, CoachTip Tip, IReadOnlyList<CoachAside> Also) {
  /// <summary>
  /// Ordinal prefix test, so "en" and any tag starting "en" count as English; a response with no
  /// language also counts as English, since it defaults to "en".
  /// </summary>
  public bool IsOtherLanguage => !Language.StartsWith("en", StringComparison.Ordinal);

  /// <summary>
  /// Null when the response carries no tryNext.
  /// </summary>
  public TryNext TryNext {
    get;
    init;
  }
  /// <summary>
  /// Defaults to empty rather than null, so callers can enumerate it without a check.
  /// </summary>
  public IReadOnlyList<string> SaidInEnglish {
    get;
    init;
  } = [];

  public bool CelebrationPending { get; init; }

  public static CoachResult FromElement(JsonElement root) {
    // A missing or non-string language becomes "en", so a response without one never counts as
    // another language.
    var language = root.TryGetProperty("language", out var l) && l.ValueKind == JsonValueKind.String ? l.GetString() ?? "en" : "en";
    // Tip stays null when the response has no tip object; everything downstream must allow a null
    // tip.
    var tip = root.TryGetProperty("tip", out var t) && t.ValueKind == JsonValueKind.Object ? CoachTipConverter.FromElement(t) : null;
    var also = root.TryGetProperty("also", out var a) && a.ValueKind == JsonValueKind.Array
      ? a.EnumerateArray().Select(CoachAsideConverter.FromElement).ToArray()
      : [];

    // Wire contract: Shared/respond-schema.ts (coachTryNext).
    var tryNext = root.TryGetProperty("tryNext", out var nx) ? TryNext.FromElement(nx) : null;
    // Only a JSON true sets this; a string "true", a number or a missing field all read as false.
    var celebrationPending = root.TryGetProperty("celebrationPending", out var cp) && cp.ValueKind == JsonValueKind.True;
    // Non-string entries and empty strings are dropped, so the list never holds an empty word.
    var saidInEnglish = root.TryGetProperty("saidInEnglish", out var s) && s.ValueKind == JsonValueKind.Array
      ? s.EnumerateArray().Where(v => v.ValueKind == JsonValueKind.String).Select(v => v.GetString() ?? "").Where(v => v.Length > 0).ToArray()
      : [];

    // Asides keep the response's order; an absent or non-array "also" gives an empty list.
    return new CoachResult(language, tip, also) {
      TryNext = tryNext,
      CelebrationPending = celebrationPending,
      SaidInEnglish = saidInEnglish,
    };
  }

  /// <summary>Pull every gap (a word the learner wrote in English) out of the tip and the asides, so the
  /// remaining set holds only the mistakes to work on.</summary>
  public (CoachResult Set, IReadOnlyList<GapWord> Gaps) SplittingGaps() {
    // Gaps keep wire order: the top tip's gap first, then the asides' gaps in their order.
    var gaps = new List<GapWord>();
    var asides = new List<CoachAside>();
    CoachTip tip = null;
    var top = Tip;
    if (top is not null) {
      if (top.Kind == CoachKind.Gap) {
        // Target is preferred when set, since a form-(a) tip carries its word there; otherwise
        // After holds the word to say.
        gaps.Add(new GapWord(top.Before, top.Target ?? top.After));
      } else {
        tip = top;
      }
    }
    foreach (var aside in Also) {
      if (aside.Kind == CoachKind.Gap) {
        gaps.Add(new GapWord(aside.Before, aside.Target ?? aside.After));
      } else {
        asides.Add(aside);
      }
    }
    // With no gaps the very same instance comes back, so callers can compare by reference to see
    // that nothing was split.
    if (gaps.Count == 0) {
      return (this, gaps);
    }
    // The top tip was a gap: promote the first remaining aside into the tip slot, so the line keeps its
    // correction instead of losing it to the gap split.
    if (tip is null && asides.Count > 0) {
      // Promoting drops nothing but alternatives (an aside has none) and turns a null headline or
      // explanation into "".
      tip = CoachTip.Promoting(asides[0]);
      asides.RemoveAt(0);
    }
    // The copy keeps Language, TryNext, SaidInEnglish and CelebrationPending; only the tip and
    // asides change, and the tip may be null when every item was a gap.
    return (this with {
      Tip = tip,
      Also = asides,
    }, gaps);
  }
}
