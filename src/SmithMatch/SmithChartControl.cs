using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace SmithMatch;

public class SmithChartControl : Control
{
    // === Live state ===
    public double Z0 = 50;
    public bool ShowImpedance = true, ShowAdmittance = true, ShowLabels = true,
                ShowTraces = true, ShowHints = true, ShowPoints = true, ShowInfo = true;
    public double Zoom = 1.0;
    public List<DataPoint> Points = new();
    public List<(double f, Complex z)> Reference = new();
    public List<Complex> ReferenceMatched = new();   // predictions with the active network included
    public string ReferenceName = "";
    public bool SmoothReference = true;   // average neighbouring points of the reference curve
    public List<List<Complex>> Traces = new();
    public List<Complex> ChainPoints = new(); // junctions between consecutive components
    public Complex? CursorGamma;
    public (Complex center, double r)? Locus;
    public string InfoText = "";
    public List<(List<Complex> h, string label)> Hints = new();

    private const int SmoothHalfWindow = 4;
    private Size area;
    private bool printing;   // draw for paper: no cursor, no tooltip
    private bool tipMatched; // the tip on the matched curve, if both exist
    private const double TipDistance = 10;   // how close to a trace before its readout appears
    private bool pressed; // a left-button press inside the chart, awaiting its release
    private const double HintLength = 45;    // screen length of a hint arrow, so it reads as an arrow rather than a vector

    // The reference curve as drawn: each plotted Γ is the weighted average of the points
    // either side of it.
    private List<Complex> Shown(IReadOnlyList<Complex> z)
    {
        // With smoothing off or fewer than three points a copy is returned, so callers may keep or
        // change the list without touching the source.
        if (!SmoothReference || z.Count < 3) return z.ToList();
        Complex[] g = z.Select(v => Rf.Gamma(v, Z0)).ToArray();
        var result = new List<Complex>(z.Count);
        for (int k = 0; k < g.Length; k++)
        {
            // A point without a finite Γ is kept as it is.
            if (double.IsNaN(g[k].Real) || double.IsInfinity(g[k].Real)) { result.Add(z[k]); continue; }
            // The window shrinks near the ends so it never reaches past the array: the first and
            // last points get half = 0 and are plotted unchanged, the second gets half = 1.
            int half = Math.Min(SmoothHalfWindow, Math.Min(k, g.Length - 1 - k));
            Complex sum = 0; double weight = 0;
            for (int j = -half; j <= half; j++)
            {
                Complex w = g[k + j];
                if (double.IsNaN(w.Real) || double.IsInfinity(w.Real)) continue;
                // Each point's weight falls off linearly from the centre: with half = 4 the
                // weights run 1,2,3,4,5,4,3,2,1, so the point itself carries 5 of 25.
                double wt = half + 1 - Math.Abs(j);   // triangular: the centre counts most
                sum += wt * w; weight += wt;
            }
            // The centre point itself has a finite Γ, so weight is at least half + 1 and the
            // division is never by zero.
            Complex avg = sum / weight;
            // Γ is averaged rather than Z, and the result is turned back into an impedance with Z
            // = Z0(1+Γ)/(1−Γ), because callers work in impedances and map them to Γ again.
            result.Add(Z0 * (Complex.One + avg) / (Complex.One - avg));
        }
        return result;
    }

    private List<Complex> ShownReference() => Shown(Reference.Select(r => r.z).ToList());

    public SmithChartControl()
    {
        ClipToBounds = true;
        Focusable = false;
    }

    private double Radius => Math.Min(area.Width, area.Height) / 2 * 0.85 * Zoom;

    private Point Center => new Point(area.Width / 2, area.Height / 2);
    public Point ToScreen(Complex g) => new Point(Center.X + g.Real * Radius, Center.Y - g.Imaginary * Radius);
    public Complex ToGamma(Point p) => new Complex((p.X - Center.X) / Radius, -(p.Y - Center.Y) / Radius);

