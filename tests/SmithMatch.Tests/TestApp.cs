using Avalonia;
using Avalonia.Headless;
using SmithMatch;

[assembly: AvaloniaTestApplication(typeof(SmithMatch.Tests.TestApp))]

namespace SmithMatch.Tests;

// The program's own App, drawn by Skia without a display, with the Inter font for text.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).WithInterFont();
}
