using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using static NorneVik.Core.ServerClient;

namespace NorneVik.Ui;

/// One step of the account door. The state for a step lives in this value.
public abstract record AuthStep
{
    /// <summary>
    /// The private constructor means only the nested records can derive from AuthStep, so a switch
    /// over the six steps covers every case.
    /// </summary>
    private AuthStep() {}   // the six steps are the whole universe; a seventh needs an edit HERE

    public sealed record Chooser : AuthStep;
    public sealed record Create : AuthStep;
    public sealed record SignIn : AuthStep;

    /// <summary>
    /// Pending holds the session from the server until the user has seen the code; Recovered marks
    /// arrival through recovery rather than account creation.
    /// </summary>
    public sealed record SaveCode(string Code, string Username, SessionResponse Pending, bool Recovered) : AuthStep;
    public sealed record RecoverCode : AuthStep;
    public sealed record RecoverPassword(string Code, string Username) : AuthStep;
}

public static class Brand
{
    private static Avalonia.Media.Imaging.Bitmap? _mark;
    private static bool _tried;

    /// The compact mark. Null if the asset failed to load.
    public static Image? Mark(double size)
    {
        var bitmap = Load();
        if (bitmap is null) return null;
        Image image = new Image { Source = bitmap, Width = size, Height = size };
        // HighQuality keeps the mark smooth when size differs from the bitmap's own pixels.
        Avalonia.Media.RenderOptions.SetBitmapInterpolationMode(image,
            Avalonia.Media.Imaging.BitmapInterpolationMode.HighQuality);
        return image;
    }

    public static Avalonia.Media.Imaging.Bitmap? MarkBitmap => Load();

    private static Avalonia.Media.Imaging.Bitmap? Load()
    {
        // A failed load is not retried: _tried stays set, so every later call returns the same
        // null without touching the disk again.
        if (_tried) return _mark;
        _tried = true;
        string path = System.IO.Path.Combine(
            System.AppContext.BaseDirectory, "Assets", "mark.png");
        try
        {
            if (System.IO.File.Exists(path)) _mark = new Avalonia.Media.Imaging.Bitmap(path);
            else Core.Log.Error("App", "Missing Assets/mark.png — copy scripts/brand/mark@2x.png");
        }
        catch (System.Exception ex)
        {
            Core.Log.Error("App", $"Couldn't load the brand mark: {ex.Message}");
        }
        return _mark;
    }
}

/// A little window with one question and up to two answers. Awaitable so the caller can tell
/// what the user chose.
public static class Alert
{
    /// `secondary` null or empty = no second answer, which is what single-button uses are.
    public static async Task<bool> ShowAsync(Window? owner, string title, string body,
        string primary, string? secondary = null)
    {
        var result = new TaskCompletionSource<bool>();
        var dialog = new Window
        {
            Title = title, Width = 420, SizeToContent = SizeToContent.Height,
            CanResize = false, ShowInTaskbar = false,
            Background = Palette.Page, FontFamily = Style.Sans,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen
                                                  : WindowStartupLocation.CenterOwner,
        };
        var buttons = new StackPanel
        {
            Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 12,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        };
        // An empty string counts as no second answer, same as null, so only the primary button
        // shows and the result can only be true by clicking it.
        if (secondary is { Length: > 0 })
            buttons.Children.Add(Widgets.SecondaryButton(secondary, () =>
            { result.TrySetResult(false); dialog.Close(); }));
        buttons.Children.Add(Widgets.PrimaryButton(primary, () =>
        { result.TrySetResult(true); dialog.Close(); }));

        dialog.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(24), Spacing = 12,
            Children =
            {
                new TextBlock { Text = title, FontSize = 15, FontWeight = Avalonia.Media.FontWeight.SemiBold,
                                Foreground = Palette.Ink, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                Widgets.Body(body),
                buttons,
            },
        };
        // Closing without choosing is the safe answer — it's what the title bar's × does, and
        // "undecided" must never read as "yes, destroy it".
        dialog.Closed += (_, _) => result.TrySetResult(false);

        // With an owner the dialog is modal; without one it is shown modeless, and the caller
        // still waits on the result below until a button or close settles it.
        if (owner is not null) await dialog.ShowDialog(owner);
        else dialog.Show();
        return await result.Task;
    }
}
