/*
 * Drives a real MainWindow on the headless Skia platform with simulated mouse input at chart
 * positions computed from Γ. Toolbar buttons are clicked by raising their click events, and
 * dialogs are found among OwnedWindows after the dispatcher has run. The second class covers the
 * reference file, the sweep window and the PDF page. It calls MainWindow's public methods
 * directly, then calls Update where no event would run it.
 */
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Xunit;

namespace SmithMatch.Tests;

// What a user does, driven through the main window.
public class WindowTests
{
    static MainWindow Open()
    {
        var w = new MainWindow();
        w.Show();
        // One rendered frame lays out the window, so the controls have bounds before any point is
        // translated or hit.
        w.CaptureRenderedFrame();
        return w;
    }

    /// <summary>
    /// The click is raised directly on the first button with this content, without pointer input,
    /// in whichever window is passed as root.
    /// </summary>
    static void Press(ILogical root, string label) =>
        root.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // Where Γ lies on the chart, in window coordinates.
    static Point At(MainWindow w, Complex gamma) => w.chart.TranslatePoint(w.chart.ToScreen(gamma), w)!.Value;

    static void Click(MainWindow w, Complex gamma)
    {
        w.MouseDown(At(w, gamma), MouseButton.Left);
        w.MouseUp(At(w, gamma), MouseButton.Left);
    }

    // The window opened last over owner, once the dispatcher has shown it.
    static Window Dialog(Window owner)
    {
        Dispatcher.UIThread.RunJobs();
        return owner.OwnedWindows.Last();
    }

    static void SetValue(MainWindow w, int slot, string text)
    {
        // The task is discarded because it completes only when the modal value window closes, and
        // that happens only after a button below is pressed.
        _ = w.EditValue(slot);
        var win = Dialog(w);
        win.GetLogicalDescendants().OfType<TextBox>().Single().Text = text;
        // With valid text, OK sets the value, closes the window and calls Update; with invalid
        // text the window stays open under an error box.
        Press(win, "OK");
    }

    [AvaloniaFact]
    public void Start_ShowsChartAndEmptySchematic()
    {
        var w = Open();
        Assert.Equal("SmithMatch", w.Title);
        Assert.True(w.chart.Bounds.Width > 300 && w.chart.Bounds.Height > 300);
        Assert.Equal(SchematicControl.DrawingHeight, w.schematic.Bounds.Height);
        Assert.All(w.schematic.Slots, Assert.Null);
    }

    [AvaloniaFact]
    public void HoverZoomAndZ0_FollowTheCursorAndTheBox()
    {
        var w = Open();
        w.MouseMove(At(w, Rf.Gamma(new Complex(25, 0), 50)));
        // For 25 Ω at Z0 50, Γ = −1/3, so |Γ| is 0.333, VSWR is (4/3)/(2/3) = 2 and RL is 20·log10
        // 3 ≈ 9.5 dB.
        Assert.StartsWith("Z = 25 + j0 Ω  |Γ| = 0.333  VSWR 2.00  RL 9.5 dB", w.status.Text);
        Assert.NotNull(w.chart.CursorGamma);
        w.MouseMove(w.txtZ0.TranslatePoint(new Point(2, 2), w)!.Value);   // out of the chart
        Assert.Null(w.chart.CursorGamma);

        w.MouseWheel(At(w, 0), new Avalonia.Vector(0, 1));
        Assert.Equal(1.1, w.chart.Zoom, 6);

        // A click at Γ = 0 stores a 50 Ω point, and the point keeps that impedance when Z0
        // changes.
        Click(w, 0);
        w.txtZ0.Text = "75";
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(75, w.chart.Z0);
        // At Z0 75 the 50 Ω load gives Γ = −25/125 = −0.2 and VSWR 1.2/0.8 = 1.5.
        Assert.StartsWith("Zin = 50 + j0 Ω  VSWR 1.50", w.chart.InfoText);
        w.txtZ0.Text = "-3";   // ignored
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(75, w.chart.Z0);
    }

