using System.Globalization;

namespace SmithMatch;

// Engineering notation with SI prefixes, both ways: what the chart, the schematic and the
// boxes show, and what the boxes accept.
public static class Eng
{
    private const string Prefixes = "fpnµm kMGT";   // 1e-15 … 1e12; the blank is no prefix
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Format(double v) => Format(v, 3);

    // More digits, so that a frequency box reads back exactly what it shows.
    public static string FormatFreq(double v) => Format(v, 6);

    private static string Format(double v, int digits)
    {
        if (v == 0 || !double.IsFinite(v)) return v.ToString(Inv);
        // Rounded first, so that 999.9 turns into 1k rather than 1000.
        v = double.Parse(v.ToString("G" + digits, Inv), Inv);
        int e = Math.Clamp((int)Math.Floor(Math.Log10(Math.Abs(v)) / 3), -5, 4);
        string p = Prefixes[e + 5].ToString().Trim();
        return (v / Math.Pow(1000, e)).ToString("G" + digits, Inv) + p;
    }

    // "2G", "2.4 GHz", "100p", "50", "1.5 kΩ": a number, then an optional prefix and unit.
    public static bool TryParse(string? text, out double value)
    {
        value = 0;
        string s = (text ?? "").Trim();
        foreach (string unit in new[] { "Hz", "F", "H", "Ω" })
            if (s.EndsWith(unit, StringComparison.Ordinal)) { s = s[..^unit.Length].TrimEnd(); break; }
        double scale = 1;
        int k = s.Length > 0 ? Prefixes.IndexOf(s[^1]) : -1;
        if (k >= 0 && s[^1] != ' ') { scale = Math.Pow(1000, k - 5); s = s[..^1].TrimEnd(); }
        if (!double.TryParse(s, NumberStyles.Float, Inv, out double v) || !double.IsFinite(v)) return false;
        value = v * scale;
        return true;
    }
}
