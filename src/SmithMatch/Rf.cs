using System.Numerics;

namespace SmithMatch;

// The reflection arithmetic shared by the chart, the status line and the sweep.
public static class Rf
{
    public static Complex Gamma(Complex z, double z0) => (z - z0) / (z + z0);

    // "25 + j10 Ω" or "25 − j10 Ω".
    public static string FormatZ(Complex z) =>
        Eng.Format(z.Real) + (z.Imaginary < 0 ? " − j" : " + j") + Eng.Format(Math.Abs(z.Imaginary)) + " Ω";

    public static double ReturnLoss(Complex gamma) => -20 * Math.Log10(gamma.Magnitude);

    // A total (or active) reflection has no finite VSWR.
    public static double Vswr(Complex gamma) =>
        gamma.Magnitude >= 1 ? double.PositiveInfinity : (1 + gamma.Magnitude) / (1 - gamma.Magnitude);
}
