/*
 * Checks the static helpers with no window: Eng's notation both ways, Rf's reflection formulas,
 * Kits' part numbers and the Touchstone reader, which Read feeds through temporary files.
 */
using System.Numerics;
using Xunit;

namespace SmithMatch.Tests;

// The rules under the window: notation, reflection arithmetic, the kits and the file reader.
public class RuleTests
{
    [Fact]
    public void Eng_FormatsWithPrefixes()
    {
        Assert.Equal("10", Eng.Format(10));
        Assert.Equal("4m", Eng.Format(0.004));
        Assert.Equal("2.2p", Eng.Format(2.2e-12));
        Assert.Equal("1k", Eng.Format(999.9));   // rounded before the prefix is chosen
        // Math.Abs lets a negative value pick its prefix: log10(47e-6) ≈ −4.33, divided by 3 and
        // floored, gives −2, which is the µ entry.
        Assert.Equal("-47µ", Eng.Format(-47e-6));
        Assert.Equal("0", Eng.Format(0));
        // G6 first rounds 1234567 to 1234570, so the prefix is M and the mantissa is 1.23457.
        Assert.Equal("1.23457M", Eng.FormatFreq(1234567));
        Assert.Equal("1.92G", Eng.FormatFreq(1.92e9));
    }

    [Theory]
    [InlineData("2G", 2e9)]
    [InlineData(" 2.4 GHz ", 2.4e9)]
    [InlineData("100p", 100e-12)]
    [InlineData("3.3pF", 3.3e-12)]
    [InlineData("1 F", 1)]          // the unit farad, not femto
    [InlineData("1f", 1e-15)]
    [InlineData("10 kΩ", 1e4)]
    [InlineData("4.7µH", 4.7e-6)]
    [InlineData("50", 50)]
    [InlineData("1e3", 1000)]
    public void Eng_ParsesNumbersWithPrefixesAndUnits(string text, double expected)
    {
        Assert.True(Eng.TryParse(text, out double v));
        // The tolerance is relative because v times a power of 1000 may differ from the literal in
        // its last bits.
        Assert.Equal(expected, v, expected * 1e-12);
    }

    /// <summary>
    /// Each case fails: null becomes empty, "k" leaves nothing once its prefix is cut, "5 x" ends
    /// in no prefix, and "NaN" parses but is not finite.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("k")]
    [InlineData("abc")]
    [InlineData("5 x")]
    [InlineData("NaN")]
    public void Eng_RejectsGarbage(string? text) => Assert.False(Eng.TryParse(text, out _));

    [Fact]
    public void Rf_ReflectionFormulas()
    {
        Assert.Equal(new Complex(-1 / 3.0, 0), Rf.Gamma(25, 50));
        Assert.Equal("25 + j10 Ω", Rf.FormatZ(new Complex(25, 10)));
        Assert.Equal("25 − j10 Ω", Rf.FormatZ(new Complex(25, -10)));
        Assert.Equal(20, Rf.ReturnLoss(new Complex(0, 0.1)), 9);
        // |Γ| = 0.5 gives 1.5/0.5 = 3, and at |Γ| = 1 the infinite branch is taken.
        Assert.Equal(3, Rf.Vswr(new Complex(-0.5, 0)), 9);
        Assert.Equal(double.PositiveInfinity, Rf.Vswr(Complex.One));
    }

    [Fact]
    public void Kits_FindStockPartsOnly()
    {
        Assert.Equal("C0402-1p5", Kits.PartNumber(ElementType.SeriesC, 1.5e-12));
        // Values are matched by their G3 strings, so 3.3001e-12 and 3.3 × 1e-12 both read 3.3E-12.
        Assert.Equal("C0402-3p3", Kits.PartNumber(ElementType.ShuntC, 3.3001e-12));   // same 3 digits
        Assert.Equal("L0402-10n", Kits.PartNumber(ElementType.ShuntL, 10e-9));
        Assert.Equal("L0402-1n0", Kits.PartNumber(ElementType.SeriesL, 1e-9));
        // 4700 is at least 999.5, so kΩ is the unit and 4.7 gives 4k7; 47 stays in ohms and gives
        // 47R.
        Assert.Equal("R0402-4k7", Kits.PartNumber(ElementType.SeriesR, 4700));
        Assert.Equal("R0402-47R", Kits.PartNumber(ElementType.ShuntR, 47));
        Assert.Null(Kits.PartNumber(ElementType.SeriesC, 3.183e-12));   // between kit values
        // The inductor kit ends at 8.2 × 10 = 82 nH.
        Assert.Null(Kits.PartNumber(ElementType.SeriesL, 100e-9));      // past the kit
        Assert.Null(Kits.PartNumber(ElementType.ShuntR, 4.7));
    }

    static Touchstone.Trace Read(string text)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        try { return Touchstone.ReadS1p(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void Touchstone_ReadsUnitsFormatsAndOptions()
    {
        var ri = Read("! a comment\n# MHz S RI R 75\n100 0.5 -0.5 ! trailing\n200 0.1\n\n300 0 0.2\n");
        Assert.Equal(new[] { 100e6, 300e6 }, ri.FrequencyHz);   // the short line is skipped
        Assert.Equal(new Complex(0.5, -0.5), ri.S11[0]);
        Assert.Equal(75, ri.ReferenceOhm);

        var db = Read("# khz db\n1 -20 90\n");
        Assert.Equal(1e3, db.FrequencyHz[0]);
        // −20 dB is a magnitude of 0.1, and at 90° all of it is imaginary.
        Assert.Equal(0.1, db.S11[0].Imaginary, 12);
        Assert.Equal(50, db.ReferenceOhm);

        var ma = Read("# R -5\n2 0.5 180\n");   // GHz, MA and 50 Ω by default; a bad R is ignored
        Assert.Equal(2e9, ma.FrequencyHz[0]);
        Assert.Equal(-0.5, ma.S11[0].Real, 12);
        Assert.Equal(50, ma.ReferenceOhm);

        Assert.Throws<InvalidDataException>(() => Read("! only comments\n# MHz S RI R 50\n"));
    }
}
