// Part of the stand-in for the NorneVik service (see Program.cs): scores, skills, habits and the
// learning pages, built from the user's stored takes and coached texts with the plain rules of
// Rules.cs (no grading model can be had here).
using System.Text.RegularExpressions;

namespace ServiceStub;

public static class Learning
{
    static DateTime NowUtc => DateTime.UtcNow;
    static string Iso(DateTime d) => d.ToString("o");
    static int Clamp(double v) => (int)Math.Round(Math.Clamp(v, 0, 100));
    static int? Mean(IEnumerable<int?> values) => values.Where(v => v.HasValue).Select(v => v!.Value).ToArray() is { Length: > 0 } a ? (int)Math.Round(a.Average()) : null;

    // ---- Scores: each scored take graded by plain measures of its text and pace ----

    sealed record Graded(ScoreRow Row, int? Grammar, int? Vocabulary, int? Coherence, int? Fluency, int? Wpm)
    {
        public int? Overall => Mean([Grammar, Vocabulary, Coherence, Fluency]);
    }

    static Graded Grade(ScoreRow s)
    {
        var words = Rules.Words(s.Text);
        var n = Math.Max(1, words.Length);
        var found = Rules.Find(s.Text);
        double Slips(string kind) => 400.0 * found.Count(f => f.Rule.Kind == kind) / n;
        var perSentence = (double)n / Math.Max(1, Regex.Matches(s.Text, @"[^.!?]+").Count(m => m.Value.Trim().Length > 0));
        int? wpm = s.AudioMs > 0 ? (int)Math.Round((s.Words > 0 ? s.Words : n) * 60000.0 / s.AudioMs) : null;
        return new(s, Clamp(100 - Slips("grammar")),
            Clamp(40 + 60.0 * words.Distinct(StringComparer.OrdinalIgnoreCase).Count() / n - Slips("vocabulary")),
            Clamp(100 - 3 * Math.Abs(perSentence - 16) - Slips("phrasing")),
            wpm is { } w ? Clamp(w / 1.4) : null, wpm);
    }

    static string? Trend(IEnumerable<Graded> recent, IEnumerable<Graded> earlier, Func<Graded, int?> dim)
        => Mean(recent.Select(dim)) is { } a && Mean(earlier.Select(dim)) is { } b ? (a - b >= 3 ? "up" : a - b <= -3 ? "down" : "flat") : null;

    public static object Scores(User u)
    {
        var graded = u.Scores.Where(s => s.At >= NowUtc.AddDays(-30)).Select(Grade).ToList();
        var recent = graded.Where(g => g.Row.At >= NowUtc.AddDays(-7)).ToList();
        var earlier = graded.Except(recent).ToList();
        return new
        {
            language = "en",
            window = new
            {
                overall = Mean(graded.Select(g => g.Overall)), grammar = Mean(graded.Select(g => g.Grammar)),
                vocabulary = Mean(graded.Select(g => g.Vocabulary)), coherence = Mean(graded.Select(g => g.Coherence)),
                fluency = Mean(graded.Select(g => g.Fluency)), words = graded.Sum(g => g.Row.Words), dictations = graded.Count, early = graded.Count < 5,
            },
            trend = new
            {
                overall = Trend(recent, earlier, g => g.Overall), grammar = Trend(recent, earlier, g => g.Grammar),
                vocabulary = Trend(recent, earlier, g => g.Vocabulary), coherence = Trend(recent, earlier, g => g.Coherence),
                fluency = Trend(recent, earlier, g => g.Fluency),
            },
            series = graded.GroupBy(g => g.Row.Day).OrderBy(d => d.Key, StringComparer.Ordinal).Select(d => new
            {
                day = d.Key, overall = Mean(d.Select(g => g.Overall)), grammar = Mean(d.Select(g => g.Grammar)),
                vocabulary = Mean(d.Select(g => g.Vocabulary)), coherence = Mean(d.Select(g => g.Coherence)),
                fluency = Mean(d.Select(g => g.Fluency)), wpm = Mean(d.Select(g => g.Wpm)), words = d.Sum(g => g.Row.Words),
            }).ToArray(),
        };
    }

    // ---- Habits: one per rule the stored coached texts have slipped on ----

    sealed record Read(Coached C, List<Finding> F)
    {
        public int Misses(Rule r) => F.Count(f => f.Rule == r);
    }

    static List<Read> Reads(User u) => u.Coached.Where(c => c.Stored).OrderBy(c => c.At).Select(c => new Read(c, Rules.Find(c.Text))).ToList();
    static int CoachedWords(User u) => u.Coached.Where(c => c.Stored).Sum(c => c.Words);
    static int MissesBetween(List<Read> reads, Rule r, int fromDaysAgo, int toDaysAgo)
        => reads.Where(x => x.C.At >= NowUtc.AddDays(-fromDaysAgo) && x.C.At < NowUtc.AddDays(-toDaysAgo)).Sum(x => x.Misses(r));

