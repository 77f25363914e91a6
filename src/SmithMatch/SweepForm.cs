/*
 * Shows a window that plots VSWR against frequency from a caller-supplied callback, and offers the
 * drawing routine as a static method so printing can reuse it. The constructor builds a toolbar of
 * three text boxes and a plot control, and any text change repaints the plot. The plot's Render
 * reads the parsed Range and hands it to the static DrawSweep, together with the callback and the
 * current design frequency. DrawSweep samples the callback once per horizontal pixel and draws the
 * grid, the reference lines, the trace and its minimum. It then adds a crosshair readout at the
 * pointer position that the plot control tracks.
 */
using System.Globalization;
using System.Numerics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SmithMatch
{
    /// <summary>
    /// Swept VSWR over a frequency range. The trace comes from the same callback
    /// the circles use: for each frequency the whole measurement path is computed,
    /// so a swept imported file or a swept calculation work in exactly the same way.
    /// The range defaults to ±20 % around the current design frequency, which shows
    /// the bandwidth at a glance.
    /// </summary>
    public class SweepForm : Window
    {
        /// <summary>
        /// Called once per sample pixel on every repaint and again for the crosshair, so it runs
        /// often.
        /// </summary>
        private readonly Func<double, double?> vswrAt;      // null = incomplete/no data
        /// <summary>
        /// Read again on each repaint and each button click, so the dotted marker and the ±20 %
        /// button follow design changes made after the window opened.
        /// </summary>
        private readonly Func<double> designFreq;
        private readonly TextBox txtStart, txtStop, txtMax;
        private readonly PlotControl plot;

        public SweepForm(Func<double, double?> vswrAt, Func<double> designFreq)
        {
            this.vswrAt = vswrAt;
            this.designFreq = designFreq;
            Title = "VSWR sweep";
            Width = 800;
            Height = 450;

            // The initial range is 0.8·f0 to 1.2·f0; for f0 = 2.4 GHz that gives 1.92 GHz to 2.88
            // GHz.
            double f0 = designFreq();
            txtStart = new TextBox { Width = 90, Text = Eng.FormatFreq(f0 * 0.8) };
            txtStop = new TextBox { Width = 90, Text = Eng.FormatFreq(f0 * 1.2) };
            txtMax = new TextBox { Width = 60, Text = "5" };

            // The plot reads the text boxes through Range on every repaint, so it keeps the owner
            // reference rather than copies of the values.
            plot = new PlotControl(this);

            var bar = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6, 6, 6, 4) };
            bar.Children.Add(FieldLabel("Start [Hz]", 0)); bar.Children.Add(txtStart);
            bar.Children.Add(FieldLabel("Stop [Hz]", 12)); bar.Children.Add(txtStop);
            bar.Children.Add(FieldLabel("VSWR max", 12)); bar.Children.Add(txtMax);
            var btn = new Button { Content = "±20 % around f", Margin = new Thickness(12, 0, 0, 0) };
            // Only rewrites the start and stop boxes; the TextChanged events this raises trigger
            // the repaint.
            btn.Click += (_, _) =>
            {
                double f = designFreq();
                txtStart.Text = Eng.FormatFreq(f * 0.8);
                txtStop.Text = Eng.FormatFreq(f * 1.2);
            };
            bar.Children.Add(btn);

            var dock = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            dock.Children.Add(bar);
            dock.Children.Add(plot);
            Content = dock;

            // The handlers are attached after the initial texts are set, so construction fires no
            // repaint; each later keystroke repaints, and a half-typed value makes Range null so
            // the plot shows a hint.
            foreach (var tb in new[] { txtStart, txtStop, txtMax })
                tb.TextChanged += (_, _) => RefreshPlot();
        }

        /// <summary>
        /// Only invalidates; the drawing itself happens in PlotControl.Render on the next frame.
        /// </summary>
        public void RefreshPlot() => plot.InvalidateVisual();

        /// <summary>Parsed range: f1, f2, vmax — null if not valid.</summary>
        public (double f1, double f2, double vmax)? Range
        {
            get
            {
                // Start must be positive and stop strictly above it, otherwise the whole range is
                // rejected; an unparsable VSWR maximum, or one ≤ 1, falls back to 5 because the Y
                // mapping divides by vmax − 1.
                if (!Eng.TryParse(txtStart.Text, out double a) || !Eng.TryParse(txtStop.Text, out double b)
                    || a <= 0 || b <= a)
                    return null;
                return (a, b, Eng.TryParse(txtMax.Text, out double m) && m > 1 ? m : 5);
            }
        }

        private static double NiceStep(double wanted)
        {
            // Rounds up to the next 1-2-5 step in the decade: for wanted = 1.11e8, dec = 1e8, 1e8
            // is too small, so 2e8 is returned; the 0.999 factor lets an exact 2 or 5 survive
            // rounding.
            double dec = Math.Pow(10, Math.Floor(Math.Log10(wanted)));
            foreach (double f in new[] { 1.0, 2, 5, 10 })
                if (f * dec >= wanted * 0.999)
                    return f * dec;
            return 10 * dec;
        }

        private static string AxisFreq(double v)
        {
            // Picks the largest SI prefix the value reaches, with a small tolerance for floating
            // steps: 2.5e9 gives "2.5G" and 750e3 gives "750k"; values below 1, including 0, fall
            // through to the plain number.
            foreach (var (fac, pre) in new[] { (1e9, "G"), (1e6, "M"), (1e3, "k"), (1.0, "") })
                if (Math.Abs(v) >= fac * 0.9999)
                    return (v / fac).ToString("0.######", CultureInfo.InvariantCulture) + pre;
            return v.ToString("0.######", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Shared drawing code — used on screen and when printing. mouseX: chart
        /// coordinate for the crosshair readout (-1: no cursor).
        /// </summary>
        public static void DrawSweep(DrawingContext dc, Rect area, double f1, double f2,
            double vmax, Func<double, double?> vswrAt, double f0, double mouseX = -1)
        {
            // The margins leave room for the VSWR labels on the left and the frequency labels
            // below; X and Y capture r, f1, f2 and vmax.
            var r = new Rect(area.Left + 55, area.Top + 15,
                area.Width - 75, area.Height - 50);
            Func<double, double> X = s => r.Left + (s - f1) / (f2 - f1) * r.Width;
            // Maps VSWR 1 to the bottom and vmax to the top, and clamps larger values to the top
            // edge: with vmax 5, VSWR 3 sits halfway up.
            Func<double, double> Y = s => r.Bottom - (Math.Min(s, vmax) - 1) / (vmax - 1) * r.Height;
            // If the plot area is smaller than 50 × 50, nothing is drawn at all.
            if (r.Width < 50 || r.Height < 50) return;

            var grid = new Pen(new SolidColorBrush(Color.FromRgb(225, 225, 225)), 1);
            // vertical grid at nice intervals
            double step = NiceStep((f2 - f1) / Math.Max(3, (int)(r.Width / 80)));
            // Starts at the first multiple of step at or above f1; the 1e-9 tolerances keep an
            // endpoint that equals a multiple from being lost to rounding.
            for (double t = Math.Ceiling(f1 / step - 1e-9) * step; t <= f2 + step * 1e-9; t += step)
            {
                dc.DrawLine(grid, new Point(X(t), r.Top), new Point(X(t), r.Bottom));
                var fb = SmithChartControl.Text(AxisFreq(t) + "Hz", 11.3 /* 8 pt */, Brushes.Black, false);
                // The label is centred under its line but clamped inside the area, so the
                // outermost labels are not cut off.
                dc.DrawText(fb, new Point(Math.Min(Math.Max(X(t) - fb.Width / 2, area.Left), area.Right - fb.Width), r.Bottom + 4));
            }
            // Finer horizontal grid for small ranges: 0.25 up to vmax 3, 0.5 up to 6, otherwise 1.
            double vstep = vmax <= 3 ? 0.25 : (vmax <= 6 ? 0.5 : 1);
            for (double v = 1; v <= vmax + 1e-9; v += vstep)
            {
                dc.DrawLine(grid, new Point(r.Left, Y(v)), new Point(r.Right, Y(v)));
                SmithChartControl.DrawText(dc, v.ToString("0.##"), 11.3 /* 8 pt */, Brushes.Black, r.Left - 32, Y(v) - 7, false);
            }
            dc.DrawRectangle(null, new Pen(Brushes.Gray, 1), r);
            // The VSWR = 2 reference is drawn only when it lies inside the axis.
            if (vmax > 2)
                dc.DrawLine(new Pen(Brushes.Orange, 1, DashStyle.Dash),
                    new Point(r.Left, Y(2)), new Point(r.Right, Y(2)));     // VSWR = 2
            if (f0 >= f1 && f0 <= f2)
                dc.DrawLine(new Pen(Brushes.Gray, 1, DashStyle.Dot),
                    new Point(X(f0), r.Top), new Point(X(f0), r.Bottom));   // design frequency

            // One sample per pixel of width, with at least two intervals, so each repaint calls
            // the callback n + 1 times.
            int n = Math.Max(2, (int)r.Width);
            var pts = new List<Point>();
            double best = double.MaxValue, bestF = 0;
            for (int i = 0; i <= n; i++)
            {
                double ff = f1 + (f2 - f1) * i / (double)n;
                double? v = vswrAt(ff);
                // A single null sample abandons the trace and shows only the hint; the grid and
                // axes already drawn stay.
                if (v == null)
                {
                    SmithChartControl.DrawText(dc, "Add a datapoint first.", 11.3 /* 8 pt */, Brushes.Red, r.Left + 10, r.Top + 10, false);
                    return;
                }
                // A NaN compares false here and never becomes the minimum; infinite and NaN values
                // are plotted at the top edge.
                if (v < best) { best = (double)v; bestF = ff; }
                pts.Add(new Point(X(ff), Y(double.IsInfinity((double)v) || double.IsNaN((double)v) ? vmax : (double)v)));
            }
            // Clipping keeps the 2 px line and its joins inside the frame.
            using (dc.PushClip(r))
                SmithChartControl.Polyline(dc, new Pen(Brushes.Blue, 2) { LineJoin = PenLineJoin.Round }, pts);
            // The minimum is taken over the sampled points only, so its frequency is accurate to
            // about one pixel's share of the span.
            SmithChartControl.DrawText(dc, $"Minimum VSWR {best:0.00} at {Eng.FormatFreq(bestF)}Hz",
                11.3 /* 8 pt */, Brushes.Blue, r.Left + 6, r.Top + 4, false);

            // crosshair with readout
            if (mouseX >= r.Left && mouseX <= r.Right)
            {
                // Inverse of X: turns the pointer position back into a frequency and queries the
                // callback directly rather than reading the sampled trace.
                double fm = f1 + (mouseX - r.Left) / r.Width * (f2 - f1);
                double? vm = vswrAt(fm);
                // A null result is shown as VSWR 0.00 in the readout.
                double vmx = vm ?? 0;
                dc.DrawLine(new Pen(Brushes.Black, 1), new Point(mouseX, r.Top), new Point(mouseX, r.Bottom));
                dc.DrawEllipse(Brushes.Red, null, new Point(mouseX, Y(vmx)), 3, 3);
                var lb = SmithChartControl.Text($"{Eng.FormatFreq(fm)}Hz   VSWR {vmx:0.00}",
                    11.3 /* 8 pt */, Brushes.Black, false);
                // The box is at least 150 px wide and moves left near the right edge, so it stays
                // inside the frame.
                double bw = Math.Max(150, lb.Width + 6);
                double bx = Math.Min(mouseX + 6, r.Right - bw);
                dc.FillRectangle(Brushes.White, new Rect(bx, r.Top + 22, bw, lb.Height + 2));
                dc.DrawText(lb, new Point(bx, r.Top + 22));
            }
        }

        /// <summary>
        /// Builds a vertically centred caption with the given gap before it and 4 px after it.
        /// </summary>
        internal static TextBlock FieldLabel(string t, double left) =>
            new TextBlock { Text = t, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(left, 0, 4, 0) };

        private class PlotControl : Control
        {
            private readonly SweepForm owner;
            /// <summary>
            /// −1 means no pointer; DrawSweep ignores any value outside the plot frame.
            /// </summary>
            private double mouseX = -1;
            public PlotControl(SweepForm owner) { this.owner = owner; ClipToBounds = true; }
            protected override void OnPointerMoved(PointerEventArgs e)
            { base.OnPointerMoved(e); mouseX = e.GetPosition(this).X; InvalidateVisual(); }
            protected override void OnPointerExited(PointerEventArgs e)
            { base.OnPointerExited(e); mouseX = -1; InvalidateVisual(); }

            public override void Render(DrawingContext dc)
            {
                // Clears to white first, so both the hint text and the chart sit on a clean
                // background.
                dc.FillRectangle(Brushes.White, new Rect(Bounds.Size));
                var rng = owner.Range;
                if (rng == null)
                {
                    SmithChartControl.DrawText(dc, "Enter a valid range (e.g. 2G to 3G).",
                        11.3 /* 8 pt */, Brushes.Red, 10, 10, false);
                    return;
                }
                var (f1, f2, vmax) = rng.Value;
                // Passes the full control bounds; DrawSweep subtracts its own margins.
                SweepForm.DrawSweep(dc, new Rect(Bounds.Size), f1, f2, vmax,
                    owner.vswrAt, owner.designFreq(), mouseX);
            }
        }
    }
}
