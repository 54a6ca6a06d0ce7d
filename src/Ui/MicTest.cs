/*
 * Three onboarding pieces live here. MicTest keeps a rolling window of bar heights fed by a
 * background AudioRecorder, and it moves every level and state change onto the UI thread.
 * KeyScreen shows the primary dictation shortcut as keycaps with a yes/no question, and can open
 * an editor for the three shortcut bindings. FormattingScreen offers one button per formatting
 * level and shows an example of what gets pasted. Both screens subclass ObScreen. Each passes its
 * settings sources to Watch in its constructor, then calls Rebuild once so Build produces the
 * first layout.
 */
using NorneVik.Core;
using NorneVik.Platform;
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using static NorneVik.Ui.OB;

namespace NorneVik.Ui
{
	/// <summary>The live microphone level used by onboarding.</summary>
	public sealed class MicTest
	{
		public const int BarCount = 14;

		/// <summary>
		/// Every bar starts at the 0.12 floor. The array itself is never replaced, only shifted or
		/// filled in place, so a listener can keep reading the same instance after each
		/// LevelsChanged.
		/// </summary>
		public double[] Levels { get; } = Enumerable.Repeat(0.12, BarCount).ToArray();
		public event Action LevelsChanged;

		AudioRecorder _recorder;

		public void Start()
		{
			// Start does nothing while a recorder is current or while microphone permission is
			// missing, so calling it twice starts one recorder.
			if (_recorder != null || !MicrophonePermission.Shared.IsGranted) return;
			AudioRecorder recorder = new AudioRecorder();
			recorder.OnLevel = level =>
				Dispatcher.UIThread.Post(() => {
					// Stop and Restart change _recorder, so this identity check drops late levels
					// from a recorder that was stopped or replaced.
					if (_recorder != recorder) return;
					Push(level);
				});
			// _recorder is set before the asynchronous start, so a Stop that arrives while
			// StartAsync is still pending can already reach and cancel it.
			_recorder = recorder;
			_ = Task.Run(async () => {
				try {
					await recorder.StartAsync(MicrophoneSelection.Shared.Ladder);
					Dispatcher.UIThread.Post(() => {
						// Once the start completes, a recorder that is no longer current gets
						// cancelled again, which covers a Stop or Restart that raced the start.
						if (_recorder != recorder) recorder.Cancel();
					});
				} catch (Exception ex) {
					Log.Info("Onboarding", "Microphone test couldn't start: " + ex.Message);
					Dispatcher.UIThread.Post(() => {
						// On failure the field is cleared only if it still points at this
						// recorder, so a newer recorder is kept and a later Start can retry.
						if (_recorder == recorder) _recorder = null;
					});
				}
			});
		}

		public void Stop()
		{
			_recorder?.Cancel();
			_recorder = null;
			// Bars drop back to the floor and listeners are notified, so the display flattens even
			// when no recorder was running.
			Array.Fill(Levels, 0.12);
			LevelsChanged?.Invoke();
		}

		public void Restart()
		{
			Stop();
			Start();
		}

		void Push(float level)
		{
			// All bars shift one slot left, and the newest level takes the rightmost slot.
			Array.Copy(Levels, 1, Levels, 0, BarCount - 1);
			// The square root lifts quiet input before it is scaled and clamped to [0.12, 1]. For
			// example, level 0.04 gives 0.2 × 2.2 = 0.44, level 0.25 gives 1.1, clamped to 1, and
			// level 0 gives the 0.12 floor.
			Levels[BarCount - 1] = Math.Max(0.12, Math.Min(1, Math.Sqrt(level) * 2.2));
			LevelsChanged?.Invoke();
		}

		public void AdoptPreview()
		{
			// This writes a fixed pattern between 0.45 and 0.95 (i = 0 gives 0.45) and raises no
			// LevelsChanged.
			for (int i = 0; i < BarCount; i++) Levels[i] = 0.45 + 0.5 * Math.Abs(Math.Sin(i * 0.9));
		}
	}

	/// <summary>A key screen, unchanged or open for editing.</summary>
	public sealed class KeyScreen : ObScreen
	{
		bool _changing;
		string _conflict;