    /// <summary>The SkillSummary of one rule, or null when it never slipped.</summary>
    static Dictionary<string, object?>? Summary(Rule r, List<Read> reads, int windowDays)
    {
        var missed = reads.Where(x => x.Misses(r) > 0).ToList();
        if (missed.Count == 0) return null;
        var window = reads.Where(x => x.C.At >= NowUtc.AddDays(-windowDays)).ToList();
        var last = missed[^1].C.At;
        var weeksClean = (int)((NowUtc - last).TotalDays / 7);
        var example = missed[^1].F.First(f => f.Rule == r);
        return new()
        {
            ["id"] = r.Id, ["kind"] = "pattern", ["key"] = r.Id, ["label"] = r.Label, ["shortLabel"] = r.Short,
            ["targetForm"] = example.After, ["beforeForm"] = example.Before,
            ["hitCount"] = reads.Count - missed.Count, ["missCount"] = missed.Sum(x => x.Misses(r)), ["lastEncounterAt"] = Iso(last),
            ["measurement"] = "rate", ["windowHits"] = window.Count(x => x.Misses(r) == 0), ["windowMisses"] = window.Sum(x => x.Misses(r)),
            ["streak"] = reads.AsEnumerable().Reverse().TakeWhile(x => x.Misses(r) == 0).Count(),
            ["points"] = window.GroupBy(x => x.C.Day).Select(d => new
            {
                day = d.Key, value = (double)d.Sum(x => x.Misses(r)) / d.Count(), hits = d.Count(x => x.Misses(r) == 0),
                misses = d.Sum(x => x.Misses(r)), words = d.Sum(x => x.C.Words),
            }).ToArray(),
            ["state"] = weeksClean >= 2 ? "fixed" : "working", ["stateSince"] = Iso(weeksClean >= 2 ? last : missed[0].C.At),
            ["weeksClean"] = weeksClean,
            ["apps"] = missed.GroupBy(x => x.C.App ?? "unknown").Select(g => new { appId = g.Key, misses = g.Sum(x => x.Misses(r)) }).ToArray(),
        };
    }

    public static object Skills(User u, int windowDays, int threshold)
    {
        var reads = Reads(u);
        var skills = CoachedWords(u) < threshold ? [] : Rules.All.Select(r => (r, s: Summary(r, reads, windowDays))).Where(x => x.s is not null).ToList();
        var total = Math.Max(1, skills.Sum(x => (int)x.s!["missCount"]!));
        var dimensions = skills.GroupBy(x => x.r.Kind).Select(g => new
        {
            dimension = g.Key, label = Rules.Title(g.Key),
            categories = g.Select(x => new { skill = x.s, description = x.r.Explanation, weight = (double)(int)x.s!["missCount"]! / total, items = Array.Empty<object>(), oneOffs = Array.Empty<object>() }).ToArray(),
        }).ToArray();
        return new { windowDays, dimensions, categoryCount = skills.Count, itemCount = 0, oneOffCount = 0 };
    }

    public static Dictionary<string, object?>? SkillDetail(User u, string id)
    {
        var reads = Reads(u);
        if (Rules.All.FirstOrDefault(r => r.Id == id) is not { } rule || Summary(rule, reads, 90) is not { } detail) return null;
        detail["examples"] = reads.SelectMany(x => x.F.Where(f => f.Rule == rule).Select(f => new { before = f.Before, after = f.After, headline = rule.Headline, explanation = rule.Explanation, day = x.C.Day }))
            .TakeLast(10).Reverse().ToArray();
        detail["clusters"] = Array.Empty<object>();
        detail["clustersPending"] = false;
        detail["rule"] = rule.Explanation;
        var monday = NowUtc.Date.AddDays(-(((int)NowUtc.DayOfWeek + 6) % 7));
        detail["weeks"] = Enumerable.Range(0, 8).Reverse().Select(i =>
        {
            var week = reads.Where(x => x.C.At >= monday.AddDays(-7 * i) && x.C.At < monday.AddDays(7 - 7 * i)).ToList();
            var words = week.Sum(x => x.C.Words);
            var misses = week.Sum(x => x.Misses(rule));
            return new { week = monday.AddDays(-7 * i).ToString("yyyy-MM-dd"), coachedWords = words, misses, wildHits = week.Count(x => x.Misses(rule) == 0), rate = words > 0 ? 100.0 * misses / words : (double?)null, counting = words > 0 };
        }).ToArray();
        return detail;
    }

    public static object Sidebar(User u, int threshold)
    {
        var coached = CoachedWords(u);
        var reads = Reads(u);
        var habits = coached < threshold ? [] : Rules.All.Select(r => (r, s: Summary(r, reads, 90))).Where(x => x.s is not null).ToList();
        return new
        {
            belowThreshold = coached < threshold, coachedWords = coached,
            workingOn = habits.Where(x => (string)x.s!["state"]! == "working").Select(x => new
            { id = x.r.Id, category = x.r.Kind, label = x.r.Label, shortLabel = x.r.Short, thisWeek = MissesBetween(reads, x.r, 7, 0), lastWeek = MissesBetween(reads, x.r, 14, 7) }).ToArray(),
            @fixed = habits.Where(x => (string)x.s!["state"]! == "fixed").Select(x => new
            { id = x.r.Id, category = x.r.Kind, label = x.r.Label, shortLabel = x.r.Short, weeksClean = (int)x.s!["weeksClean"]!, since = x.s["lastEncounterAt"] }).ToArray(),
        };
    }

