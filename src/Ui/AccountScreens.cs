using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using NorneVik.Core;

namespace NorneVik.Ui;

/// One page of the account flow, drawn from the current step. The window keeps
/// the strings already typed, so going back never loses work.
public static class AccountStepView
{
    /// <summary>
    /// Every page gets the same navigation callback except SaveCode, which is built from its step
    /// alone and has no way back.
    /// </summary>
    public static AccountScreen Build(AuthStep step, Action<AuthStep> go) => step switch
    {
        AuthStep.Create => new CreateAccountScreen(go),
        AuthStep.SignIn => new UsernameSignInScreen(go),
        AuthStep.SaveCode save => new SaveCodeScreen(save),
        AuthStep.RecoverCode => new RecoverCodeScreen(go),
        AuthStep.RecoverPassword reset => new RecoverPasswordScreen(go, reset.Code, reset.Username),
        _ => throw new ArgumentException($"{step} is drawn by the sign-in screen itself"),
    };
}

/// The left column of every account screen: an optional back link, the form,
/// then one action pinned to the bottom where the thumb rests while scrolling.
public abstract class AccountScreen : UserControl
{
    /// <summary>
    /// Shown under the form and cleared at the start of each attempt, so a stale message never
    /// outlives a retry.
    /// </summary>
    private readonly TextBlock _error = OB.Text("", 12.5, OB.Danger, align: TextAlignment.Left);
    private bool _busy;

    protected abstract bool CanAct { get; }

    /// The primary action, disabled until the form is complete and while one is
    /// in flight.
    public Pressable Primary { get; }

    /// Runs the flow's real call to completion. The store throws on failure and
    /// the message is shown, which is why there is no callback.
    protected abstract Task SubmitAsync();

    protected AccountScreen(string art, Action? back, string cta, Control body, Control? bottom = null)
    {
        // Act is wired rather than SubmitAsync so Enter and the button both go through the same
        // guard against double submission.
        Primary = OB.Button(cta, Act, OB.ButtonKind.Dark);
        Primary.HorizontalAlignment = HorizontalAlignment.Stretch;
        _error.IsVisible = false;

        var column = new StackPanel { Margin = new Thickness(56, 44, 56, 16) };
        if (back is not null)
        {
            var link = OB.Link(L.T("common.back"), back, OB.Ink, 14, "\uE72B");
            link.Margin = new Thickness(0, 0, 0, 26);
            column.Children.Add(link);
        }

        column.Children.Add(body);
        column.Children.Add(_error);

        var actionDock = new StackPanel { Spacing = 12, Margin = new Thickness(56, 12, 56, 36) };
        actionDock.Children.Add(Primary);
        if (bottom is not null) actionDock.Children.Add(bottom);

        var leftColumn = new Grid
        {
            RowDefinitions = new RowDefinitions("*,Auto"),
            Background = OB.White,
        };
        leftColumn.Children.Add(new ObScroll(column));
        Grid.SetRow(actionDock, 1);
        leftColumn.Children.Add(actionDock);

        // The form takes 45 parts and the art 55, so the form is a little under half the width at
        // any window size.
        var page = new Grid { ColumnDefinitions = new ColumnDefinitions("45*,55*") };
        page.Children.Add(leftColumn);

        var rightColumn = new Panel
        {
            Background = OB.Sand,
        };
        rightColumn.Children.Add(ObShapes.SplitArt(art));
        Grid.SetColumn(rightColumn, 1);
        page.Children.Add(rightColumn);

        Content = page;
    }

    protected bool Busy => _busy;

    protected void Refresh()
    {
        // Subclasses call this after each edit; the button stays disabled while a submit is
        // running even if the form is complete.
        Primary.IsEnabled = CanAct && !_busy;
    }

    protected void ShowError(string? message)
    {
        _error.Text = message ?? "";
        _error.IsVisible = message is { Length: > 0 };
    }

    protected void Act()
    {
        // A second Enter or click while a submit runs is dropped here, not queued.
        if (!CanAct || _busy) return;
        // Fire-and-forget is deliberate: RunAsync catches every exception itself, so none escape
        // unobserved.
        _ = RunAsync();
    }

    private async Task RunAsync()
    {
        _busy = true;
        Refresh();
        ShowError(null);
        try
        {
            await SubmitAsync();
        }
        catch (Exception e)
        {
            // Account errors are expected user-facing messages; only unexpected failures are
            // logged, yet both show their message to the user.
            if (e is not AccountException)
                Log.Error("Account", $"{GetType().Name}: {e.Message}");
            ShowError(e.Message);
        }
        finally
        {
            // In finally so the button comes back even when the call throws.
            _busy = false;
            Refresh();
        }
    }

    // ------------------------------------------------------------------
    // Pieces shared by the pages.

    /// The page's two lines.
    protected static Control Title(string title, string? subtitle)
    {
        var stack = new StackPanel { Spacing = 10, Margin = new Thickness(0, 0, 0, 24) };
        stack.Children.Add(OB.Text(title, 28, OB.Ink, FontWeight.Bold, align: TextAlignment.Left));
        if (subtitle is not null)
            stack.Children.Add(OB.Text(subtitle, 15, OB.Text3, align: TextAlignment.Left));
        return stack;
    }

    /// Three steps, the ones done dark, the rest not yet touched.
    protected static Control Progress(int done)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 0, 0, 20) };
        // Fixed at three segments; a done of 0 leaves all of them light and 3 or more fills every
        // one.
        for (int i = 0; i < 3; i++)
            row.Children.Add(new Border
            {
                Width = 38, Height = 3, CornerRadius = new CornerRadius(1.5),
                Background = i < done ? OB.Ink : OB.Hairline,
            });
        // The bars carry no text, so the step count is given to screen readers as the row's name.
        AutomationProperties.SetName(row, L.T("account.recover.progress %lld", done));
        return row;
    }

    /// "Prompt" `action` in one line with the link sized to sit beside its words.
    protected static Control Link(string? prompt, string link, Action action)
    {
        var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        if (prompt is not null)
        {
            var text = OB.Text(prompt, 13.5, OB.Text3, FontWeight.Normal, false, TextAlignment.Left);
            text.VerticalAlignment = VerticalAlignment.Center;
            line.Children.Add(text);
        }

        line.Children.Add(OB.Link(link, action, OB.Accent, 13.5, null, FontWeight.SemiBold));
        return line;
    }
}