		/// <summary>
		/// The init-only setter opens the screen straight into editing mode and rebuilds it.
		/// </summary>
		public bool PreviewChanging { init { _changing = value; Rebuild(); } }

		public KeyScreen(bool animated = true) : base(animated)
		{
			Watch(Flow,                     nameof(OnboardingFlow.KeyHeld));
			Watch(Settings.Shared,          nameof(Settings.Dictation), nameof(Settings.HandsFree), nameof(Settings.PasteAgain));
			Watch(ShortcutCapture.Shared    );
			Rebuild();
		}

		protected override void OnHidden() => Flow.KeyTest(false);

		// ---- building ----

		protected override Control Build()
		{
			Shortcut key = Settings.Shared.PrimaryDictation;
			StackPanel card = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 26), HorizontalAlignment = HorizontalAlignment.Center };
			// The private-use character fills the %@ slot of the translated title, and
			// OB.SentenceWithKey receives the key's display string with it.
			TextBlock keyTitle = OB.SentenceWithKey(L.T("onboarding.key.title %@", "\uE000"),
				key.DisplayString, 28, Ink, FontWeight.Bold, 15, TextAlignment.Center);
			keyTitle.HorizontalAlignment = HorizontalAlignment.Center;
			card.Children.Add(keyTitle);
			TextBlock sub = OB.Text(Flow.TranslatePath ? L.T("onboarding.key.subtitleTranslate %@", Flow.TranslateLanguageName) : L.T("onboarding.key.subtitle"),
				15, Text3, FontWeight.Normal, true, TextAlignment.Center);
			sub.HorizontalAlignment = HorizontalAlignment.Center;
			card.Children.Add(sub);

			StackPanel body = new StackPanel();
			body.Children.Add(OB.CardQuestion(L.T("onboarding.key.question")));

			// The keycaps are lit from Flow.KeyHeld, which the constructor watches, so pressing
			// the key redraws them.
			Control well = OB.WellBox(BigKeyCaps(key, Flow.KeyHeld), 80);
			well.Margin = new Thickness(0, 0, 0, 14);
			body.Children.Add(well);

			// Collision warnings report through OnChange, which stores the conflict message for
			// the next build.
			foreach (Control w in CollisionWarning.For(ShortcutBinding.Dictation, OnChange))
			{
				w.Margin = new Thickness(0, 0, 0, 10);
				body.Children.Add(w);
			}

			// Editing mode adds a row for each of the three bindings, plus banners for a stored
			// conflict and for the capture's rejection text.
			if (_changing)
			{
				StackPanel all = new StackPanel { Spacing = 8, Margin = new Thickness(0, 0, 0, 12) };
				all.Children.Add(BindingRow(ShortcutBinding.Dictation, L.T("onboarding.shortcuts.dictation.note")));
				all.Children.Add(new Border { Height = 1, Background = Hairline });
				all.Children.Add(BindingRow(ShortcutBinding.HandsFree, L.T("onboarding.shortcuts.handsFree.note")));
				all.Children.Add(new Border { Height = 1, Background = Hairline });
				all.Children.Add(BindingRow(ShortcutBinding.PasteAgain, L.T("onboarding.shortcuts.pasteAgain.note")));
				body.Children.Add(all);
				if (!string.IsNullOrEmpty(_conflict)) body.Children.Add(Banner(_conflict));
				if (!string.IsNullOrEmpty(ShortcutCapture.Shared.Rejection))
					body.Children.Add(Banner(ShortcutCapture.Shared.Rejection));
			}

			// The link toggles editing. "No" always opens editing, and "Yes" advances the flow and
			// is the screen's default action.
			Pressable change = OB.Link(_changing ? L.T("onboarding.key.doneChanging") : L.T("onboarding.key.change"), () => {
				_changing = !_changing;
				Rebuild();
			}, Ink, 14, "\uE70F", FontWeight.Normal);
			Pressable no   = OB.Button(L.T("onboarding.no"),  () => { _changing = true; Rebuild(); }, ButtonKind.Soft, height: 34);
			Pressable yes  = OB.Button(L.T("onboarding.yes"), Flow.Advance, ButtonKind.Dark,          height: 34);
			DefaultAction  = yes;

			StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
			row.Children.Add(no); row.Children.Add(yes);
			Grid.SetColumn(row, 1);
			body.Children.Add(new Grid {
				ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10,
				Children = { change, row }
			});

			// The inner card widens from 440 to 520 in editing mode to fit the binding rows.
			return ObShapes.Card(new StackPanel {
				Children = { card, OB.Card(body, _changing ? 520 : 440) }
			});
		}

		/// <summary>
		/// The message persists across rebuilds, and a null or empty message hides its banner. It
		/// only shows while editing.
		/// </summary>
		void OnChange(string message) { _conflict = message; RequestRebuild(); }

		static Control Banner(string message)
		{
			Control b = Widgets.ErrorBanner(message);
			b.Margin = new Thickness(0, 0, 0, 8);
			return b;
		}

		Control BindingRow(ShortcutBinding binding, string note)
		{
			TextBlock title = new TextBlock { TextWrapping = TextWrapping.Wrap };
			title.Inlines.Add(new Avalonia.Controls.Documents.Run(ShortcutBindingInfo.Title(binding)) {
				FontSize = 13.5, FontWeight = FontWeight.SemiBold, Foreground = Ink });
			title.Inlines.Add(new Avalonia.Controls.Documents.Run("  " + note) {
				FontSize = 12, Foreground = Muted });

			Control slots = OnboardingShortcuts.CompactSlots(binding, OnChange);
			slots.HorizontalAlignment = HorizontalAlignment.Left;

			return new StackPanel { Spacing = 6, Children = { title, slots } };
		}

		// One keycap, or several with "+" between them. Lit goes green and
		// shifts down by a pixel.
		public static Control BigKeyCaps(Shortcut key, bool lit)
		{
			StackPanel row = new StackPanel {
				Orientation = Orientation.Horizontal, Spacing = 8,
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Center
			};
			// The display string is split on " + ", so "Ctrl + Shift + Space" gives three caps
			// with two "+" signs between them.
			string[] parts = key.DisplayString.Split(" + ");
			for (int i = 0; i < parts.Length; i++)
			{
				if (i > 0) row.Children.Add(new TextBlock {
					Text = "+", FontSize = 15, Foreground = OB.Muted, VerticalAlignment = VerticalAlignment.Center
				});
				row.Children.Add(BigKeyCap(parts[i], lit));
			}
			// DownOnly lets the Viewbox shrink a long combination to fit the well but never
			// enlarge a short one.
			return new Viewbox { Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, Child = row };
		}

		static Control BigKeyCap(string label, bool lit)
		{
			// The label splits at its first space only. A first word of six characters or fewer is
			// stacked as a small lowercase modifier above the rest, so "Right Alt" shows "right"
			// over "Alt". Labels without a space, such as "Space", stay on one line.
			string[] words = label.Split(' ', 2);
			StackPanel content = new StackPanel {
				VerticalAlignment = VerticalAlignment.Center,
				HorizontalAlignment = HorizontalAlignment.Center
			};
			if (words.Length == 2 && words[0].Length <= 6)
			{
				TextBlock modifier = OB.Text(words[0].ToLower(L.Culture), 12, OB.Text3, FontWeight.Normal, false, TextAlignment.Center);
				modifier.HorizontalAlignment = HorizontalAlignment.Center;
				TextBlock main = OB.Text(words[1], 18, OB.Ink, FontWeight.Medium, false, TextAlignment.Center);
				main.HorizontalAlignment = HorizontalAlignment.Center;
				content.Children.Add(modifier);
				content.Children.Add(main);
			}
			else
			{
				TextBlock single = OB.Text(label, 15, OB.Ink, FontWeight.Medium, false, TextAlignment.Left);
				single.HorizontalAlignment = HorizontalAlignment.Center;
				content.Children.Add(single);
			}

			// A lit cap drops its shadow, doubles its border width and shifts down one pixel, so
			// it looks pressed.
			return new Border {
				MinWidth = 68, MinHeight = 52, Padding = new Thickness(10, 4),
				CornerRadius = new CornerRadius(9),
				Background = lit ? OB.GreenTint : OB.White,
				BorderBrush = lit ? OB.Accent : OB.ChipLine,
				BorderThickness = new Thickness(lit ? 2 : 1),
				BoxShadow = lit ? default : OB.Shadow(2, 0, 0.08),
				RenderTransform = new TranslateTransform(0, lit ? 1 : 0),
				Child = content
			};
		}
	}

	/// <summary>Formatting level.</summary>
	public sealed class FormattingScreen : ObScreen
	{
		public FormattingScreen(bool animated = true) : base(animated) { Watch(Settings.Shared, nameof(Settings.Formatting)); Rebuild(); }

		protected override Control Build()
		{
			Settings settings = Settings.Shared;

			Avalonia.Controls.Primitives.UniformGrid row =
				new Avalonia.Controls.Primitives.UniformGrid { Rows = 1, Margin = new Thickness(0, 0, 0, 18) };
			foreach (FormattingLevel level in FormattingLevelInfo.All)
			{
				// The selected level is fixed here for each button. A new selection only shows
				// after the screen rebuilds, which the constructor ties to Settings.Formatting.
				bool on = settings.Formatting == level;
				TextBlock label = OB.Text(FormattingLevelInfo.Title(level), 14, on ? OB.White : OB.Ink,
					FontWeight.Normal, false, TextAlignment.Center);
				label.HorizontalAlignment = HorizontalAlignment.Center;
				label.VerticalAlignment = VerticalAlignment.Center;
				label.TextTrimming = TextTrimming.CharacterEllipsis;
				var button = new Pressable {
					Height = 32, Margin = new Thickness(4, 0), CornerRadius = new CornerRadius(8),
					Child = label, BorderThickness = new Thickness(1)
				};
				// Paint runs with the button state, so unselected buttons pick up a hover tint
				// while the selected one stays dark.
				button.Paint = st => {
					button.Background = on ? OB.Ink : (st.Hover ? OB.Hex(0xFAF9F6) : OB.White);
					button.BorderBrush = on ? OB.Ink : OB.ChipLine;
				};
				// Each lambda captures its own loop variable, so every button sets its own level.
				button.Click += () => settings.Formatting = level;
				AutomationProperties.SetName(button, FormattingLevelInfo.Title(level));
				row.Children.Add(button);
			}

			StackPanel body = new StackPanel {
				Children = {
					new Border { Margin = new Thickness(-4, 0), Child = row }
				}
			};
			TextBlock saidHeading = OB.Caps(L.T("onboarding.format.said"), null, 10.5, 0.7);
			saidHeading.Margin = new Thickness(0, 0, 0, 6);
			body.Children.Add(saidHeading);
			TextBlock said = OB.Text(L.T("onboarding.format.raw"), 14, OB.Faint, FontWeight.Normal, true, TextAlignment.Left);
			said.Margin = new Thickness(0, 0, 0, 14);
			body.Children.Add(said);
			TextBlock pastesHeading = OB.Caps(L.T("onboarding.format.pastes"), null, 10.5, 0.7);
			pastesHeading.Margin = new Thickness(0, 0, 0, 6);
			body.Children.Add(pastesHeading);
			// The pasted example follows the current level, while the "said" line always shows the
			// raw text.
			TextBlock pastes = OB.Text(Example(settings.Formatting), 16, OB.Ink, FontWeight.Normal, true, TextAlignment.Left);
			pastes.MinHeight = 44;
			pastes.Margin = new Thickness(0, 0, 0, 14);
			body.Children.Add(pastes);

			Pressable next = OB.Button(L.T("common.continue"), Flow.Advance, ButtonKind.Dark, height: 34);
			next.HorizontalAlignment = HorizontalAlignment.Right;
			DefaultAction = next;
			body.Children.Add(next);

			return ObShapes.Card(new StackPanel {
				Children = {
					ObShapes.CardHeading(L.T("onboarding.format.title"), L.T("onboarding.format.subtitle")),
					OB.Card(body, 520)
				}
			});
		}

		/// <summary>
		/// Any level other than Off, Light or Medium falls through to the high example.
		/// </summary>
		public static string Example(FormattingLevel level) => level switch {
			FormattingLevel.Off    => L.T("onboarding.format.raw"),
			FormattingLevel.Light  => L.T("onboarding.format.light"),
			FormattingLevel.Medium => L.T("onboarding.format.medium"),
			_                      => L.T("onboarding.format.high"),
		};
	}
}