    public static object Overview(User u, int threshold)
    {
        var coached = CoachedWords(u);
        if (coached < threshold) return new { belowThreshold = true, coachedWords = coached, insights = Array.Empty<object>() };
        var reads = Reads(u);
        var days = Enumerable.Range(0, 14).Reverse().Select(i => NowUtc.Date.AddDays(-i).ToString("yyyy-MM-dd")).ToArray();
        var weekWords = u.Takes.Where(t => t.At >= NowUtc.AddDays(-7)).Sum(t => t.Words);
        var weekSlips = reads.Where(x => x.C.At >= NowUtc.AddDays(-7)).Sum(x => x.F.Count);
        var insights = new List<object>
        {
            new { id = "this-week", shape = "sentence", template = "You dictated {words} words this week and the coach found {slips} slips.",
                text = $"You dictated {weekWords} words this week and the coach found {weekSlips} slips.", parts = new { words = weekWords, slips = weekSlips } },
            new { id = "streak-calendar", shape = "series", keys = new[] { "words", "wins" }, points = days.Select(d => new
            { x = d, values = new Dictionary<string, double?> { ["words"] = u.Takes.Where(t => t.Day == d).Sum(t => t.Words), ["wins"] = reads.Count(x => x.C.Day == d && x.F.Count == 0) } }) },
            new { id = "speed-and-slips", shape = "series", keys = new[] { "wpm", "slips" }, points = days.Select(d =>
            {
                var takes = u.Takes.Where(t => t.Day == d).ToList();
                var seconds = takes.Sum(t => t.Seconds);
                return new { x = d, values = new Dictionary<string, double?> { ["wpm"] = seconds > 0 ? Math.Round(takes.Sum(t => t.Words) * 60 / seconds) : null, ["slips"] = reads.Where(x => x.C.Day == d).Sum(x => x.F.Count) } };
            }) },
        };
        if (Rules.All.Select(r => (r, week: MissesBetween(reads, r, 7, 0))).Where(x => x.week > 0).OrderByDescending(x => x.week).FirstOrDefault() is { r: not null } top)
            insights.Add(new { id = "one-thing", shape = "list", rows = new[] { new { id = top.r.Id, label = top.r.Label, value = top.week, group = top.r.Kind, detail = new { lastWeek = MissesBetween(reads, top.r, 14, 7) } } } });
        var fixedRows = Rules.All.Select(r => (r, s: Summary(r, reads, 90))).Where(x => x.s is not null && (string)x.s["state"]! == "fixed")
            .Select(x => new { id = x.r.Id, label = x.r.Label, value = (int)x.s!["weeksClean"]!, group = x.r.Kind }).ToArray();
        if (fixedRows.Length > 0) insights.Add(new { id = "you-fixed-it", shape = "list", rows = fixedRows });
        if (u.Scores.Select(Grade).Where(g => g.Overall is not null).MaxBy(g => g.Overall) is { } best)
            insights.Add(new { id = "best-sentence", shape = "stat", value = best.Overall!.Value, unit = "score", @ref = best.Row.Id });
        return new { belowThreshold = false, coachedWords = coached, insights };
    }

    public static object Findings(User u, int windowDays)
    {
        var reads = Reads(u);
        var now = reads.Where(x => x.C.At >= NowUtc.AddDays(-windowDays)).ToList();
        var before = reads.Where(x => x.C.At >= NowUtc.AddDays(-2 * windowDays) && x.C.At < NowUtc.AddDays(-windowDays)).ToList();
        var categories = Rules.All.Select(r => (r, count: now.Sum(x => x.Misses(r)), previous: before.Sum(x => x.Misses(r)))).Where(x => x.count + x.previous > 0).ToList();
        return new
        {
            windowDays, count = categories.Sum(x => x.count), dictationsCoached = now.Count,
            dimensions = categories.GroupBy(x => x.r.Kind).Select(g => new
            {
                dimension = g.Key, count = g.Sum(x => x.count), previousCount = g.Sum(x => x.previous),
                categories = g.Select(x => new
                {
                    slug = x.r.Id, label = x.r.Label, description = x.r.Explanation, x.count, previousCount = x.previous,
                    examples = now.SelectMany(c => c.F.Where(f => f.Rule == x.r).Select(f => new { before = f.Before, after = f.After, headline = x.r.Headline, explanation = x.r.Explanation, day = c.C.Day })).TakeLast(3).ToArray(),
                }).ToArray(),
            }).ToArray(),
        };
    }
}
