using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Logging;
using Avalonia.Media;
using NorneVik.Core;
using NorneVik.Localization;
using NorneVik.Platform;
using NorneVik.Ui;

// The tests reach the rules behind the internal members (ServerClient's own test constructor among them).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("NorneVik.Tests")]

namespace NorneVik;
using Avalonia.Skia;

static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // One process at a time: a second launch hands its argument to the running instance.
        if (!UrlProtocol.ClaimSingleInstance())
        {
            // With no argument, null is forwarded; the running instance then shows its Home tab.
            UrlProtocol.ForwardToRunningInstance(args.FirstOrDefault());
            return;
        }

        // The app's language is applied before Avalonia builds any UI.
        AppLanguage.Apply();

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
    {
        return AppBuilder.Configure<App>()
            .UseWin32().UseSkia().WithInterFont()
            .With(new FontManagerOptions
            {
                DefaultFamilyName = "fonts:Inter#Inter",
                FontFallbacks = Style.CjkFaces(AppLanguage.Active)
                    .Select(face => new FontFallback { FontFamily = new FontFamily(face) })
                    .ToArray(),
            })
            .LogToTrace(LogEventLevel.Warning);
    }
}
