/*
 * Parses a one-port Touchstone text file into index-aligned frequency and complex S11 arrays plus
 * a reference impedance. Text after '!' is dropped from each line. A '#' option line sets the
 * frequency unit, the data format and the reference resistance. Each later numeric line is
 * converted with the settings in force at that point. The result is built in a single pass, and an
 * exception is thrown if no data line was found.
 */
using System.Globalization;
using System.Numerics;

namespace SmithMatch
{
    /// <summary>
    /// S-parameters for the reflection test, read from a Touchstone file (*.s1p —
    /// S11 vs. frequency; saving formats of network analyzers). Only the first
    /// value pair of each data line is read.
    /// </summary>
    public static class Touchstone
    {
        /// <summary>
        /// S11[i] belongs to FrequencyHz[i], in file order; the entries are not sorted.
        /// </summary>
        public sealed record Trace(double[] FrequencyHz, Complex[] S11, double ReferenceOhm);

        public static Trace ReadS1p(string path)
        {
            // These defaults apply when the option line is missing or leaves a field out: GHz, MA
            // and 50 Ω.
            double unit = 1e9;          // GHz by default
            double r0 = 50;
            string fmt = "MA";          // RI | MA | DB
            var fs = new List<double>();
            var sv = new List<Complex>();

            foreach (string raw in File.ReadLines(path))
            {
                string line = raw.Split('!')[0].Trim();   // comments
                if (line.Length == 0) continue;
                if (line.StartsWith('#'))
                {
                    // Tokens are uppercased, so "mhz" or "Ri" also match; other tokens, such as
                    // the parameter letter S, are skipped.
                    var tok = line[1..].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(t => t.ToUpperInvariant()).ToList();
                    for (int i = 0; i < tok.Count; i++)
                    {
                        switch (tok[i])
                        {
                            case "HZ": unit = 1; break;
                            case "KHZ": unit = 1e3; break;
                            case "MHZ": unit = 1e6; break;
                            case "GHZ": unit = 1e9; break;
                            case "RI": case "MA": case "DB": fmt = tok[i]; break;
                            case "R":
                                // The token after R is its value; a missing, unparsable or
                                // non-positive value keeps the previous reference.
                                if (i + 1 < tok.Count && double.TryParse(tok[i + 1],
                                        NumberStyles.Float, CultureInfo.InvariantCulture, out double rr) && rr > 0)
                                    r0 = rr;
                                break;
                        }
                    }
                    continue;
                }
                var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Lines with fewer than three fields or a non-numeric value among the first three
                // are skipped silently, and extra columns are ignored.
                if (f.Length >= 3
                    && double.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double fv)
                    && double.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                    && double.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
                {
                    fs.Add(fv * unit);
                    // DB gives a magnitude of 10^(dB/20), so −20 dB at 90° becomes 0.1 at π/2,
                    // which is 0.1j; MA uses the magnitude directly; angles are in degrees in
                    // both.
                    sv.Add(fmt switch
                    {
                        "RI" => new Complex(x, y),
                        "DB" => Complex.FromPolarCoordinates(Math.Pow(10, x / 20), y * Math.PI / 180),
                        _ => Complex.FromPolarCoordinates(x, y * Math.PI / 180),
                    });
                }
            }
            if (fs.Count == 0)
                throw new InvalidDataException("The file has no S11 data lines (frequency and two numbers per line).");
            return new Trace(fs.ToArray(), sv.ToArray(), r0);
        }
    }
}
