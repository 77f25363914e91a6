using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;
using ObnoTec;

namespace SmithMatch
{
    // Element kind: 0 = series capacitor, 1 = series inductor, 2 = series R,
    //               3 = shunt capacitor,  4 = shunt inductor,  5 = shunt resistor.
    public enum ElementType { SeriesC, SeriesL, SeriesR, ShuntC, ShuntL, ShuntR }

    // What the caller wants done with a collected print job (PDF or printer).
    public enum PrintAction { None, Print, ExportPdf }

    // One part of the matching network; Value is in F, H or Ω, as Unit says.
    public sealed record Element(ElementType Type, double Value)
    {
        public string Unit => ((int)Type % 3) switch { 0 => "F", 1 => "H", _ => "Ω" };
    }

    // A point the user placed on the chart. Z is in ohms, so it keeps its place when Z0 changes.
    public sealed record DataPoint(Complex Z);

    // What goes on paper; everything is printed unless the user unticks it.
    public class PrintOptions
    {
        public bool ZGrid = true, YGrid = true, Labels = true, Traces = true,
                    Arrows = true, Points = true, InfoBox = true;
    }

    public class App : Application
    {
        public override void Initialize()
        {
            Styles.Add(new FluentTheme());
            Dialogs.DefaultTitle = "SmithMatch";
        }

        public override void OnFrameworkInitializationCompleted()
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
                desktop.MainWindow = new MainWindow();
            base.OnFrameworkInitializationCompleted();
        }

        [STAThread]
        public static void Main(string[] args) => AppBuilder.Configure<App>()
            .UsePlatformDetect().WithInterFont().StartWithClassicDesktopLifetime(args);
    }
}
