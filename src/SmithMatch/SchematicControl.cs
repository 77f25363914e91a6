/*
 * Draws a ladder-style matching network in an Avalonia control and maps mouse presses back to
 * element slots. Paint lays out the load, then present elements from slots 0–2 as shunts, 3–5 as
 * series parts and 6–8 as shunts, then the Zin node, and returns the hit rectangles it drew.
 * Render stores that list in the hits field, which HitTest scans when a pointer is pressed before
 * the matching slot event is raised. PaintForPrint reuses Paint under a transform and discards its
 * list, so printing leaves click mapping unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;

namespace SmithMatch;

/// <summary>Circuit schematic: the load at the left, a shunt column, a series line,
/// a second shunt column, then the Zin node with the source symbol.</summary>
public class SchematicControl : Control {
    /// <summary>
    /// Shunt elements span from this signal rail down to the ground bus at GndY.
    /// </summary>
    const double RailY = 40;
    const double GndY = 130;

    public event Action<int>? SlotClicked;
    public event Action<int>? SlotDoubleClicked;
    public event Action<int>? SlotRightClicked;

    /// <summary>
    /// Null slots are skipped during layout, so present elements pack together with no gaps; slot %
    /// 3 picks the symbol (0 resistor, 1 inductor, 2 capacitor).
    /// </summary>
    public Element?[] Slots = new Element?[9];
    /// <summary>
    /// Set to -1 for no selection; Finish draws the dashed box only around the slot equal to this
    /// value.
    /// </summary>
    public int SelectedSlot = -1;
    public string LoadText = "";
    public string ZinText = "";

    const double Pitch = 72;

    const double FontSize = 10.7;

    /// <summary>
    /// Filled by the last Render; empty before the first render, so presses before then match
    /// nothing.
    /// </summary>
    List<(Rect, int)> hits = new();

    public SchematicControl() {
        ClipToBounds = true;
    }

    int HitTest(Point p) {
        // Returns the slot of the first rectangle that contains the point, or -1.
        foreach (var (r, i) in hits)
            if (r.Contains(p)) return i;
        return -1;
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e) {
        base.OnPointerPressed(e);
        var pt = e.GetCurrentPoint(this);
        int i = HitTest(pt.Position);
        if (i < 0) return;
        if (pt.Properties.IsLeftButtonPressed) {
            // A double click fires SlotClicked on its first press (ClickCount 1) and
            // SlotDoubleClicked on the second.
            if (e.ClickCount >= 2) SlotDoubleClicked?.Invoke(i); else SlotClicked?.Invoke(i);
        } else if (pt.Properties.IsRightButtonPressed) SlotRightClicked?.Invoke(i);
        // Only presses on a slot are marked handled; presses on empty areas keep propagating.
        e.Handled = true;
    }

    /// <summary>Preferred drawing width for the given element count.</summary>
    public double NaturalWidth {
        get {
            int n = Slots.Count(s => s != null);
            // 87.6 is the first element column (30 + 72 * 4 / 5), 10 is the gap to the Zin node
            // and 60 is the margin right of it; two elements give 87.6 + 144 + 70 = 301.6.
            return 87.6 + n * Pitch + 10 + 60;
        }
    }

    public override void Render(DrawingContext dc) {
        dc.FillRectangle(Brushes.White, new Rect(Bounds.Size), 0f);
        hits = Paint(dc);
    }

    /// <summary>Draws this control into another DrawingContext at the given left edge,
    /// top and height, scaled uniformly (and capped at maxWidth). Used for printing.</summary>
    public double PaintForPrint(DrawingContext dc, double x, double y, double height,
                                double maxWidth) {
        // The layout width is at least 400 and never narrower than the on-screen control.
        double natW = Math.Max(Math.Max(Bounds.Width, 400), NaturalWidth);
        // One uniform scale fits both limits: height 100, maxWidth 1000 and natW 400 give min(0.5,
        // 2.5) = 0.5.
        double s = Math.Min(height / DrawingHeight, maxWidth / natW);
        // Scaling is applied before the translation, so x and y are unscaled positions on the
        // target.
        using (dc.PushTransform(Matrix.CreateScale(s, s) * Matrix.CreateTranslation(x, y))) {
            dc.FillRectangle(Brushes.White, new Rect(0, 0, natW, DrawingHeight), 0f);
            Paint(dc);
        }
        // Reports the width actually used on the target, natW times the scale.
        return natW * s;
    }

    static FormattedText Text(string s, IBrush brush) 
        => SmithChartControl.Text(s, FontSize, brush);

    public const double DrawingHeight = 200;
    List<(Rect, int)> Paint(DrawingContext dc) {
        // Shadows the field, so each call builds a fresh list and Render swaps it in whole.
        List<(Rect, int)> hits = new();
        Pen pen = new Pen(Brushes.Black, 1.5), sel = new Pen(Brushes.DodgerBlue, 2, DashStyle.Dash);
        double col = 30;

        // Load impedance box with Z label, left column down to ground
        dc.DrawLine(pen, new Point(col, RailY), new Point(col, 60));
        dc.DrawRectangle(null, pen, new Rect(col - 7, 60, 14, 40));
        dc.DrawText(Text("Z", Brushes.Black), new Point(col + 9, 70));
        dc.DrawLine(pen, new Point(col, 100), new Point(col, GndY));
        DrawGround(dc, pen, col);
        dc.DrawText(Text(LoadText, Brushes.DarkGreen), new Point(4, 142));

        double firstCol = col;
        col += Pitch * 4 / 5;
        for (int i = 0; i < 3; i++) if (Slots[i] != null) { DrawShunt(dc, pen, sel, col, i, hits); col += Pitch; }
        // mid is the first series column, or the next free column when there are no series parts.
        double mid = col;
        for (int i = 3; i < 6; i++) if (Slots[i] != null) { DrawSeries(dc, pen, sel, col, i, hits); col += Pitch; }

        // Top rail from the load across the first shunt column to the series line
        dc.DrawLine(pen, new Point(firstCol, RailY), new Point(mid - Pitch / 2, RailY));
        // Series leads reach half a pitch either side of their centre, so this rail and the one
        // ending at mid - Pitch / 2 join them into one line; with no series parts, mid equals
        // shunt and the two rails meet.
        double shunt = col;
        for (int i = 6; i < 9; i++) if (Slots[i] != null) { DrawShunt(dc, pen, sel, col, i, hits); col += Pitch; }

        // Zin node: rail over to the source symbol, which returns to ground; then the ground bus
        double node = col + 10;
        dc.DrawLine(pen, new Point(shunt - Pitch / 2, RailY), new Point(node, RailY));
        // 72 is the top of the source circle, centred at 84 with radius 12. Its bottom at 96 is
        // where the lead down to ground starts.
        dc.DrawLine(pen, new Point(node, RailY), new Point(node, 72));
        dc.DrawEllipse(null, pen, new Point(node, 84), 12, 12);
        var tilde = new StreamGeometry();
        using (var g = tilde.Open()) {
            g.BeginFigure(new Point(node - 7, 84), false);
            g.CubicBezierTo(new Point(node - 3, 76), new Point(node + 3, 92), new Point(node + 7, 84));
            g.EndFigure(false);
        }
        dc.DrawGeometry(null, pen, tilde);
        dc.DrawLine(pen, new Point(node, 96), new Point(node, GndY));
        DrawGround(dc, pen, node);
        dc.DrawText(Text("Zin", Brushes.Black), new Point(node - 34, 54));
        dc.DrawText(Text(ZinText, Brushes.DarkBlue), new Point(node - 40, 142));
        // The ground bus runs under every shunt column from the load to the source.
        dc.DrawLine(pen, new Point(firstCol, GndY), new Point(node, GndY));
        return hits;
    }

    static void DrawGround(DrawingContext dc, IPen pen, double x) {
        dc.DrawLine(pen, new Point(x - 8, GndY + 4), new Point(x + 8, GndY + 4));
    }

    void DrawShunt(DrawingContext dc, IPen pen, IPen sel, double x, int slot, List<(Rect, int)> hitList) {
        // The symbol occupies y 65 to 105, with leads up to the rail and down to ground.
        double mid = GndY - 45, d = 20;
        dc.DrawEllipse(Brushes.Black, null, new Point(x, RailY), 3, 3);
        dc.DrawLine(pen, new Point(x, RailY), new Point(x, mid - d));
        dc.DrawLine(pen, new Point(x, mid + d), new Point(x, GndY));
        DrawSymbol(dc, pen, slot % 3, new Point(x, mid - d), new Point(x, mid + d), true);
        // The hit box stops 4 short of the rail and of ground; the label sits right of the symbol.
        Finish(dc, sel, slot, new Rect(x - 18, RailY + 4, 36, GndY - RailY - 8), new Point(x + 13, mid - 7), hitList);
    }

    void DrawSeries(DrawingContext dc, IPen pen, IPen sel, double x, int slot, List<(Rect, int)> hitList) {
        // The symbol takes 40 across the centre, and the leads extend to ±36, half a pitch, so
        // adjacent series parts touch.
        double a = x - 20, b = x + 20;
        dc.DrawLine(pen, new Point(x - 36, RailY), new Point(a, RailY));
        dc.DrawLine(pen, new Point(b, RailY), new Point(x + 36, RailY));
        DrawSymbol(dc, pen, slot % 3, new Point(a, RailY), new Point(b, RailY), false);
        // Series labels sit above the rail, at the top of the drawing.
        Finish(dc, sel, slot, new Rect(x - 26, RailY - 18, 52, 36), new Point(x - 22, 8), hitList);
    }

    void Finish(DrawingContext dc, IPen sel, int slot, Rect hit, Point label, List<(Rect, int)> hitList) {
        hitList.Add((hit, slot));
        if (slot == SelectedSlot)
            dc.DrawRectangle(null, sel, hit);
        // Non-null because DrawShunt and DrawSeries are called only for occupied slots.
        var e = Slots[slot]!;
        var t = Text(Eng.Format(e.Value) + e.Unit, Brushes.Black);
        dc.DrawText(t, label);
        // A part number, when Kits returns one, is drawn in gray directly below the value text.
        string? pn = Kits.PartNumber(e.Type, e.Value);
        if (pn != null)
            dc.DrawText(Text(pn, Brushes.Gray), new Point(label.X, label.Y + t.Height));
    }

    static void DrawSymbol(DrawingContext dc, IPen pen, int kind, Point a, Point b, bool vertical) {
        // As called here, span is 40 in both orientations.
        double span = vertical ? b.Y - a.Y : b.X - a.X;

        switch (kind) {
            case 0: // resistor
                if (vertical)
                    dc.DrawRectangle(null, pen, new Rect(a.X - 6, a.Y + 2, 12, span - 4));
                else
                    dc.DrawRectangle(null, pen, new Rect(a.X + 2, a.Y - 6, span - 4, 12));
                break;

            case 1: // inductor
                // Four arcs of radius seg / 2 between points seg apart make four semicircular
                // bumps, each 10 wide for a span of 40.
                double seg = span / 4;
                var arc = new StreamGeometry();
                using (var g = arc.Open()) {
                    g.BeginFigure(a, false);
                    for (int i = 1; i <= 4; i++) {
                        var c = vertical ? new Point(a.X, a.Y + i * seg) : new Point(a.X + i * seg, a.Y);
                        g.ArcTo(c, new Size(seg / 2, seg / 2), 0, false, SweepDirection.Clockwise);
                    }
                    g.EndFigure(false);
                }
                dc.DrawGeometry(null, pen, arc);
                break;

            case 2: // capacitor
                // The plates are drawn gap either side of the midpoint, so they sit 8 apart.
                double mid = span / 2, gap = 4;
                if (vertical) {
                    dc.DrawLine(pen, new Point(a.X, a.Y), new Point(a.X, a.Y + mid - gap));
                    dc.DrawLine(pen, new Point(a.X, a.Y + mid + gap), new Point(a.X, b.Y));
                    // Plates are 24 long, the same as in horizontal mode.
                    dc.DrawLine(pen, new Point(a.X - 12, a.Y + mid - gap), new Point(a.X + 12, a.Y + mid - gap));
                    dc.DrawLine(pen, new Point(a.X - 12, a.Y + mid + gap), new Point(a.X + 12, a.Y + mid + gap));
                } else {
                    dc.DrawLine(pen, new Point(a.X, a.Y), new Point(a.X + mid - gap, a.Y));
                    dc.DrawLine(pen, new Point(a.X + mid + gap, a.Y), new Point(b.X, a.Y));
                    dc.DrawLine(pen, new Point(a.X + mid - gap, a.Y - 12), new Point(a.X + mid - gap, a.Y + 12));
                    dc.DrawLine(pen, new Point(a.X + mid + gap, a.Y - 12), new Point(a.X + mid + gap, a.Y + 12));
                }
                break;
        }
    }
}
