/*
 * Builds the detail page for one habit id from the detail that CoachData.Shared holds for it, and
 * passes Build to FrameKit.RebuildOn together with the CoachData, LearningSidebar and HistoryStore
 * shared stores. Build shows a placeholder headed by the sidebar's label until a detail with a
 * summary exists, and otherwise calls Fill. Fill lays out a header line and a two-column grid. The
 * left column holds a badge, the rule, weekly bars, said examples and clusters. The right column
 * holds either a watching note or the conditions to become Fixed, followed by app hotspots. The
 * static helpers each return one control or string; SaidRow also reads HistoryStore to put an
 * example back into the sentence it came from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;
using static NorneVik.Ui.FrameKit;
namespace NorneVik.Ui;

/// <summary>One habit's detail page: what it is, the rule behind it, how the weeks
/// have gone, where it was said, what is inside it, the conditions it has to clear
/// before it becomes a Fixed habit, and its main hotspots. Design: 848pt.</summary>
public sealed class HabitPage : UserControl
{
    /// <summary>
    /// Key for every lookup on this page: the detail in CoachData, the sidebar's lists, and nothing
    /// else.
    /// </summary>
    private readonly string _habitId;

    public HabitPage(string habitId)
    {
        _habitId = habitId;
        Build();
        // Build reads only the shared stores and _habitId and replaces Content whole, so it can be
        // handed over to run again without leftover state.
        FrameKit.RebuildOn(this, Build, CoachData.Shared, LearningSidebar.Shared, HistoryStore.Shared);
        // The load is requested on every attach, not once in the constructor; Build itself never
        // loads anything and only reads what Details already holds.
        AttachedToVisualTree += (_, _) => CoachData.Shared.LoadDetailAsync(_habitId);
    }

    private void Build()
    {
        var column = new StackPanel();
        // A detail that exists but has no Summary counts as not loaded, since Fill dereferences
        // Summary.
        if (CoachData.Shared.Details.TryGetValue(_habitId, out var detail) && detail.Summary != null)
            Fill(column, detail);
        else
        {
            // The sidebar already knows the label, so the header never shows the raw id.
            column.Children.Add(PageKit.PageHeader(SidebarLabel() ?? L.T("frame.habit.fallbackTitle"), null));
            column.Children.Add(PageKit.Empty(PageKit.LoadingOrSignedOut));
        }
        Content = PageKit.Page(column, 848);
    }

    /// <summary>The label as the sidebar spells it, for when the detail has not loaded.</summary>
    private string SidebarLabel()
    {
        var payload = LearningSidebar.Shared.Payload;
        // WorkingOn is searched before FixedHabits; a habit in neither yields null, and the caller
        // then falls back to the generic title.
        return payload.WorkingOn.FirstOrDefault(h => h.Id == _habitId)?.Label
            ?? payload.FixedHabits.FirstOrDefault(h => h.Id == _habitId)?.Label;
    }

    /// <summary>The habits-page dimension a habit belongs to, for the "Focus on ·" line
    /// — null when the habit is open-ended or not yet in the cached tree.</summary>
    private static string DimensionOf(SkillSummary skill)
    {
        var skills = CoachData.Shared.Skills;
        // A null Skills tree gives null; otherwise the first dimension with any category whose
        // skill id matches wins.
        return skills?.Dimensions.FirstOrDefault(
            d => d.Categories.Any(c => c.Skill.Id == skill.Id))?.Label;
    }

    private static void Fill(StackPanel column, SkillDetailPayload detail)
    {
        var skill = detail.Summary!;
        // State is compared as a plain string; "fixed" also decides the badge and what the right
        // column shows.
        var isFixed = skill.State == "fixed";

        column.Children.Add(PageKit.PageHeader(skill.Label, HeaderLine(skill)));

        // ── left column ─────────────────────────────────────────────────────
        var left = new StackPanel();
        var badge = Badge(skill, detail);
        if (badge != null) left.Children.Add(badge);
        // Without a rule, a 14pt spacer stands in so the gap under the badge matches the rule's
        // bottom spacing.
        if (detail.Rule is { } rule)
            left.Children.Add(PageKit.Spaced(PageKit.Serif(rule, 24), top: 8, bottom: 14));
        else
            left.Children.Add(new Border { Height = 14 });

        if (detail.Weeks is { Count: > 0 } weeks)
            left.Children.Add(HabitPanel(L.T("habit.chart.title"), L.T("habit.chart.aside"), WeekBars(weeks)));

        if (detail.Examples.Count > 0)
        {
            var rows = new StackPanel();
            var shown = 0;
            // At most six examples are shown. Because `shown++ > 0` is false only for the first
            // row, hairlines go between rows and never above the first; three examples get two
            // hairlines.
            foreach (var e in detail.Examples.Take(6))
            {
                if (shown++ > 0) rows.Children.Add(PanelHairline());
                rows.Children.Add(SaidRow(e));
            }
            // The privacy note always closes the examples panel, after the last row.
            rows.Children.Add(PageKit.Spaced(PageKit.GlyphRow(
                PageKit.Spaced(Icons.Glyph("\uE72E", 9, Frame.Muted), top: 2),
                PageKit.Text(L.T("win.habit.said.privacy"), 11.5, Frame.Muted), 6), top: 8));
            left.Children.Add(HabitPanel(L.T("habit.said.title"), L.T("win.habit.said.aside"), rows));
        }

        if (Clusters(detail) is { } clusters)
            left.Children.Add(clusters);

        // ── right column ────────────────────────────────────────────────────
        var right = new StackPanel();
        // A fixed habit shows the watching note even when it still carries conditions; a habit
        // that is not fixed and has no conditions gets no panel here at all.
        if (isFixed)
            right.Children.Add(HabitPanel(L.T("habit.watching.title"), null,
                PageKit.Text(L.T("habit.watching.detail"), 12.5, Frame.Text2)));
        else if (skill.Conditions is { Count: > 0 } conditions)
            right.Children.Add(HabitPanel(L.T("habit.toFixed.title"), null, ToFixed(conditions)));

        if (skill.Apps is { Count: > 0 } apps)
        {
            var appsBox = new StackPanel();
            var shown = 0;
            // Only the first five apps are listed, in the order the summary gives them, each with
            // its miss count right-aligned.
            foreach (var a in apps.Take(5))
            {
                if (shown++ > 0) appsBox.Children.Add(PanelHairline());
                appsBox.Children.Add(new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(0, 6),
                    Children =
                    {
                        PageKit.Text(AppIds.DisplayName(a.AppId), 13, Frame.Ink, FontWeight.Medium, false),
                        PageKit.Column(new TextBlock
                        {
                            Text = L.T("habit.where.slips %lld", a.Misses),
                            FontSize = 13, Foreground = PageKit.Grey5F, Margin = new Thickness(6, 0, 0, 0),
                        }, 1),
                    },
                });
            }
            right.Children.Add(HabitPanel(L.T("habit.where.title"), null, appsBox));
        }

        // ── assemble ────────────────────────────────────────────────────────
        column.Children.Add(new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,18,290"),
            Children = { PageKit.Column(left, 0), PageKit.Column(right, 2) },
        });
    }

    /// <summary>The habit's own line: which dimension it serves and when its state
    /// was set, when the summary carries one.</summary>
    private static string? HeaderLine(SkillSummary skill)
    {
        // Parts are joined with " · ", so a dimension and a date become one line, and either can
        // be missing on its own.
        var parts = new List<string>();
        if (DimensionOf(skill) is { } dimension)
            parts.Add(dimension);
        // The date appears only for the "fixed" and "working" states; any other state drops it
        // even when StateSince is set.
        if (skill.StateSince is { } since)
        {
            if (skill.State == "fixed")
                parts.Add(L.T("habit.header.fixed %@", CoachDays.ShortDay(since)));
            else if (skill.State == "working")
                parts.Add(L.T("habit.header.working %@", CoachDays.ShortDay(since)));
        }
        // When there are no parts, null is passed as the header's second line.
        return parts.Count > 0 ? string.Join(" · ", parts) : null;
    }

    private static Control? Badge(SkillSummary skill, SkillDetailPayload detail)
    {
        string text;
        // A fixed habit's badge shows its clean weeks, with a missing count shown as 0.
        if (skill.State == "fixed")
            text = L.T("habit.badge.fixed %lld", skill.WeeksClean ?? 0);
        else if (detail.Weeks is { Count: > 0 } weeks)
        {
            // The last week is the current one and the one before it is the comparison; with a
            // single week the comparison is 0.
            var this_ = weeks[^1].Misses;
            var last = weeks.Count > 1 ? weeks[^2].Misses : 0;
            // The trend wording is used only when last week had misses and the count changed.
            // Misses of 4 then 2 give the trend with 2 and 4; 0 then 3, or 2 then 2, give just
            // this week's count.
            text = last == 0 || last == this_ ? L.T("habit.badge.thisWeek %lld", this_) : L.T("habit.badge.trend %lld %lld", this_, last);
        }
        else return null;
        return new Border
        {
            Background = PageKit.Alpha(0xFFFFFF, 0.7), CornerRadius = new CornerRadius(5),
            Padding = new Thickness(8, 3), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = text.ToUpper(L.Culture), FontSize = 11.5, FontWeight = FontWeight.SemiBold, LetterSpacing = 0.6,
                Foreground = skill.State == "fixed" ? Frame.Accent : Frame.Bark, TextWrapping = TextWrapping.Wrap,
            },
        };
    }

    /// <summary>What the habit holds inside: its clusters with their share of the
    /// examples, or a pending note while they are still being grouped.</summary>
    private static Control? Clusters(SkillDetailPayload detail)
    {
        // There is no panel when there are no clusters and none are pending. A pending state with
        // no clusters yet shows only the note.
        if (detail.Clusters.Count == 0 && !detail.ClustersPending) return null;
        // Each row shows its own example count out of the sum across all clusters, for example 3
        // of 12; Math.Max keeps that sum at least 1.
        var total = Math.Max(1, detail.Clusters.Sum(c => c.Examples.Count));
        var rows = new StackPanel();
        // The pending note shows only while no clusters exist; clusters that are present are
        // listed even if grouping is still marked pending.
        if (detail.Clusters.Count == 0)
            rows.Children.Add(PageKit.Text(L.T("habit.inside.pending"), 12.5, Frame.Muted));

        var shown = 0;
        foreach (var cluster in detail.Clusters)
        {
            if (shown++ > 0) rows.Children.Add(PanelHairline());
            var label = PageKit.Text(cluster.Label, 13, Frame.Ink, FontWeight.Medium);
            ToolTip.SetTip(label, cluster.Rule);    // the cluster's `rule` surfaces only here
            rows.Children.Add(new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                Margin = new Thickness(0, 6),
                Children =
                {
                    label,
                    PageKit.Column(new TextBlock
                    {
                        Text = L.T("habit.inside.count %lld %lld", cluster.Examples.Count, total),
                        FontSize = 13,
                        Foreground = PageKit.Grey5F, Margin = new Thickness(8, 0, 0, 0),
                    }, 1),
                },
             });
        }
        return HabitPanel(L.T("habit.inside.title"), L.T("habit.inside.aside"), rows);
    }

    /// <summary>A page panel: bold title with quiet aside above, panel-elevated sheet below.
    /// The panel carries its own subtle shadow so stacked panels lift off the grouped
    /// background without hairlines.</summary>
    private static Control HabitPanel(string title, string? aside, Control content)
    {
        // Title and aside share one trimmed TextBlock, so a long aside is cut with an ellipsis
        // before the title is.
        var label = new TextBlock { TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 0, 0, 8) };
        var inlines = label.Inlines!;
        inlines.Add(new Run(title) { FontSize = 13, FontWeight = FontWeight.SemiBold, Foreground = Frame.Ink });
        if (aside != null)
            inlines.Add(new Run("   " + aside) { FontSize = 12, Foreground = PageKit.Grey5F });
        return new Border
        {
            Background = PageKit.PanelFill, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 14), Margin = new Thickness(0, 0, 0, 12),
            BoxShadow = BoxShadows.Parse("0 1 1 0 #0D000000"),
            Child = new StackPanel { Children = { label, content } },
        };
    }

    private static Control PanelHairline() => new Border { Height = 1, Background = Frame.Soft };

    /// <summary>Rate per week as bar columns above a baseline, the current — still
    /// counting — week accented. Bars grow from the bottom edge with a 3pt floor so
    /// every week still reads as a bar.</summary>
    private static Control WeekBars(IReadOnlyList<HabitWeek> weeks)
    {
        // Missing rates count as 0, and the 0.1 floor keeps the divisor above zero when every rate
        // is 0.
        double maxRate = Math.Max(weeks.Select(w => w.Rate ?? 0.0).DefaultIfEmpty(0).Max(), 0.1);
        var bars = new Grid { Height = 96 };
        var labels = new Grid();
        for (var i = 0; i < weeks.Count; i++)
        {
            bars.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            labels.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
            var week = weeks[i];
            // The last entry is taken as the current week: it gets the accent fill and the "this
            // week" label instead of a date. Other weeks are drawn at 0.55 opacity unless they are
            // marked Counting.
            bool current = i == weeks.Count - 1;
            bars.Children.Add(PageKit.Column(new StackPanel
            {
                Spacing = 3, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Bottom, Margin = new Thickness(3, 0),
                Children =
                {
                    new TextBlock
                    {
                        // A week with no rate shows a dash above a 3pt bar.
                        Text = week.Rate is double r ? r.ToString("#,0.#", L.Culture) : "–",
                        FontSize = 10, Foreground = PageKit.Grey5F, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    },
                    new Border
                    {
                        Height = Math.Max(3, 74 * (week.Rate ?? 0) / maxRate),
                        CornerRadius = new CornerRadius(3, 3, 0, 0),
                        Background = current ? Frame.Accent : PageKit.ChartFill,
                        Opacity = week.Counting || current ? 1 : 0.55,
                    },
                },
            }, i));
            labels.Children.Add(PageKit.Column(new TextBlock
            {
                Text = current ? L.T("habit.chart.thisWeek") : CoachDays.ShortDay(week.Week),
                FontSize = 10, Foreground = Frame.Faint, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            }, i));
        }
        return new StackPanel
        {
            Spacing = 4,
            Children =
            {
                bars,
                new Border { Height = 1, Background = Frame.Soft },
                labels,
            },
        };
    }

    /// <summary>One said sentence — the old wrong, struck through and bark, then the fix
    /// in accent — with app · when on the right. The surrounding sentence is the History
    /// entry whose tip or asides hold the same pair, so the pair is rebuilt around its
    /// own strike. The struck span is found by its stored text, and only when no entry
    /// holds the sentence does the bare pair stand as written.</summary>
    private static Control SaidRow(FindingExample example)
    {
        // Only entries that have a Tip are considered. An entry matches when the tip itself holds
        // the same Before/After pair or any of its Also items does, and the first matching entry
        // in Entries order is used.
        var entry = HistoryStore.Shared.Entries.FirstOrDefault(e =>
            e.Tip is {} t && (t.Before == example.Before && t.After == example.After
                || e.Also.Any(a => a.Before == example.Before && a.After == example.After)));

        var line = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Foreground = Frame.Ink };
        var struck = new Run(example.Before) { TextDecorations = TextDecorations.Strikethrough, Foreground = Frame.Bark };
        var fixedRun = new Run(" " + example.After) { Foreground = Frame.Accent, FontWeight = FontWeight.SemiBold };
        // RawText is preferred over Text when the entry carries both.
        var said = entry?.RawText ?? entry?.Text;
        // This finds the first case-insensitive occurrence of Before; there is no entry, no text
        // or no occurrence, it is -1.
        var at = said?.IndexOf(example.Before, StringComparison.OrdinalIgnoreCase) ?? -1;
        if (said is not null && at >= 0)
        {
            line.Inlines!.Add(new Run(said[..at]));
            line.Inlines.Add(struck);
            line.Inlines.Add(fixedRun);
            line.Inlines.Add(new Run(said[(at + example.Before.Length)..]));
        }
        else
        {
            // With no matching sentence, the pair stands alone: the struck old text, then the fix.
            line.Inlines!.Add(struck);
            line.Inlines.Add(fixedRun);
        }

        // The day always shows; the app name is added only when a matching entry names one.
        var when = CoachDays.ShortDay(example.Day, true);
        if (entry?.AppId is { } bundle) when += " · " + AppIds.DisplayName(bundle);
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 8),
            Children =
            {
                line,
                PageKit.Column(new TextBlock
                {
                    Text = when, FontSize = 11, Foreground = Frame.Faint,
                    Margin = new Thickness(14, 2, 0, 0), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                }, 1),
            },
        };
    }

    private static Control ToFixed(IReadOnlyList<HabitCondition> conditions)
    {
        // The meter shows the fraction of conditions met, so 2 of 3 gives about 0.67. Math.Max
        // guards an empty list, which Fill never passes.
        var met = conditions.Count(c => c.Met);
        var stack = new StackPanel
        {
            Spacing = 6,
            Children =
            {
                PageKit.Spaced(FrameKit.Meter((double)met / Math.Max(1, conditions.Count), 6), 0, 4, 0, 4),
            },
        };
        foreach (var condition in conditions)
        {
            var row = new TextBlock { FontSize = 12.5, Foreground = Frame.Text2, TextWrapping = TextWrapping.Wrap };
            row.Inlines!.Add(new Run(ConditionTitle(condition)));
            if (Progress(condition) is { } progress)
                row.Inlines.Add(new Run(" · " + progress) { FontSize = 11.5, Foreground = Frame.Muted });
            // Each condition row gets a check dot set by Met, a title, and its current value while
            // it is unmet.
            stack.Children.Add(PageKit.GlyphRow(PageKit.CheckDot(condition.Met), row, 8));
        }
        stack.Children.Add(PageKit.Spaced(PageKit.Text(L.T("habit.toFixed.meaning"), 11.5, Frame.Muted), top: 4));
        return stack;
    }

    /// <summary>
    /// Unknown ids fall through and show the raw id. The "recent" and "wild" thresholds are cast to
    /// long, which drops any fraction.
    /// </summary>
    private static string ConditionTitle(HabitCondition c) => c.Id switch
    {
        "rate" => L.T("habit.condition.rate %@", c.Threshold.ToString("#,0.#", L.Culture)),
        "recent" => L.T("habit.condition.recent %lld", (long)c.Threshold),
        "wild" => L.T("habit.condition.wild %lld", (long)c.Threshold),
        _ => c.Id,
    };

    /// <summary>The current value beside a condition not yet met — null once it is met
    /// or when it carries no value.</summary>
    private static string? Progress(HabitCondition c)
    {
        // A condition that is met, has no Value, or has an id outside the three known ones gets no
        // progress text.
        if (c.Met || c.Value is not { } value) return null;
        return c.Id switch
        {
            "rate" => L.T("habit.condition.rate.now %@", value.ToString("#,0.#", L.Culture)),
            "recent" => L.T("habit.condition.recent.now %lld", (long)value),
            "wild" => L.T("habit.condition.wild.now %lld", (long)value),
            _ => null,
        };
    }
}
