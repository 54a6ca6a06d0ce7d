using Avalonia.Controls;
namespace NorneVik.Ui;

/// <summary>
/// The backdrop under the frame: the wash plus two light blooms.
///
/// NorneVik is a glass frame floating on a wash.
/// </summary>
public static class FrameBackdrop
{
    public static Control Build()
    {
        // Not hit-testable, so presses pass through the backdrop to the title bar and content
        // above it.
        var layers = new Panel { IsHitTestVisible = false };
        layers.Children.Add(new Border { Background = Ui.Frame.Gradient });
        layers.Children.Add(new Border { Background = Ui.Frame.Bloom(0.85, 0.10, 0.45, 0.45) });
        layers.Children.Add(new Border { Background = Ui.Frame.Bloom(0.10, 1.00, 0.25, 0.40) });
        return layers;
    }
}