    [AvaloniaFact]
    public void ChartClicks_AddDataPoints_TheNewestIsTheLoad()
    {
        var w = Open();
        Click(w, 0);
        Click(w, Rf.Gamma(new Complex(100, 50), 50));
        Assert.Equal(2, w.chart.Points.Count);
        Assert.Equal(50, w.chart.Points[0].Z.Real, 0);
        Assert.Equal(100, w.chart.Points[1].Z.Real, 0);
        // With no reference loaded, LoadAt takes the newest point, 100 + j50, as the load.
        Assert.StartsWith("100 + j50", w.schematic.LoadText);
    }

    [AvaloniaFact]
    public void Network_MatchesALoadThroughTheValueWindow()
    {
        var w = Open();
        Click(w, Rf.Gamma(new Complex(25, 0), 50));
        Press(w, "Series L");
        Press(w, "Shunt C");
        // Series L, kind 1, goes to slot 2 − 1 + 3 = 4; shunt C, kind 0, goes to 2 − 0 + 6 = 8
        // because a series part now exists.
        Assert.Equal(ElementType.SeriesL, w.schematic.Slots[4]!.Type);
        Assert.Equal(ElementType.ShuntC, w.schematic.Slots[8]!.Type);
        // This is an L-section from 25 Ω to 50 Ω at 1 GHz. Q = √(50/25 − 1) = 1, so X = 25 Ω gives
        // L = 25/ω ≈ 3.979 nH. Then 25 + j25 has admittance 0.02 − j0.02 S, which ωC = 0.02 S
        // cancels with C ≈ 3.183 pF.
        SetValue(w, 4, "3.979n");
        SetValue(w, 8, "3.183 pF");

        Assert.Equal(3.183e-12, w.schematic.Slots[8]!.Value, 15);
        Assert.Equal(2, w.chart.Traces.Count);
        // Each part adds a chain point and the last one is dropped, leaving the single junction
        // between the two parts.
        Assert.Single(w.chart.ChainPoints);
        // Precision 1 allows for the values being given to only four digits.
        Assert.Equal(1, w.VswrAt(w.f)!.Value, 1);
        Assert.StartsWith("Zin = 50", w.chart.InfoText);
        Assert.EndsWith("VSWR 1.00", w.chart.InfoText);
        Assert.Equal(w.schematic.ZinText, Rf.FormatZ(w.Zin(w.chart.Points[^1].Z, w.f)));

        // Selecting the inductor shows its circle and arrows; a second click deselects it.
        w.schematic.SelectedSlot = 4;
        // Update is called here as the slot click handler would call it, to build the locus and
        // the hints.
        w.Update();
        Assert.NotNull(w.chart.Locus);
        Assert.Equal(new[] { "L+", "L−" }, w.chart.Hints.Select(h => h.label));
    }

    [AvaloniaFact]
    public void ValueWindow_RejectsBadText_AndCancelKeepsTheValue()
    {
        var w = Open();
        Press(w, "Shunt R");
        // Shunt R, kind 2, goes to slot 0 with R = Z0 = 50 Ω. Empty text fails TryParse, so OK
        // opens an error box and the value window stays open.
        SetValue(w, 0, "");
        // Single works because the error box is owned by the value window, not by the main window.
        var win = w.OwnedWindows.Single();
        Assert.Equal("SmithMatch", Dialog(win).Title);   // the error box over the value window
        Assert.True(win.IsVisible);
        Press(win, "Cancel");
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(50, w.schematic.Slots[0]!.Value);
        Assert.Empty(w.OwnedWindows);
    }

    [AvaloniaFact]
    public void SlotEvents_SelectDeselectAndRemove()
    {
        var w = Open();
        Click(w, 0);
        // Series C, kind 0, lands in slot 2 − 0 + 3 = 5.
        Press(w, "Series C");
        w.CaptureRenderedFrame();
        var part = w.schematic.TranslatePoint(new Point(30 + 72 * 4 / 5.0, 40), w)!.Value;
        w.MouseDown(part, MouseButton.Left); w.MouseUp(part, MouseButton.Left);
        Assert.Equal(5, w.schematic.SelectedSlot);
        Assert.NotNull(w.chart.Locus);
        part += new Point(15, 0);   // far enough from the first press not to count as a double-click
        w.MouseDown(part, MouseButton.Left); w.MouseUp(part, MouseButton.Left);
        Assert.Equal(-1, w.schematic.SelectedSlot);
        w.MouseDown(part, MouseButton.Right); w.MouseUp(part, MouseButton.Right);
        Assert.Null(w.schematic.Slots[5]);
        // The right click empties slot 5, so Update draws no trace, although the data point stays.
        Assert.Empty(w.chart.Traces);
    }