    internal static FormattedText Text(string s, double size, IBrush brush, bool bold = false) =>
        new FormattedText(s ?? "", CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily.Default, FontStyle.Normal, bold ? FontWeight.Bold : FontWeight.Normal), size, brush);

    internal static void DrawText(DrawingContext dc, string s, double size, IBrush brush, double x, double y, bool bold = false) =>
        dc.DrawText(Text(s, size, brush, bold), new Point(x, y));

    private static void DrawTextCentered(DrawingContext dc, string s, double size, IBrush brush, Point p)
    {
        var t = Text(s, size, brush);
        dc.DrawText(t, new Point(p.X - t.Width / 2, p.Y - t.Height / 2));
    }

    internal static void Polyline(DrawingContext dc, IPen pen, IReadOnlyList<Point> pts)
    {
        if (pts.Count < 2) return;
        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(pts[0], false);
            for (int k = 1; k < pts.Count; k++) ctx.LineTo(pts[k]);
            ctx.EndFigure(false);
        }
        dc.DrawGeometry(null, pen, g);
    }

    private static IBrush Rgb(byte r, byte g, byte b, byte a = 255) =>
        new SolidColorBrush(Color.FromArgb(a, r, g, b));

    // === Mouse handling ===
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        // area is refreshed here because ToGamma depends on Radius and Center, which are derived
        // from area.
        area = Bounds.Size;
        var mouse = e.GetPosition(this);
        var g = ToGamma(mouse);
        if (g.Magnitude <= 1) { CursorGamma = g; GammaHover?.Invoke(g); }
        else CursorGamma = null;
        FindTip(mouse);
        InvalidateVisual();
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        tipIndex = -1;
        CursorGamma = null;
        InvalidateVisual();
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        pressed = e.GetCurrentPoint(this).Properties.IsLeftButtonPressed;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        // Act on the release rather than the press, so releasing outside the chart does nothing.
        if (!pressed || e.InitialPressMouseButton != MouseButton.Left) return;
        pressed = false;
        area = Bounds.Size;
        var at = e.GetPosition(this);
        // A release outside the control's own rectangle is dropped even though the press began
        // inside.
        if (!new Rect(Bounds.Size).Contains(at)) return;
        var g = ToGamma(at);
        // Only points strictly inside the chart are offered.
        if (g.Magnitude < 1) GammaClick?.Invoke(g);
    }

    /// <summary> Fires when the pointer moves over a point inside the chart.</summary>
    public event Action<Complex>? GammaHover;

    /// <summary> Fires on a left press and release inside the control at a point whose Γ
    /// has a modulus below 1.</summary>
    public event Action<Complex>? GammaClick;

    protected override void OnPointerWheelChanged(PointerWheelEventArgs e)
    {
        base.OnPointerWheelChanged(e);
        if (e.Delta.Y == 0) return;
        // Each wheel notch scales by 1.1 whatever its size, and the zoom stays between 0.3 and 10.
        Zoom = Math.Clamp(Zoom * (e.Delta.Y > 0 ? 1.1 : 1 / 1.1), 0.3, 10);
        InvalidateVisual();
        e.Handled = true;
    }

    // === Tooltip over the reference curve, scanning whatever
    // parts of it are inside the chart and ignoring the rest. ===
    private int tipIndex = -1;   // index into Reference of the nearest curve point, or -1
    private void FindTip(Point mouse)
    {
        tipIndex = -1;
        if (Reference.Count < 2) return;
        double best = TipDistance * TipDistance;
        void Scan(IReadOnlyList<Complex> curve, bool matched)
        {
            // The matched curve is indexed by the same k as Reference, so a scan stops at the
            // shorter of the two lists.
            for (int k = 0; k < curve.Count && k < Reference.Count; k++)
            {
                var g = Rf.Gamma(curve[k], Z0);
                // The 1.001 tolerance keeps points that sit on the rim by rounding; anything
                // further out would be drawn off the chart.
                if (double.IsNaN(g.Real) || g.Magnitude > 1.001) continue;
                var p = ToScreen(g);
                double d = (p.X - mouse.X) * (p.X - mouse.X) + (p.Y - mouse.Y) * (p.Y - mouse.Y);
                // The comparison is on squared screen distance against TipDistance squared (100
                // px²), which avoids a square root per point; a later, nearer point wins, so the
                // matched curve takes the tip when it is closer.
                if (d < best) { best = d; tipIndex = k; tipMatched = matched; }
            }
        }
        Scan(ShownReference(), false);
        // The matched curve is scanned only when it has exactly one prediction per reference
        // point, because tipIndex is then used to look up the frequency in Reference.
        if (ReferenceMatched.Count == Reference.Count) Scan(Shown(ReferenceMatched), true);
    }

    private void DrawTip(DrawingContext dc)
    {
        if (tipIndex < 0 || tipIndex >= Reference.Count) return;
        var curve = tipMatched ? Shown(ReferenceMatched) : ShownReference();
        if (tipIndex >= curve.Count) return;   // the two curves can differ in length during a rebuild
        var z = curve[tipIndex];
        double f = Reference[tipIndex].f;
        var g = Rf.Gamma(z, Z0);
        Point p = ToScreen(g);
        var accent = tipMatched ? Color.FromRgb(230, 120, 0) : Color.FromRgb(0, 90, 200);
        dc.DrawEllipse(Brushes.White, new Pen(new SolidColorBrush(accent), 2), p, 5, 5);

        double angle = Math.Atan2(g.Imaginary, g.Real) * 180 / Math.PI;
        var tip = Text(
            (tipMatched ? "With the network\n" : "") +
            Eng.FormatFreq(f) + "Hz\n" +
            "Z = " + Rf.FormatZ(z) + "\n" +
            $"|Γ| = {g.Magnitude:0.000} / {angle:0}°\n" +
            $"RL = {Rf.ReturnLoss(g):0.0} dB   VSWR = {Rf.Vswr(g):0.00}", 12, Brushes.Black);
        // Drawn below-right of the cursor, but kept inside the area.
        double x = p.X + 14, y = p.Y + 12;
        // When the box would run past the right edge it flips to the left of the marker; the same
        // happens at the bottom edge, so the readout stays inside the area.
        if (x + tip.Width + 10 > area.Width) x = p.X - tip.Width - 22;
        if (y + tip.Height + 8 > area.Height) y = p.Y - tip.Height - 18;
        dc.DrawRectangle(Rgb(255, 255, 225, 240), new Pen(new SolidColorBrush(accent), 1),
                         new Rect(x - 5, y - 3, tip.Width + 10, tip.Height + 6));
        dc.DrawText(tip, new Point(x, y));
    }

    // === Rendering ===
    public override void Render(DrawingContext dc) => Paint(dc, Bounds.Size);

    public void Paint(DrawingContext dc, Size size)
    {
        area = size;
        // Below 2 px the chart would have a radius near zero and ToGamma would divide by it.
        if (size.Width < 2 || size.Height < 2) return;
        dc.FillRectangle(Brushes.White, new Rect(size));
        Point c = Center;
        double r = Radius;
        // The grid circles reach far past the unit circle, so they are clipped to the chart disc.
        var clip = new EllipseGeometry(new Rect(c.X - r, c.Y - r, 2 * r, 2 * r));
        var plainZ = new Pen(Rgb(255, 232, 232, 255));
        var heavyZ = new Pen(Rgb(245, 170, 170, 255), 1);
        var plainY = new Pen(Rgb(232, 240, 255, 255));
        var heavyY = new Pen(Rgb(165, 200, 245, 255), 1);
        using (dc.PushGeometryClip(clip))
        {
            if (ShowAdmittance)
            {
                foreach (double g in RMinor) DrawG(dc, plainY, g);
                foreach (double b in XMinor) DrawB(dc, plainY, b);
                foreach (double g in RValues) DrawG(dc, heavyY, g);
                foreach (double b in XValues) DrawB(dc, heavyY, b);
            }
            if (ShowImpedance)
            {
                foreach (double rv in RMinor) DrawR(dc, plainZ, rv);
                foreach (double x in XMinor)
                {
                    DrawX(dc, plainZ, x);
                }
                foreach (double rv in RValues) DrawR(dc, heavyZ, rv);
                foreach (double x in XValues) DrawX(dc, heavyZ, x);
                dc.DrawLine(heavyZ, ToScreen(-1), ToScreen(1)); // 0 and ∞ Ω
            }
        }
        dc.DrawEllipse(null, new Pen(Brushes.Black, 2), c, r, r);
        // The locus, clipped to the chart.
        if (Locus is (Complex center, double rad))
        {
            var pen = new Pen(Rgb(0, 160, 0, 255), 2.5, DashStyle.Dash);
            using (dc.PushGeometryClip(clip))
            {
                // A locus with a zero or negative radius is drawn as the real axis.
                if (rad <= 0) dc.DrawLine(pen, ToScreen(-1), ToScreen(1));
                else Circle(dc, pen, center.Real, center.Imaginary, rad);
            }
        }
        if (ShowLabels) DrawLabels(dc);

        DrawReference(dc);
        if (ShowTraces) DrawTraces(dc);
        if (ShowHints) DrawHints(dc);
        if (ShowPoints) DrawPoints(dc);
        if (!printing) DrawTip(dc);
        if (ShowInfo && InfoText.Length > 0)
        {
            var it = Text(InfoText, 17.3, Brushes.Black, true);
            dc.DrawRectangle(Rgb(255, 255, 255, 220), new Pen(Brushes.LightGray, 1),
                             new Rect(8, 8, it.Width + 8, it.Height + 4));
            dc.DrawText(it, new Point(12, 10));
        }
        if (CursorGamma is Complex cur && !printing)
        {
            var pen = new Pen(Brushes.Gray, 1, DashStyle.Dot);
            Circle(dc, pen, 0, 0, cur.Magnitude);
        }
    }

    // Draw for paper: set the display options to just what the user chose, draw scaled into
    // the target, then put everything back.
    public void PaintForPrint(DrawingContext dc, Rect target, PrintOptions o)
    {
        // area is saved too because Paint overwrites it with the print size, and hover mapping
        // afterwards must use the screen size again.
        var saved = (ShowImpedance, ShowAdmittance, ShowLabels, ShowTraces, ShowHints,
                     ShowPoints, ShowInfo, Zoom, area);
        ShowImpedance = o.ZGrid; ShowAdmittance = o.YGrid; ShowLabels = o.Labels;
        ShowTraces = o.Traces; ShowHints = o.Arrows; ShowPoints = o.Points;
        // Zoom is forced to 1 so the whole chart fits on paper whatever the screen zoom was.
        ShowInfo = o.InfoBox; Zoom = 1;
        printing = true;
        try
        {
            // The chart is laid out on a square of at least 700 units and scaled down to fit the
            // shorter side, so text and line widths keep their proportions on small targets; for a
            // 350×500 target the side is 700 and the scale is 0.5.
            double side = Math.Max(Math.Max(target.Width, target.Height), 700);
            double scale = Math.Min(target.Width, target.Height) / side;
            using (dc.PushTransform(Matrix.CreateScale(scale, scale) * Matrix.CreateTranslation(target.X, target.Y)))
            using (dc.PushClip(new Rect(0, 0, side, side)))
                Paint(dc, new Size(side, side));
        }
        finally
        {
            printing = false;
            (ShowImpedance, ShowAdmittance, ShowLabels, ShowTraces, ShowHints,
             ShowPoints, ShowInfo, Zoom, area) = saved;
        }
    }

    private static readonly double[] RValues = { 0.2, 0.5, 1, 2, 5, 10 };
    private static readonly double[] RMinor = { 0.1, 0.3, 0.4, 0.6, 0.7, 0.8, 0.9, 1.5, 3, 4, 20 };
    private static readonly double[] XValues = { 0.2, 0.5, 1, 2, 5, 10 };
    private static readonly double[] XMinor = { 0.1, 0.3, 0.4, 0.6, 0.7, 0.8, 0.9, 1.5, 3, 4, 20 };

    // A circle given by its centre and radius in the Γ plane.
    private void Circle(DrawingContext dc, IPen p, double cx, double cy, double r)
    {
        var c = ToScreen(new Complex(cx, cy));
        double rad = r * Radius;
        dc.DrawEllipse(null, p, c, rad, rad);
    }

    // Constant-resistance circle.
    private void DrawR(DrawingContext dc, IPen p, double r) =>
        Circle(dc, p, r / (1 + r), 0, 1 / (1 + r));

    // Constant-reactance circles, for +x and −x, both through Γ = +1.
    private void DrawX(DrawingContext dc, IPen p, double x)
    {
        // A reactance x is a circle centred at (1, ±1/x) with radius 1/x, so it touches the real
        // axis at Γ = +1; x must not be zero.
        Circle(dc, p, 1, 1 / x, 1 / x);
        Circle(dc, p, 1, -1 / x, 1 / x);
    }

    /// <summary>
    /// Conductance circles mirror the resistance circles through the origin, since Γ of an
    /// admittance is the negative of Γ of the same normalised impedance.
    /// </summary>
    private void DrawG(DrawingContext dc, IPen p, double g) =>
        Circle(dc, p, -g / (1 + g), 0, 1 / (1 + g));

    // Constant-susceptance circles, for +b and −b, both through Γ = −1.
    private void DrawB(DrawingContext dc, IPen p, double b)
    {
        Circle(dc, p, -1, 1 / b, 1 / b);
        Circle(dc, p, -1, -1 / b, 1 / b);
    }

    // Labels for the major contours, scaled by Z0 into ohms and siemens.
    private void DrawLabels(DrawingContext dc)
    {
        IBrush zLabel = Rgb(220, 20, 60, 255), yLabel = Rgb(30, 120, 230, 255);
        double y = 1 / Z0;
        if (ShowImpedance)
        {
            foreach (double rv in RValues)
            {
                // Labels are placed from normalised values with a reference of 1, then shown
                // multiplied by Z0 in ohms or by 1/Z0 in siemens.
                Point p = ToScreen(Rf.Gamma(rv, 1));
                DrawText(dc, Eng.Format(rv * Z0), 10.7, zLabel, p.X + 2, p.Y - 14);
            }
            foreach (double x in XValues)
            {
                foreach (int sign in new[] { 1, -1 })
                {
                    Complex g = Rf.Gamma(new Complex(0, sign * x), 1);
                    // Pushed a little outside the chart.
                    DrawTextCentered(dc, Eng.Format(x * Z0), 10.7, zLabel, ToScreen(g * 1.07));
                }
            }
        }
        if (ShowAdmittance)
        {
            foreach (double g in RValues)
            {
                // The minus sign reflects the point, as for the admittance grid circles.
                Point p = ToScreen(-Rf.Gamma(g, 1));
                DrawText(dc, Eng.Format(g * y), 10.7, yLabel, p.X + 2, p.Y + 2);
            }
            foreach (double b in XValues)
            {
                foreach (int sign in new[] { 1, -1 })
                {
                    Complex g = -Rf.Gamma(new Complex(0, sign * b), 1);
                    // Susceptance labels sit further out than reactance labels, at 1.14 against
                    // 1.07, so the two sets don't overlap at the rim.
                    DrawTextCentered(dc, Eng.Format(b * y) + "S", 10.7, yLabel, ToScreen(g * 1.14));
                }
            }
        }
    }

    // Breaks a curve wherever it passes through the region the chart can't show, so no
    // chord is drawn across the hole.  The count tells the user how much of the data
    // they've asked to see is off-chart for the current Z0.
    private List<Point[]> InsideRuns(IEnumerable<Complex> impedances, out int outside)
    {
        var runs = new List<Point[]>();
        var cur = new List<Point>();
        outside = 0;
        foreach (var z in impedances)
        {
            var g = Rf.Gamma(z, Z0);
            if (double.IsNaN(g.Real) || g.Magnitude > 1.001)
            {
                outside++;
                // A run needs at least two points to draw a line, so a single point between
                // off-chart ones is dropped while still counting as on the chart.
                if (cur.Count > 1) runs.Add(cur.ToArray());
                cur.Clear();
            }
            else cur.Add(ToScreen(g));
        }
        if (cur.Count > 1) runs.Add(cur.ToArray());
        return runs;
    }

    // The swept reference data the match was made from, in blue, with markers at its two ends.
    private void DrawReference(DrawingContext dc)
    {
        if (Reference.Count < 2) return;
        var blue = Rgb(0, 90, 200, 255);
        var orange = Rgb(230, 120, 0, 255);
        var pen = new Pen(blue, 2.5) { LineJoin = PenLineJoin.Round };
        int outside;
        foreach (var run in InsideRuns(ShownReference(), out outside))
            Polyline(dc, pen, run);
        // With the matching network in place, the same data with that network added.
        int outsideM = 0;
        if (ReferenceMatched.Count > 1)
        {
            var matchedPen = new Pen(orange, 2.5) { LineJoin = PenLineJoin.Round };
            foreach (var run in InsideRuns(Shown(ReferenceMatched), out outsideM))
                Polyline(dc, matchedPen, run);
        }
        var curve = ShownReference();
        // Both ends take their frequency from Reference, which has the same length and order as
        // the smoothed curve.
        var ends = new[] { (curve[0], Reference[0].f), (curve[^1], Reference[^1].f) };
        foreach (var (z, freq) in ends)
        {
            var g = Rf.Gamma(z, Z0);
            if (double.IsNaN(g.Real) || g.Magnitude > 1.001) continue;   // beyond the chart
            Point p = ToScreen(g);
            dc.DrawEllipse(blue, null, p, 3.5, 3.5);
            DrawText(dc, Eng.FormatFreq(freq) + "Hz", 10.7, blue, p.X + 5, p.Y - 15, true);
        }
        double y = area.Height - 22;
        if (ReferenceMatched.Count > 1)
        {
            DrawText(dc, "With the network", 12, orange, 12, y, true);
            y -= 18;
        }
        // Only off-chart reference points are counted here; outsideM from the matched curve isn't
        // reported.
        string note = outside > 0 ? $"  ({outside} of {Reference.Count} points outside the chart)" : "";
        DrawText(dc, "Reference: " + ReferenceName + note, 12, blue, 12, y, true);
    }

    // The component traces, then the numbered junctions between them.
    private void DrawTraces(DrawingContext dc)
    {
        for (int k = 0; k < Traces.Count; k++)
        {
            var pts = Traces[k].Select(z => ToScreen(Rf.Gamma(z, Z0))).ToArray();
            if (pts.Length < 2) continue;
            // Colours repeat after six traces.
            Polyline(dc, new Pen(TraceColors[k % TraceColors.Length], 2.5) { LineJoin = PenLineJoin.Round }, pts);
        }
        for (int k = 0; k < ChainPoints.Count; k++)
        {
            var p = ToScreen(Rf.Gamma(ChainPoints[k], Z0));
            dc.DrawEllipse(Brushes.Black, null, p, 3, 3);
            DrawText(dc, "TP" + (k + 1), 10.7, Brushes.Black, p.X + 5, p.Y - 14, true);
        }
    }

    private static readonly IBrush[] TraceColors =
        { Brushes.Magenta, Brushes.DarkOrange, Brushes.Green, Brushes.Purple, Brushes.Teal, Brushes.Brown };

    // The first length of the curve on screen, ending exactly there, so the arrow keeps its
    // size as the chart is zoomed.
    private static Point[] TrimToLength(List<Point> pts, double length)
    {
        // pts must hold at least one point.
        var kept = new List<Point> { pts[0] };
        double walked = 0;
        for (int k = 1; k < pts.Count; k++)
        {
            var a = pts[k - 1]; var b = pts[k];
            double d = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            // The segment that crosses the length is cut at the exact fraction t, so the result
            // ends at that screen distance; a curve shorter than the length is returned whole. For
            // a 60 px first segment and a length of 45, t = 0.75.
            if (walked + d >= length)
            {
                double t = (length - walked) / d;
                kept.Add(new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
                return kept.ToArray();
            }
            walked += d;
            kept.Add(b);
        }
        return kept.ToArray();
    }

    // Each hint as a short arrow: the first part of its curve is enough to show which way
    // the match moves.
    private void DrawHints(DrawingContext dc)
    {
        for (int k = 0; k < Hints.Count; k++)
        {
            var (h, label) = Hints[k];
            var screen = h.Select(z => ToScreen(Rf.Gamma(z, Z0))).ToList();
            var pts = TrimToLength(screen, HintLength);
            if (pts.Length < 2) continue;

            Point tip = pts[^1];
            // Manhattan distance under 4 px means the curve barely moves on screen, so no arrow is
            // drawn.
            if (Math.Abs(tip.X - pts[0].X) + Math.Abs(tip.Y - pts[0].Y) < 4) continue; // too short to show
            // A label ending in "+" is drawn green, any other label red.
            IBrush color = label.EndsWith("+") ? Rgb(0, 150, 0, 255) : Rgb(200, 0, 0, 255);
            Polyline(dc, new Pen(color, 2) { LineJoin = PenLineJoin.Round }, pts);
            Point prev = pts[0];
            // The head's direction is taken from the last point that is more than 0.5 px from the
            // tip, because near-duplicate points at the end would give an unstable angle.
            for (int j = pts.Length - 2; j >= 0; j--)
                if (Math.Abs(pts[j].X - tip.X) + Math.Abs(pts[j].Y - tip.Y) > 0.5) { prev = pts[j]; break; }

            double dx = tip.X - prev.X, dy = tip.Y - prev.Y;
            double m = Math.Sqrt(dx * dx + dy * dy);
            if (m > 0)
            {
                dx /= m; dy /= m;
                double size = 10, base_ = 4;
                // The head is pushed 4 px past the tip and is 10 px long and 8 px wide at its
                // base.
                Point end = new Point(tip.X + dx * base_, tip.Y + dy * base_);
                Point back = new Point(end.X - dx * size, end.Y - dy * size);
                var g = new StreamGeometry();
                using (var ctx = g.Open())
                {
                    ctx.BeginFigure(end, true);
                    ctx.LineTo(new Point(back.X - dy * base_, back.Y + dx * base_));
                    ctx.LineTo(new Point(back.X + dy * base_, back.Y - dx * base_));
                    ctx.EndFigure(true);
                }
                dc.DrawGeometry(color, null, g);
            }
            DrawText(dc, label, 10.7, color, tip.X + 4, tip.Y - 6, true);
        }
    }

    // Each point is shown where its Γ sits under the current reference impedance — its Z is
    // whatever the user asked for and doesn't change with Z0, but its Γ does.  The marker is
    // a black square, the label green.
    private void DrawPoints(DrawingContext dc)
    {
        var heavy = new Pen(Brushes.Black, 1);
        for (int k = 0; k < Points.Count; k++)
        {
            Point p = ToScreen(Rf.Gamma(Points[k].Z, Z0));
            dc.DrawRectangle(null, heavy, new Rect(p.X - 4, p.Y - 4, 8, 8));
            DrawText(dc, "DP " + (k + 1), 12, Brushes.Green, p.X + 4, p.Y + 2);
        }
    }
}
