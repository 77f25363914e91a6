using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ObnoTec;

namespace SmithMatch
{
    // Element kind: 0 = series capacitor, 1 = series inductor, 2 = series R,
    //               3 = shunt capacitor,  4 = shunt inductor,  5 = shunt resistor.
    public enum ElementType { SeriesC, SeriesL, SeriesR, ShuntC, ShuntL, ShuntR }

    // What the caller wants done with a collected print job (PDF or printer).
    public enum PrintAction { None, Print, ExportPdf }
}
