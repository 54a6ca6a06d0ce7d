using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using NorneVik.Core;

namespace NorneVik.Ui;

/// <summary>
/// A category's app list — a wrapping row of chips, one per named app, old or new, plus an add
/// button — for the Changes and Words rows of Designated reading. Every entry reads the same;
/// `own` only decides whether the chip's tile ✕ shows, because a built-in app's entry is a table
/// row and cannot be sent anywhere (Core.Settings.Shared.StyleApps).
///
/// New apps join from a menu of what is running. Picking a different category for one just
/// rewrites its record — the ruling lane computes nothing and keeps nothing, so there is nothing
/// to migrate between lists.
/// </summary>
public static class StyleAppChips
{
    private static IReadOnlyList<Entry> Entries(StyleCategory category)
    {
        var custom = Settings.Shared.StyleApps;
        var chips = new List<Entry>();

        // Only featured table apps get a chip by default. A featured app with a record under
        // another category is skipped here, because that record decides where it belongs.
        foreach (var app in AppStyleTable.Apps.Where(a => a.Category == category && a.Featured))
        {
            // A featured app left another category's list would double up: this one's own
            // category still lists it, and the record's category wins in a resolve.
            if (!custom.TryGetValue(app.Id, out var elsewhere) || elsewhere == category)
                chips.Add(new Entry(app.Id, app.Name, app.Color, Own: false));
        }

        // Ordinal ordering keeps the user-added chips in a stable order that does not shift with
        // culture, so they always follow the featured ones in the same sequence.
        foreach (var (id, _) in custom.OrderBy(p => p.Key, StringComparer.Ordinal))
        {
            if (custom[id] != category) continue;
            // A featured app that also has a record in this category would otherwise show twice.
            // Its table chip is dropped and re-added as an own chip, keeping the table's display
            // name but taking the neutral colour and a ✕.
            var existing = chips.FindIndex(e => e.Key == id);
            var name = existing >= 0 ? chips[existing].Name : AppIds.DisplayName(id);
            if (existing >= 0) chips.RemoveAt(existing);
            chips.Add(new Entry(id, name, 0x009AA09Au, Own: true));
        }

        return chips;
    }

    public static Control Build(StyleCategory category, bool editable = true)
    {
        // A category's row here is to manage and to show; the reading is the app's own business,
        // and the settings dropping it is the app's too. So the chips don't preview.
        var wrap = new WrapPanel { ItemSpacing = 6, LineSpacing = 6 };

        foreach (var chip in Entries(category))
        {
            // The key is copied into a local so each remove lambda captures its own chip's id.
            var key = chip.Key;
            wrap.Children.Add(Chip(chip.Name, chip.Colour,
                chip.Own && editable
                    ? () =>
                    {
                        // The shared map is copied, edited and assigned back whole, never changed
                        // in place. Assigning a new dictionary is what lets the setting register a
                        // change.
                        var s = new Dictionary<string, StyleCategory>(Settings.Shared.StyleApps);
                        s.Remove(key);
                        Settings.Shared.StyleApps = s;
                    }
                    : null));
        }

        // A read-only row shows the chips with no ✕ and no add button, even for user-added apps.
        if (editable) wrap.Children.Add(AddButton(category));
        return wrap;
    }

