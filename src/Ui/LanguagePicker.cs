/*
 * Builds the controls of a preferences window with Avalonia: LanguagePicker reads and rewrites
 * Settings.Shared.PreferredLanguages, and Widgets supplies the cards, headers, rows, buttons and
 * page scaffold that other views assemble. Every builder returns newly created controls and keeps
 * no state of its own; behaviour arrives through the callbacks passed in. Both language builders
 * capture the list as it stood when they ran, so after they write a new list and call onChanged,
 * the controls already on screen still show the old list until they are built again.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorneVik.Ui
{
    /// <summary>
    /// The preferred-language picker.
    ///
    /// The list is an ORDERED set, so it is shown as removable chips,
    /// numbered in their order.
    /// </summary>
    public static class LanguagePicker
    {
        /// The "Add a language" combo — the languages not chosen yet.
        public static Control AddMenu(Action onChanged)
        {
            // A snapshot taken at build time; the combo's handler below appends to this captured
            // list rather than reading the setting again.
            var chosen = Settings.Shared.PreferredLanguages;
            // The candidates keep the order of DictationLanguage.All, minus every code already
            // chosen, so this array's indices line up with the combo's item indices.
            var remaining = DictationLanguage.All.Where(l => !chosen.Contains(l.Code)).ToArray();
            // The list is capped at three: with codes a, b, c already chosen the combo is disabled
            // and its placeholder shows the limit message instead of the add prompt.
            bool full = chosen.Count >= 3;

            // Items are display names only, so the selected index is the sole link back to a
            // language code in remaining.
            var combo = new ComboBox
            {
                PlaceholderText = full ? L.T("language.add.limit %lld", 3) : L.T("language.add"),
                ItemsSource = remaining.Select(l => l.Name).ToArray(),
                IsEnabled = !full && remaining.Length > 0,
                MinWidth = 150,
            };
            // The handler runs on any change of selection, including one that clears it.
            combo.SelectionChanged += (_, _a) =>
            {
                // SelectedIndex is -1 when nothing is selected, so both bounds are checked before
                // indexing into remaining.
                if (combo.SelectedIndex < 0 || combo.SelectedIndex >= remaining.Length) return;
                // The new code goes to the end, so it takes the next number: chosen [a, b] plus c
                // gives [a, b, c], shown with c numbered 3.
                Settings.Shared.PreferredLanguages =
                    chosen.Append(remaining[combo.SelectedIndex].Code).ToArray();
                // Called only after the setting is written, so a caller that rebuilds sees the new
                // list.
                onChanged();
            };
            return combo;
        }

        /// The chosen languages, in order, each with a remove control.
        public static Control Chips(Action onChanged)
        {
            // Read once; each chip's number and name come from this snapshot.
            var chosen = Settings.Shared.PreferredLanguages;
            var flow = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };

            for (int i = 0; i < chosen.Count; i++)
            {
                // Each iteration gets its own code variable, so every remove handler deletes its
                // own language.
                var code = chosen[i];
                var remove = new TextBlock
                {
                    Text = "⊗", FontSize = 11, Foreground = Palette.Tertiary,
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = new Cursor(StandardCursorType.Hand),
                };
                // The glyph alone has no readable meaning, so assistive technology is given a name
                // that includes the language.
                AutomationProperties.SetName(remove, L.T("language.remove %@",DictationLanguage.NameFor(code)));
                // Unlike the add path, removal reads the current setting again and filters every
                // entry equal to code, keeping the others in order: [a, b, c] minus b gives [a,
                // c], and c becomes number 2 once rebuilt.
                remove.PointerPressed += (_, e) =>
                {
                    Settings.Shared.PreferredLanguages =
                        Settings.Shared.PreferredLanguages.Where(c => c != code).ToArray();
                    onChanged();
                    // Marking the press handled stops it from bubbling on to the chip's border or
                    // any clickable ancestor.
                    e.Handled = true;
                };

                flow.Children.Add(new Border
                {
                    Padding = new Thickness(8, 5), CornerRadius = new CornerRadius(12),
                    Background = new SolidColorBrush(Palette.Ink.Color, 0.06),
                    Child = new StackPanel
                    {
                        Orientation = Orientation.Horizontal, Spacing = 5,
                        Children =
                        {
                            new TextBlock
                            {
                                // Numbers are one-based and fixed when the chip is built, from the
                                // loop index at that moment.
                                Text = (i + 1).ToString(), FontSize = 10,
                                FontWeight = FontWeight.SemiBold, Foreground = Palette.Secondary,
                                VerticalAlignment = VerticalAlignment.Center,
                            },
                            new TextBlock
                            {
                                Text = DictationLanguage.NameFor(code), FontSize = 12,
                                Foreground = Palette.Ink, VerticalAlignment = VerticalAlignment.Center,
                            },
                            remove,
                        },
                    },
                });
            }
            // An empty list yields an empty wrap panel with no placeholder.
            return flow;
        }
    }

    /// <summary>Building blocks shared by the preferences window.</summary>
    public static class Widgets
    {
        /// A neutral surface card — the container a preferences section
        /// sits in.
        public static Border Card(Control content, double padding = 12) => new()
        {
            Padding = new Thickness(padding),
            CornerRadius = new CornerRadius(8),
            Background = Palette.Surface,
            BorderBrush = Palette.Hairline,
            BorderThickness = new Thickness(1),
            Child = content,
        };

        /// The small label above a group, with an optional subtitle.
        public static Control SectionHeader(string title, string subtitle = null)
        {
            // Title first, then the subtitle below it.
            var panel = new StackPanel { Spacing = 6 };
            panel.Children.Add(new TextBlock {
                Text = title, FontSize = 13, FontWeight = FontWeight.Medium,
                Foreground = Palette.Ink,
            });
            // A null or empty subtitle adds no second line, so no blank gap appears.
            if (!string.IsNullOrEmpty(subtitle))
            {
                panel.Children.Add(new TextBlock {
                    Text = subtitle, FontSize = 12, Foreground = Palette.Secondary,
                    TextWrapping = TextWrapping.Wrap,
                });
            }
            return panel;
        }

        /// A page's <c>h1</c>. One face, one size, everywhere, so every
        /// preferences tab reads as the same window.
        public static TextBlock PageTitle(string text) => new()
        {
            Text = text,
            FontFamily = Style.Serif,
            FontSize = Style.PageTitleSize,
            FontWeight = FontWeight.Medium,
            Foreground = Palette.Ink,
        };

        /// The title row of a titled section: the section name on the
        /// left, its link on the right when enabled.
        public static Control SectionTitle(string title, string linkText,
                                           Action onLink, bool linkEnabled)
        {
            // The star column takes all spare width, which pushes the Auto column holding the link
            // to the right edge.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(new TextBlock
            {
                Text = title, FontSize = 13, FontWeight = FontWeight.Medium,
                Foreground = Palette.Ink,
                [Grid.ColumnProperty] = 0,
            });
            // When disabled the link is not built at all, so linkText and onLink are ignored
            // rather than shown greyed.
            if (linkEnabled)
            {
                var link = Link(linkText, onLink);
                // Link returns a plain Control, so the column is set through the attached-property
                // indexer.
                link[Grid.ColumnProperty] = 1;
                grid.Children.Add(link);
            }
            return grid;
        }

        /// A hairline rule, optionally inset from the left.
        public static Control Divider(double leftInset = 0) => new Border
        {
            Height = 1, Background = Palette.Hairline,
            Margin = new Thickness(leftInset, 0, 0, 0),
        };

        /// <summary>
        /// Body text at 13 pt that wraps to the available width.
        /// </summary>
        public static TextBlock Body(string text) => new()
        {
            Text = text, FontSize = 13, Foreground = Palette.Ink,
            TextWrapping = TextWrapping.Wrap,
        };

        /// <summary>
        /// The smaller secondary-colour line that ShortcutChips, Toggle and ChoiceRows also use for
        /// their secondary text.
        /// </summary>
        public static TextBlock Caption(string text) => new()
        {
            Text = text, FontSize = 12, Foreground = Palette.Secondary,
            TextWrapping = TextWrapping.Wrap,
        };

        /// A keyboard shortcut drawn as a chip, optionally emphasized.
        public static Control ShortcutChip(string text, bool emphasized = false) =>
            new Border
            {
                Padding = new Thickness(8, 3), CornerRadius = new CornerRadius(5),
                Background = emphasized ?
                    new SolidColorBrush(Palette.Primary.Color, 0.16) : Palette.Hairline,
                Child = new TextBlock
                {
                    Text = text, FontSize = 12, FontWeight = FontWeight.Medium,
                    Foreground = emphasized ? Palette.Primary : Palette.Ink,
                },
            };

        /// A whole binding: its alternates joined by "or"; an unbound one
        /// is shown as a dash, never as an arbitrary key.
        public static Control ShortcutChips(IReadOnlyList<Shortcut> shortcuts, bool emphasized = false)
        {
            // Chips and their separators sit in one horizontal row that does not wrap.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            for (int i = 0; i < shortcuts.Count; i++)
            {
                // A separator comes before every chip but the first: three shortcuts give chip,
                // or, chip, or, chip, five children in all.
                if (i > 0) row.Children.Add(Caption(L.T("shortcuts.chips.or")));
                row.Children.Add(ShortcutChip(shortcuts[i].DisplayString, emphasized));
            }
            // The dash chip ignores emphasized and always takes the plain style.
            if (shortcuts.Count == 0) row.Children.Add(ShortcutChip("—"));
            return row;
        }

        /// Body copy split around a binding: the lead text, the chips as an
        /// inline container on the text baseline, then the tail text.
        public static Control Sentence(string lead, IReadOnlyList<Shortcut> shortcuts,
                                       bool emphasized, string tail)
        {
            // The chips are built first so they can be placed inside the text as one inline
            // element.
            var chip = ShortcutChips(shortcuts, emphasized);
            // Horizontal space is added only on a side that has text: lead "Press " with an empty
            // tail gives margins 4 on the left and 0 on the right.
            chip.Margin = new Thickness(lead.Length > 0 ? 4 : 0, 2, tail.Length > 0 ? 4 : 0, 2);
            chip.VerticalAlignment = VerticalAlignment.Center;
            // The render transform moves the chips down 4 pixels when drawn without changing their
            // layout; ClipToBounds false and the 4-pixel bottom padding leave room for the shifted
            // drawing.
            chip.RenderTransform = new TranslateTransform(0, 4);
            var text = new TextBlock
            {
                FontSize = 12, Foreground = Palette.Secondary,
                TextWrapping = TextWrapping.Wrap,
                ClipToBounds = false, Padding = new Thickness(0, 0, 0, 4),
            };
            // lead and tail must not be null; an empty string leaves its run out.
            if (lead.Length > 0) text.Inlines.Add(new Avalonia.Controls.Documents.Run(lead));
            text.Inlines.Add(new Avalonia.Controls.Documents.InlineUIContainer(chip)
            {
                BaselineAlignment = BaselineAlignment.Baseline,
            });
            if (tail.Length > 0) text.Inlines.Add(new Avalonia.Controls.Documents.Run(tail));
            return text;
        }

        /// Inline error display: a caution glyph and the message on a
        /// tinted fill.
        public static Control ErrorBanner(string message) => new Border
        {
            Padding = new Thickness(12, 10), CornerRadius = new CornerRadius(8),
            Background = new SolidColorBrush(Palette.Danger.Color, 0.09),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal, Spacing = 6,
                Children =
                {
                    new TextBlock { Text = "⚠", FontSize = 11, Foreground = Palette.Danger },
                    new TextBlock
                    {
                        Text = message, FontSize = 12, Foreground = Palette.Danger,
                        TextWrapping = TextWrapping.Wrap,
                    },
                },
            },
        };

        public static Control Toggle(string title, string subtitle, bool value, Action<bool> onChange)
        {
            // OnContent and OffContent are cleared so the switch shows no labels of its own; the
            // title and subtitle in the grid describe it.
            var toggle = new ToggleSwitch
            {
                IsChecked = value, OnContent = null, OffContent = null,
                VerticalAlignment = VerticalAlignment.Top,
            };
            // The handler is attached after IsChecked is set, so the initial value does not call
            // onChange; a null IsChecked is reported as false.
            toggle.IsCheckedChanged += (_, _a) => onChange(toggle.IsChecked == true);

            // The text takes all spare width and the switch sits in the Auto column on the right.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(new StackPanel
            {
                Spacing = 6,
                Children = { new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.Medium,
                                             Foreground = Palette.Ink }, Caption(subtitle) },
                [Grid.ColumnProperty] = 0,
            });
            // The switch is wrapped in a panel so the margin keeps a 12-pixel gap from the text
            // column.
            grid.Children.Add(new Panel { Children = { toggle }, Margin = new Thickness(12, 0, 0, 0), [Grid.ColumnProperty] = 1 });
            return grid;
        }

        /// A group of mutually-exclusive options, drawn as radio rows with
        /// captions.
        public static Control ChoiceRows<T>(IReadOnlyList<T> options, T selected,
                                            Func<T, string> title, Func<T, string> blurb,
                                            Action<T> onChoose, Func<T, Control> extra = null,
                                            bool extraOnSelectedOnly = true)
        {
            // One bordered row per option, in the order given.
            var stack = new StackPanel { Spacing = 6 };
            foreach (var option in options)
            {
                // Selection uses T's Equals, so option must not be null and value-equal options
                // all appear selected.
                bool isSelected = option.Equals(selected);
                var inner = new StackPanel { Spacing = 3 };
                inner.Children.Add(new TextBlock { Text = title(option), FontSize = 13,
                                                    FontWeight = FontWeight.Medium,
                                                    Foreground = Palette.Ink });
                inner.Children.Add(Caption(blurb(option)));
                // By default only the selected row gets extra content; with extraOnSelectedOnly
                // false every row asks extra, and a null result adds nothing.
                if ((isSelected || !extraOnSelectedOnly) && extra != null)
                {
                    var more = extra(option);
                    if (more != null) inner.Children.Add(more);
                }

                // The selected row is tinted with the primary colour and marked with a filled
                // glyph; others get a hairline border and a transparent fill.
                var row = new Border
                {
                    Padding = new Thickness(12), CornerRadius = new CornerRadius(8),
                    BorderThickness = new Thickness(1),
                    BorderBrush = isSelected ? new SolidColorBrush(Palette.Primary.Color, 0.35) : Palette.Hairline,
                    Background = isSelected ? new SolidColorBrush(Palette.Primary.Color, 0.08) : Brushes.Transparent,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Child = new Grid
                    {
                        ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                        Children =
                        {
                            new TextBlock { Text = isSelected ? "◉" : "○", FontSize = 14,
                                            Foreground = isSelected ? Palette.Primary : Palette.Secondary,
                                            VerticalAlignment = VerticalAlignment.Top,
                                            Margin = new Thickness(0, 0, 12, 0), [Grid.ColumnProperty] = 0 },
                            inner,
                        },
                    },
                };
                // inner is placed in column 1 after the grid is built; the glyph stays in column
                // 0.
                inner[Grid.ColumnProperty] = 1;
                var captured = option;
                // onChoose only reports the option; rows keep their current look until rebuilt,
                // and the press is marked handled so it goes no further.
                row.PointerPressed += (_, e) => { onChoose(captured); e.Handled = true; };
                stack.Children.Add(row);
            }
            return stack;
        }

        /// <summary>
        /// A filled primary-colour button with white text and no border.
        /// </summary>
        public static Button PrimaryButton(string text, Action onClick)
        {
            var button = new Button { Content = text, Padding = new Thickness(16, 8),
                                      CornerRadius = new CornerRadius(8),
                                      Background = Palette.Primary, Foreground = Brushes.White,
                                      BorderThickness = new Thickness(0),
                                      Cursor = new Cursor(StandardCursorType.Hand) };
            // Click arguments are dropped; onClick takes none.
            button.Click += (_, _a) => onClick();
            return button;
        }

        /// <summary>
        /// An outlined, transparent button with a hairline border, slightly smaller padding than
        /// the primary button.
        /// </summary>
        public static Button SecondaryButton(string text, Action onClick)
        {
            var button = new Button { Content = text, Padding = new Thickness(14, 7),
                                      CornerRadius = new CornerRadius(8),
                                      Background = Brushes.Transparent, Foreground = Palette.Ink,
                                      BorderBrush = Palette.Hairline, BorderThickness = new Thickness(1),
                                      Cursor = new Cursor(StandardCursorType.Hand) };
            button.Click += (_, _a) => onClick();
            return button;
        }

        /// <summary>
        /// A clickable text link; a null colour falls back to the primary colour.
        /// </summary>
        public static Control Link(string text, Action onClick, IBrush colour = null)
        {
            var link = new TextBlock { Text = text, FontSize = 12,
                                       VerticalAlignment = VerticalAlignment.Center,
                                       Foreground = colour ?? Palette.Primary,
                                       Cursor = new Cursor(StandardCursorType.Hand) };
            // Handling the press keeps ancestors with their own press handlers, such as a
            // ChoiceRows row, from also reacting.
            link.PointerPressed += (_, e) => { onClick(); e.Handled = true; };
            return link;
        }

        /// A titled-sections page without a trailing control. Built on
        /// <see cref="PageWithTrailing"/>.
        public static Control Page(string title, string subtitle,
                                   params Control[] sections) =>
            PageWithTrailing(title, subtitle, null, sections);

        /// The page builder proper: the title and subtitle, an optional
        /// `trailing` control top-aligned at the right of the title row,
        /// then the sections, all inside a vertical scroll viewer.
        public static Control PageWithTrailing(string title, string subtitle,
                                      Control trailing, params Control[] sections)
        {
            // MaxWidth caps the column of content while it stretches up to that width.
            var stack = new StackPanel { Spacing = 20, MaxWidth = Style.ContentMaxWidth,
                                         HorizontalAlignment = HorizontalAlignment.Stretch };
            // The title block takes the star column of the heading grid.
            var header = new StackPanel { Spacing = 6, [Grid.ColumnProperty] = 0 };
            header.Children.Add(PageTitle(title));
            if (!string.IsNullOrEmpty(subtitle))
            {
                header.Children.Add(new TextBlock { Text = subtitle, FontSize = 13,
                    Foreground = Palette.Secondary, TextWrapping = TextWrapping.Wrap });
            }
            var heading = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            heading.Children.Add(header);
            // A given trailing control is changed in place: its column, margin and vertical
            // alignment are overwritten.
            if (trailing != null)
            {
                trailing[Grid.ColumnProperty] = 1;
                trailing.Margin = new Thickness(20, 4, 0, 0);
                trailing.VerticalAlignment = VerticalAlignment.Top;
                heading.Children.Add(trailing);
            }
            stack.Children.Add(heading);
            // Sections follow the heading in argument order, spaced 20 apart by the stack.
            foreach (var section in sections) stack.Children.Add(section);
            stack.Margin = new Thickness(32, 24, 32, 32);
            // Horizontal scrolling is disabled, so the content gets the viewport's width and
            // wrapping text wraps instead of widening the page; only vertical scrolling remains.
            return new ScrollViewer
            {
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
                Content = stack,
            };
        }
    }
}