    [AvaloniaFact]
    public void AddButtons_FollowTheSlotRule()
    {
        var w = Open();
        Press(w, "Shunt C");    // no series part yet: before the series line
        Press(w, "Series R");
        Press(w, "Shunt L");    // now after it
        Press(w, "Shunt L");    // taken: selects the part there
        // Shunt C with no series part goes to slot 2, series R goes to 3, and shunt L, now after
        // the series line, goes to 2 − 1 + 6 = 7; the second shunt L finds 7 taken.
        Assert.Equal(new[] { 2, 3, 7 }, Enumerable.Range(0, 9).Where(i => w.schematic.Slots[i] != null));
        Assert.Equal(7, w.schematic.SelectedSlot);
        // New parts start at |X| = Z0 at f, or R = Z0.
        Assert.Equal(50, 1 / (2 * Math.PI * 1e9 * w.schematic.Slots[2]!.Value), 9);
        Assert.Equal(50, w.schematic.Slots[3]!.Value);
        Assert.Equal(50 / (2 * Math.PI * 1e9), w.schematic.Slots[7]!.Value, 15);
    }

    [AvaloniaFact]
    public void Zin_AppliesSeriesAndShuntParts()
    {
        var w = Open();
        double wC = 2 * Math.PI * 1e9;
        w.schematic.Slots[0] = new Element(ElementType.ShuntR, 100);
        w.schematic.Slots[5] = new Element(ElementType.SeriesC, 1 / (wC * 20));
        w.schematic.Slots[7] = new Element(ElementType.ShuntL, 30 / wC);
        // 100 ∥ 100 = 50, then − j20, then ∥ j30.
        var z = 1 / (1 / new Complex(50, -20) + 1 / new Complex(0, 30));
        // Slots act in index order 0, 5, 7, so the shunt R sees the load first; the result is
        // about 17.3 + j26.5 Ω.
        var zin = w.Zin(100, 1e9);
        Assert.Equal(z.Real, zin.Real, 9);
        Assert.Equal(z.Imaginary, zin.Imaginary, 9);
    }

    [AvaloniaFact]
    public void Locus_IsTheCircleThroughThePointBeforeThePart()
    {
        var w = Open();
        w.chart.Points.Add(new DataPoint(new Complex(30, 40)));
        foreach (ElementType type in Enum.GetValues<ElementType>())
        {
            // Clearing leaves exactly one part, and AddPart fills a slot without selecting it, so
            // FindIndex picks that slot.
            Array.Clear(w.schematic.Slots);
            w.AddPart(type);
            w.schematic.SelectedSlot = Array.FindIndex(w.schematic.Slots, e => e != null);
            w.Update();
            var (c, r) = w.chart.Locus!.Value;
            // For 30 + j40 at Z0 50, n = 0.6 + j0.8 and Γ = j0.5. A series C or L gives the
            // constant-r circle with centre 0.375 and radius 0.625, and |j0.5 − 0.375| = 0.625.
            var g = Rf.Gamma(new Complex(30, 40), 50);
            Assert.Equal(r, (g - c).Magnitude, 9);
            // The part only moves z along the circle: its end lies on it too.
            Assert.Equal(r, (Rf.Gamma(w.chart.Traces[0][^1], 50) - c).Magnitude, 9);
        }
        // Without reactance a series R has no circle: radius 0, drawn as the real axis.
        Array.Clear(w.schematic.Slots);
        w.AddPart(ElementType.SeriesR);
        // 80 Ω is added after 30 + j40, so it becomes the load, with n = 1.6 and x = 0.
        w.chart.Points.Add(new DataPoint(80));
        w.schematic.SelectedSlot = 3;
        w.Update();
        Assert.Equal(0, w.chart.Locus!.Value.r);
    }
}

// The reference file, the sweep and the printed page.
public class ReferenceSweepPrintTests
{
    static string S1p(string text)
    {
        string path = Path.Combine(Path.GetTempPath(), "SmithMatch-test-" + Guid.NewGuid() + ".s1p");
        File.WriteAllText(path, text);
        return path;
    }