    private static Control Chip(string name, uint colour, Action? onRemove)
    {
        var body = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        body.Children.Add(Tile(name, colour, 16));
        body.Children.Add(new TextBlock
        {
            Text = name,
            FontSize = 12.5,
            Foreground = Frame.Ink,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 180,
        });

        PressableBorder? remove = null;
        if (onRemove != null)
        {
            remove = new PressableBorder
            {
                Width = 14, Height = 14,
                Opacity = 0.35,
                VerticalAlignment = VerticalAlignment.Center,
                Child = Icons.Glyph("\uE711", 7, Frame.Muted, 14),  // Remove
            };
            // The accessible name includes the app's name, so each ✕ in the row reads distinctly.
            body.Children.Add(remove.Pressable(onRemove, name: L.T("style.removeApp %@", name)));
        }

        var chip = new Border
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(5, 4, 10, 4),
            Background = PageKit.Alpha(0xFFFFFF, 0.85),
            BorderBrush = PageKit.TabLine,
            BorderThickness = new Thickness(1),
            Child = body,
        };
        if (remove != null)
        {
            // The ✕ stays faint at 0.35 opacity until the pointer is over the chip.
            chip.PointerEntered += (_, _) => remove.Opacity = 1;
            chip.PointerExited += (_, _) => remove.Opacity = 0.35;
        }
        return chip;
    }

    public static Control Tile(string name, uint colour, double size)
    {
        var tile = new Border
        {
            Width = size, Height = size,
            CornerRadius = new CornerRadius(size * 0.29),
            Background = PageKit.Solid(colour),
            VerticalAlignment = VerticalAlignment.Center,
        };
        tile.Child = new TextBlock
        {
            Text = name.Length > 0 ? name.Substring(0, 1) : "?",
            FontSize = size * 0.42,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return tile;
    }

    private static Control AddButton(StyleCategory category)
    {
        var button = new PressableBorder
        {
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 4),
            BorderBrush = PageKit.Struck,
            BorderThickness = new Thickness(1),
            Child = new TextBlock { Text = L.T("style.addApp"), FontSize = 12.5, Foreground = Frame.Text3 },
        };
        ToolTip.SetTip(button, L.T("style.addApp.help"));
        return button.Pressable(() => ShowAddMenu(button, category), name: L.T("style.addApp"));
    }

    /// <summary>
    /// The record named by <paramref name="id"/>, under <paramref name="category"/>. Built in full
    /// rather than mutated so `Settings.StyleApps` replaces as a value.
    /// </summary>
    private static void File(string? id, StyleCategory category)
    {
        // A null id means the exe could not be turned into an app id. It is ignored, so neither a
        // bad pick nor a failed resolve writes a record.
        if (id is null) return;
        // The indexer overwrites any existing record for the id. Re-adding an app under another
        // category moves it rather than duplicating it.
        Settings.Shared.StyleApps = new Dictionary<string, StyleCategory>(Settings.Shared.StyleApps) { [id] = category };
    }

    private static void ShowAddMenu(Control anchor, StyleCategory category)
    {
        var flyout = new MenuFlyout();

        foreach (var app in RunningApps())
        {
            var item = new MenuItem { Header = app.Name };
            item.Click += (_, _) => File(app.Id, category);
            flyout.Items.Add(item);
        }

        // The separator appears only when running apps were listed, so an empty list leaves just
        // the browse item with no stray divider.
        if (flyout.Items.Count > 0) flyout.Items.Add(new Separator());

        var browse = new MenuItem { Header = L.T("win.style.addApp.browse") };
        browse.Click += async (_, _) =>
        {
            var top = TopLevel.GetTopLevel(anchor);
            // The anchor may be detached from any window by the time of the click, and then there
            // is no storage provider to open.
            if (top == null) return;
            var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = L.T("style.addApp.prompt %@", StyleInfo.Title(category)),
                AllowMultiple = true,
                FileTypeFilter = new[] { new FilePickerFileType(L.T("win.style.addApp.fileType")) { Patterns = new[] { "*.exe" } } },
            });
            // Each picked file is filed separately, and files that map to no id are dropped
            // silently by File.
            foreach (var file in files) File(AppIds.ForExe(file.Name), category);
        };
        flyout.Items.Add(browse);

        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Top-level windows with a resolvable exe and an unclaimed id, named by the file's own
    /// description. The slugs *are* the identities, so a second app that slugs to
    /// a claimed id is the same app and is not offered twice.
    /// </summary>
    private static IReadOnlyList<(string Id, string Name)> RunningApps()
    {
        int self = Environment.ProcessId;
        var seen = new Dictionary<string, string>(); // id → name, first wins

        foreach (var process in Process.GetProcesses())
        {
            try
            {
                // The app's own process and windowless background processes are never offered.
                if (process.Id == self || process.MainWindowHandle == IntPtr.Zero) continue;
                if (string.IsNullOrEmpty(process.MainWindowTitle)) continue;

                string? path = process.MainModule?.FileName;
                string? id = AppIds.ForExe(path);
                // The first process to claim an id fixes its name. Later processes with the same
                // id, such as extra windows of one app, are skipped.
                if (id == null || seen.ContainsKey(id)) continue;

                // A description that is blank or whitespace falls back to the id's display name,
                // so every menu item has a label.
                string? description = path == null ? null : FileVersionInfo.GetVersionInfo(path).FileDescription;
                seen[id] = string.IsNullOrWhiteSpace(description) ? AppIds.DisplayName(id) : description.Trim();
            }
            catch
            {
                // Protected and system processes refuse MainModule, and a process can exit
                // between the snapshot and the look; a list that skips one such process is right.
            }
            finally
            {
                // Every Process from GetProcesses holds a handle. Disposing it in finally releases
                // it even when a lookup throws.
                process.Dispose();
            }
        }

        // Sorting by name with the current culture and ignoring case orders the menu as a reader
        // expects, rather than by id.
        return seen.Select(p => (p.Key, p.Value)).OrderBy(p => p.Value, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    private sealed record Entry(string Key, string Name, uint Colour, bool Own);
}
