/*
 * Shows a recovery code in grouped form next to its username inside a dashed, rounded frame, with
 * a button that copies the grouped code to the clipboard and relabels itself. The frame is a
 * Rectangle layered behind a padded Border in the same Panel, so it takes the size of the content.
 */
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;
using System.Threading.Tasks;

namespace NorneVik.Ui
{
    // The code and its username together, because neither means anything without
    // the other and saving only one of them still leaves the account unreachable.
    public sealed class RecoveryCodeCard : Panel
    {
        public RecoveryCodeCard(string code, string username)
        {
            var grouped = RecoveryCode.Grouped(code);

            var rows = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            rows.Children.Add(OB.Text(L.T("account.username"), 13, OB.Text3, wrap: false));
            var name = OB.Text(username, 13, OB.Ink, FontWeight.SemiBold, wrap: false);
            Grid.SetColumn(name, 1);
            rows.Children.Add(name);

            var digits = new SelectableTextBlock
            {
                Text = grouped,
                FontFamily = new FontFamily("Consolas, Cascadia Mono, monospace"),
                FontSize = 22,
                FontWeight = FontWeight.Medium,
                Foreground = OB.Ink,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            Avalonia.Automation.AutomationProperties.SetName(digits, L.T("account.recover.code"));

            // Declared before it is assigned so that the click handler can reach the button it
            // belongs to.
            Pressable? copy = null;
            copy = OB.Button(L.T("account.code.copy"), () =>
            {
                _ = CopyAsync(grouped);
                // The label changes only if the button holds a Panel with exactly one TextBlock;
                // otherwise the copy still happens and the label stays as it was.
                if (copy?.Child is Panel p
                    && p.Children is { Count: 1 } cs
                    && cs[0] is TextBlock label)
                {
                    label.Text = "✓ " + L.T("account.code.copied");
                }
            }, kind: OB.ButtonKind.Light);

            copy.HorizontalAlignment = HorizontalAlignment.Center;

            Children.Add(new Rectangle
            {
                Fill = OB.Hex(0xFFFDF8),
                Stroke = OB.Hex(0xCBBFA9),
                StrokeThickness = 1.5,
                StrokeDashArray = new Avalonia.Collections.AvaloniaList<double> { 10.0 / 3, 8.0 / 3 },
                RadiusX = 12,
                RadiusY = 12
            });

            Children.Add(new Border
            {
                Padding = new Avalonia.Thickness(18, 16),
                Child = new StackPanel
                {
                    Spacing = 14,
                    Children = { rows, digits, copy }
                }
            });
        }

        private async Task CopyAsync(string text)
        {
            try
            {
                // A card not yet in a window has no top level, and then nothing is copied.
                // Failures are logged, not thrown, because the click handler discards the task.
                var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
                if (clipboard != null) await clipboard.SetTextAsync(text);
            }
            catch (System.Exception e) { Log.Error("Account", "Couldn't copy the recovery code: " + e.Message); }
        }
    }
}