    [AvaloniaFact]
    public async Task Reference_IsReadInterpolatedAndMatched()
    {
        var w = new MainWindow();
        w.Show();
        w.chart.Points.Add(new DataPoint(new Complex(10, 5)));
        // Γ = 0 and Γ = 1/3 with R 50: 50 Ω and 100 Ω.
        await w.OpenReference(S1p("# MHz S RI R 50\n500 0 0\n1500 0.3333333333333333 0\n"));
        Assert.EndsWith(".s1p", w.chart.ReferenceName);
        // Γ = 1/3 with R 50 gives 50 · (4/3)/(2/3) = 100 Ω.
        Assert.Equal(100, w.chart.Reference[1].z.Real, 6);
        Assert.Equal(75, w.LoadAt(1e9)!.Value.Real, 6);        // halfway between its points
        Assert.Equal(10, w.LoadAt(2e9)!.Value.Real);           // outside the file: the data point
        Assert.Empty(w.chart.ReferenceMatched);
        Assert.StartsWith("75 + j0", w.schematic.LoadText);

        w.AddPart(ElementType.SeriesR);
        // The series R starts at R = Z0 = 50 Ω and adds that to both reference impedances, giving
        // 100 and 150.
        Assert.Equal(new[] { 100.0, 150 }, w.chart.ReferenceMatched.Select(z => Math.Round(z.Real, 6)));
        Assert.Equal(75, w.chart.Traces[0][0].Real, 6);   // the path starts on the curve at f

        // A file without data gives an error box and keeps the old reference.
        var open = w.OpenReference(S1p("! nothing\n"));
        // open isn't awaited yet because it waits on the error box; the dispatcher shows the box,
        // and the box is closed below.
        Dispatcher.UIThread.RunJobs();
        Assert.Contains("no S11 data", w.OwnedWindows.Single().GetLogicalDescendants()
            .OfType<SelectableTextBlock>().Single().Text);
        Assert.Equal(2, w.chart.Reference.Count);
        w.OwnedWindows.Single().Close();
        await open;
    }

    [AvaloniaFact]
    public void Sweep_ShowsVswrOfTheLoadAndFollowsChanges()
    {
        var w = new MainWindow();
        w.Show();
        Assert.Null(w.VswrAt(1e9));   // no load: the sweep says "Add a datapoint first."
        w.GetLogicalDescendants().OfType<Button>().First(b => (string?)b.Content == "Sweep…")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.NotNull(w.sweep);
        Assert.True(w.sweep!.IsVisible);
        // The range runs from 0.8 to 1.2 times f.
        Assert.Equal((0.8e9, 1.2e9, 5.0), w.sweep.Range);
        w.chart.Points.Add(new DataPoint(100));
        w.Update();
        // 100 Ω at Z0 50 with no parts gives Γ = 1/3 and VSWR 2.
        Assert.Equal(2, w.VswrAt(1e9)!.Value, 9);
        w.sweep.Close();
        Assert.Null(w.sweep);
    }

    [AvaloniaFact]
    public async Task Pdf_IsOneA4PageWithTheChosenOptions()
    {
        var w = new MainWindow();
        w.Show();
        w.chart.Points.Add(new DataPoint(new Complex(25, 10)));
        w.AddPart(ElementType.SeriesL);
        w.chart.Zoom = 2;
        string all = Path.GetTempFileName(), some = Path.GetTempFileName();
        await w.WritePdf(all, new PrintOptions());
        await w.WritePdf(some, new PrintOptions { YGrid = false, Labels = false });

        var pdf = File.ReadAllText(all);
        Assert.StartsWith("%PDF", pdf);
        // 595 × 842 points is A4, the page size WritePdf uses.
        Assert.Contains("/MediaBox [0 0 595 842]", pdf);
        // Fewer things drawn, a smaller page; the screen keeps its own settings.
        Assert.True(new FileInfo(some).Length < new FileInfo(all).Length);
        Assert.True(w.chart.ShowAdmittance && w.chart.ShowLabels);
        Assert.Equal(2, w.chart.Zoom);
    }
}
