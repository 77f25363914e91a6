using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Skia.Helpers;
using ObnoTec;
using SkiaSharp;

namespace SmithMatch;

/// <summary>
/// The main window: the toolbar, the chart, the schematic below it and the status line. It
/// holds the design (the load, the network, f and Z0) and hands every change on to the chart,
/// the schematic and an open sweep window.
/// </summary>
public class MainWindow : Window
{
    public readonly SmithChartControl chart = new();
    public readonly SchematicControl schematic = new();
    public readonly TextBox txtZ0 = new() { Width = 70, Text = "50" };
    public readonly TextBox txtF = new() { Width = 90, Text = "1G" };
    public readonly TextBlock status = new() { Margin = new Thickness(6, 2, 6, 4) };
    public SweepForm? sweep;
    public double f = 1e9;   // the design frequency in Hz

    private const int Steps = 40;   // points per trace and per hint curve
    private static readonly Size A4 = new(595, 842);   // in points

    public MainWindow()
    {
        Title = "SmithMatch";
        Width = 1000;
        Height = 950;

        var bar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 6, 6, 4) };
        bar.Children.Add(SweepForm.FieldLabel("Z0 [Ω]", 0)); bar.Children.Add(txtZ0);
        bar.Children.Add(SweepForm.FieldLabel("f [Hz]", 12)); bar.Children.Add(txtF);
        void Add(string label, Action act)
        {
            var b = new Button { Content = label, Margin = new Thickness(8, 0, 0, 0) };
            b.Click += (_, _) => act();
            bar.Children.Add(b);
        }
        Add("Series C", () => AddPart(ElementType.SeriesC));
        Add("Series L", () => AddPart(ElementType.SeriesL));
        Add("Series R", () => AddPart(ElementType.SeriesR));
        Add("Shunt C", () => AddPart(ElementType.ShuntC));
        Add("Shunt L", () => AddPart(ElementType.ShuntL));
        Add("Shunt R", () => AddPart(ElementType.ShuntR));
        Add("Open…", async () => await Open());
        Add("Sweep…", ShowSweep);
        Add("Print…", async () => await Print());

        // As in SweepForm, a box that doesn't hold a value above zero is ignored until it does.
        txtZ0.TextChanged += (_, _) => { if (Eng.TryParse(txtZ0.Text, out double v) && v > 0) { chart.Z0 = v; Update(); } };
        txtF.TextChanged += (_, _) => { if (Eng.TryParse(txtF.Text, out double v) && v > 0) { f = v; Update(); } };

        chart.GammaHover += g => status.Text = $"Z = {Rf.FormatZ(ToZ(g))}  |Γ| = {g.Magnitude:0.000}  " +
                                               $"VSWR {Rf.Vswr(g):0.00}  RL {Rf.ReturnLoss(g):0.0} dB";
        chart.GammaClick += g => { chart.Points.Add(new DataPoint(ToZ(g))); Update(); };

        schematic.SlotClicked += i => { schematic.SelectedSlot = schematic.SelectedSlot == i ? -1 : i; Update(); };
        schematic.SlotDoubleClicked += async i => await EditValue(i);
        schematic.SlotRightClicked += i =>
        {
            schematic.Slots[i] = null;
            if (schematic.SelectedSlot == i) schematic.SelectedSlot = -1;
            Update();
        };

        schematic.Height = SchematicControl.DrawingHeight;
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(status, Dock.Bottom);
        DockPanel.SetDock(schematic, Dock.Bottom);
        Content = new DockPanel { Children = { bar, status, schematic, chart } };
    }

    private Complex ToZ(Complex gamma) => chart.Z0 * (1 + gamma) / (1 - gamma);

    // slot % 3 is 0 R, 1 L, 2 C (the reverse of ElementType's order); slots 3–5 are series. A
    // shunt part goes before the series line until the network has one, then after it.
    public void AddPart(ElementType type)
    {
        var s = schematic.Slots;
        int kind = (int)type % 3;
        int slot = 2 - kind + (type <= ElementType.SeriesR ? 3 : s[3..6].Any(e => e != null) ? 6 : 0);
        if (s[slot] != null) schematic.SelectedSlot = slot;
        else
        {
            // A new part starts at |X| = Z0 at f, or R = Z0.
            double w = 2 * Math.PI * f, z0 = chart.Z0;
            s[slot] = new Element(type, kind switch { 0 => 1 / (w * z0), 1 => z0 / w, _ => z0 });
        }
        Update();
    }

    // R, jωL or 1/(jωC) at freq.
    private static Complex PartZ(Element e, double freq) => ((int)e.Type % 3) switch
    {
        0 => 1 / (Complex.ImaginaryOne * 2 * Math.PI * freq * e.Value),
        1 => Complex.ImaginaryOne * 2 * Math.PI * freq * e.Value,
        _ => e.Value,
    };

    // z seen through one part whose effect is scaled by t: 0 is no part at all, 1 the part.
    private static Complex Through(Complex z, Element e, double freq, double t = 1) =>
        e.Type <= ElementType.SeriesR ? z + t * PartZ(e, freq) : 1 / (1 / z + t / PartZ(e, freq));

    // The network's input impedance for the load z: the parts act in slot order.
    public Complex Zin(Complex z, double freq)
    {
        foreach (var e in schematic.Slots)
            if (e != null) z = Through(z, e, freq);
        return z;
    }

    // The load at freq: the reference, interpolated, where the file covers freq; else the
    // newest data point; else none.
    public Complex? LoadAt(double freq)
    {
        var r = chart.Reference;
        for (int k = 0; k + 1 < r.Count; k++)
            if (r[k].f <= freq && freq <= r[k + 1].f)
                return r[k].z + (r[k + 1].z - r[k].z) * ((freq - r[k].f) / (r[k + 1].f - r[k].f));
        return chart.Points.Count > 0 ? chart.Points[^1].Z : null;
    }

    public double? VswrAt(double freq) =>
        LoadAt(freq) is Complex z ? Rf.Vswr(Rf.Gamma(Zin(z, freq), chart.Z0)) : null;

    // Recomputes all that follows from the load, the network, f and Z0.
    public void Update()
    {
        chart.Traces.Clear(); chart.ChainPoints.Clear(); chart.Hints.Clear();
        chart.Locus = null;
        chart.InfoText = schematic.LoadText = schematic.ZinText = "";
        bool parts = schematic.Slots.Any(e => e != null);
        chart.ReferenceMatched = parts ? chart.Reference.Select(r => Zin(r.z, r.f)).ToList() : new();
        if (LoadAt(f) is Complex z)
        {
            schematic.LoadText = Rf.FormatZ(z);
            for (int i = 0; i < 9; i++)
            {
                if (schematic.Slots[i] is not Element e) continue;
                var from = z;
                chart.Traces.Add(Curve(k => Through(from, e, f, k)));
                if (i == schematic.SelectedSlot) ShowMoves(z, e);
                z = Through(z, e, f);
                chart.ChainPoints.Add(z);
            }
            // The junctions lie between parts, so the last part's end is not one.
            if (parts) chart.ChainPoints.RemoveAt(chart.ChainPoints.Count - 1);
            schematic.ZinText = Rf.FormatZ(z);
            chart.InfoText = $"Zin = {Rf.FormatZ(z)}  VSWR {Rf.Vswr(Rf.Gamma(z, chart.Z0)):0.00}";
        }
        chart.InvalidateVisual();
        schematic.InvalidateVisual();
        sweep?.RefreshPlot();
    }

    // Steps + 1 points of a curve for k running from 0 to 1.
    private static List<Complex> Curve(Func<double, Complex> at) =>
        Enumerable.Range(0, Steps + 1).Select(k => at(k / (double)Steps)).ToList();

    // For the selected part, with z the impedance before it: the circle that it moves z along
    // (r + jx = z/Z0, g + jb = Z0/z) and arrows for its value raised and lowered.
    private void ShowMoves(Complex z, Element e)
    {
        Complex n = z / chart.Z0, y = 1 / n;
        chart.Locus = (int)e.Type switch
        {
            0 or 1 => (new Complex(n.Real / (1 + n.Real), 0), 1 / (1 + n.Real)),          // constant r
            2 => n.Imaginary == 0 ? (Complex.Zero, 0.0)                                    // constant x
                 : (new Complex(1, 1 / n.Imaginary), 1 / Math.Abs(n.Imaginary)),
            3 or 4 => (new Complex(-y.Real / (1 + y.Real), 0), 1 / (1 + y.Real)),         // constant g
            _ => y.Imaginary == 0 ? (Complex.Zero, 0.0)                                    // constant b
                 : (new Complex(-1, -1 / y.Imaginary), 1 / Math.Abs(y.Imaginary)),
        };
        string letter = "CLR"[(int)e.Type % 3].ToString();
        chart.Hints.Add((Curve(k => Through(z, e with { Value = e.Value * (1 + k) }, f)), letter + "+"));
        chart.Hints.Add((Curve(k => Through(z, e with { Value = e.Value / (1 + k) }, f)), letter + "−"));
    }

    // A small fixed dialog window, built as Dialogs builds its own.
    private static Window Small(string title, params Control[] children)
    {
        var panel = new StackPanel { Margin = new Thickness(18, 16, 18, 12), Spacing = 6 };
        panel.Children.AddRange(children);
        return new Window
        {
            Title = title, SizeToContent = SizeToContent.WidthAndHeight, CanResize = false, ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel,
        };
    }

    private static StackPanel ButtonBar(params Button[] buttons)
    {
        var bar = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8, Margin = new Thickness(0, 10, 0, 0) };
        bar.Children.AddRange(buttons);
        return bar;
    }

    // The value window: the part's value with its unit; OK takes it only when it is above zero.
    public async Task EditValue(int slot)
    {
        if (schematic.Slots[slot] is not Element e) return;
        var box = new TextBox { Width = 180, Text = Eng.Format(e.Value) + e.Unit };
        var ok = new Button { Content = "OK", MinWidth = 80, IsDefault = true };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, IsCancel = true };
        var win = Small("Value", box, ButtonBar(ok, cancel));
        ok.Click += async (_, _) =>
        {
            if (Eng.TryParse(box.Text, out double v) && v > 0)
            {
                schematic.Slots[slot] = e with { Value = v };
                win.Close();
                Update();
            }
            else await Dialogs.Show(win, $"\"{box.Text}\" is not a value above zero in {e.Unit}.", icon: MsgIcon.Error);
        };
        cancel.Click += (_, _) => win.Close();
        await Dialogs.ShowModal(win, this);
    }

    private async Task Open()
    {
        string? path = await Dialogs.OpenFile(this, "Open reference", "Touchstone|*.s1p");
        if (path != null) await OpenReference(path);
    }

    // The file's S11 as impedances with its own reference resistance; a file that can't be
    // read leaves the old reference in place.
    public async Task OpenReference(string path)
    {
        try
        {
            var t = Touchstone.ReadS1p(path);
            chart.Reference = t.FrequencyHz.Zip(t.S11, (fr, s) => (fr, t.ReferenceOhm * (1 + s) / (1 - s))).ToList();
            chart.ReferenceName = Path.GetFileName(path);
            Update();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            await Dialogs.Show(this, ex.Message, icon: MsgIcon.Error);
        }
    }

    private void ShowSweep()
    {
        if (sweep != null) { sweep.Activate(); return; }
        sweep = new SweepForm(VswrAt, () => f);
        sweep.Closed += (_, _) => sweep = null;
        // Beside the main window, so that both show while the network is tuned.
        sweep.Position = new PixelPoint(Position.X + (int)Bounds.Width + 8, Position.Y);
        sweep.Show(this);
    }

    private async Task Print()
    {
        var o = new PrintOptions();
        var checks = new List<Control>();
        void Check(string label, Action<bool> set)
        {
            var c = new CheckBox { Content = label, IsChecked = true };
            c.IsCheckedChanged += (_, _) => set(c.IsChecked == true);
            checks.Add(c);
        }
        Check("Impedance grid", v => o.ZGrid = v);
        Check("Admittance grid", v => o.YGrid = v);
        Check("Labels", v => o.Labels = v);
        Check("Traces", v => o.Traces = v);
        Check("Arrows", v => o.Arrows = v);
        Check("Data points", v => o.Points = v);
        Check("Info box", v => o.InfoBox = v);

        var action = PrintAction.None;
        var buttons = new (string Label, PrintAction Action)[] { ("Print", PrintAction.Print), ("Export PDF", PrintAction.ExportPdf), ("Cancel", PrintAction.None) }
            .Select(p => new Button { Content = p.Label, MinWidth = 80, IsCancel = p.Action == PrintAction.None, Tag = p.Action }).ToArray();
        var win = Small("Print", [.. checks, ButtonBar(buttons)]);
        foreach (var b in buttons)
            b.Click += (_, _) => { action = (PrintAction)b.Tag!; win.Close(); };
        await Dialogs.ShowModal(win, this);

        if (action == PrintAction.ExportPdf)
        {
            string? path = await Dialogs.SaveFile(this, "Export PDF", "PDF|*.pdf", "SmithMatch.pdf");
            if (path == null) return;
            await WritePdf(path, o);
            Dialogs.RevealFile(path);
        }
        else if (action == PrintAction.Print)
        {
            // No printer is driven from here: the system's PDF viewer prints the page.
            string path = Path.Combine(Path.GetTempPath(), "SmithMatch.pdf");
            await WritePdf(path, o);
            if (!Dialogs.OpenPath(path))
                await Dialogs.Show(this, "No program could be started to print " + path + ".", icon: MsgIcon.Error);
        }
    }

    // One A4 page: the chart on top, the schematic below it, the sweep around f at the bottom.
    public async Task WritePdf(string path, PrintOptions o)
    {
        var page = new Page(this, o);
        page.Measure(A4);
        page.Arrange(new Rect(A4));
        using var stream = File.Create(path);
        using var doc = SKDocument.CreatePdf(stream);
        await DrawingContextHelper.RenderAsync(doc.BeginPage((float)A4.Width, (float)A4.Height), page);
        doc.EndPage();
        doc.Close();
    }

    private class Page : Control
    {
        private readonly MainWindow owner;
        private readonly PrintOptions options;
        public Page(MainWindow owner, PrintOptions options) { this.owner = owner; this.options = options; }

        public override void Render(DrawingContext dc)
        {
            owner.chart.PaintForPrint(dc, new Rect(57.5, 25, 480, 480), options);
            owner.schematic.PaintForPrint(dc, 40, 520, 110, 515);
            SweepForm.DrawSweep(dc, new Rect(40, 640, 515, 190), owner.f * 0.8, owner.f * 1.2, 5, owner.VswrAt, owner.f);
        }
    }
}
