using System.Globalization;

namespace SmithMatch;

// The stock parts of the design kits: E12 values in 0402, capacitors 1 pF–82 pF, inductors
// 1 nH–82 nH and resistors 10 Ω–8.2 kΩ, the same parts for series and shunt use.
public static class Kits
{
    private static readonly double[] E12 = { 1.0, 1.2, 1.5, 1.8, 2.2, 2.7, 3.3, 3.9, 4.7, 5.6, 6.8, 8.2 };

    // The part number of the kit part with this value, or null when no kit holds it.
    public static string? PartNumber(ElementType type, double value)
    {
        // (kind prefix, value of one unit, its code letter, decades of the kit in that unit)
        var (kind, unit, letter, decades) = ((int)type % 3) switch
        {
            0 => ("C", 1e-12, "p", new[] { 1.0, 10 }),
            1 => ("L", 1e-9, "n", new[] { 1.0, 10 }),
            _ => value < 999.5 ? ("R", 1.0, "R", new[] { 10.0, 100 }) : ("R", 1e3, "k", new[] { 1.0 }),
        };
        string wanted = value.ToString("G3", CultureInfo.InvariantCulture);
        foreach (double d in decades)
            foreach (double e in E12)
            {
                double m = Math.Round(e * d, 1);
                if ((m * unit).ToString("G3", CultureInfo.InvariantCulture) != wanted) continue;
                // IEC 60062: the letter stands for the decimal point, or follows a whole number.
                string code = m < 10 ? m.ToString("0.0", CultureInfo.InvariantCulture).Replace(".", letter)
                                     : m.ToString("0", CultureInfo.InvariantCulture) + letter;
                return kind + "0402-" + code;
            }
        return null;
    }
}
