// Stand-in for ComponentOne FlexChart (C1.WPF.Chart / C1.Chart): a plain WPF control that
// draws each series as a line over its axes, hit-tests and saves images; not the real library.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using C1.Chart;

namespace C1.WPF.Chart
{
    public class C1FlexChart : Control
    {
        private const double AxisWidth = 45;   // room for the labels of one Y axis

        private Axis axisX = new Axis();
        private string footer;
        private HorizontalAlignment footerAlignment = HorizontalAlignment.Center;
        private bool updating;

        // Worked out by Compute() for the size being drawn or hit-tested.
        private Rect plot;
        private double xMin;
        private double xMax;
        private List<Line> lines;

        private sealed class Line
        {
            public Series Series;
            public List<Point> Points;
            public double YMin;
            public double YMax;
        }

        static C1FlexChart()
        {
            // A key no theme has a style for: no template, the control draws itself in OnRender.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(C1FlexChart), new FrameworkPropertyMetadata(typeof(C1FlexChart)));
        }

        public C1FlexChart()
        {
            Series = new ObservableCollection<Series>();
            Series.CollectionChanged += (sender, e) => Invalidate();
            Loaded += (sender, e) =>
            {
                ChartChange.Changed -= Invalidate;
                ChartChange.Changed += Invalidate;
            };
            Unloaded += (sender, e) => ChartChange.Changed -= Invalidate;
        }

        public event EventHandler<RenderEventArgs> Rendered;

        /// <summary>
        /// Stored only: nothing here reads it, and every series is drawn as a line whatever the
        /// value, unlike FlexChart, which draws the chosen kind of chart.
        /// </summary>
        public ChartType ChartType { get; set; }
        public RenderMode RenderMode { get; set; }
        public ObservableCollection<Series> Series { get; private set; }
        /// <summary>
        /// Stored only here; in FlexChart it lets a click on a legend entry hide or show that
        /// series.
        /// </summary>
        public bool LegendToggle { get; set; }
        /// <summary>
        /// Stored only here, so no tooltip ever appears, unlike FlexChart, which shows this content
        /// when the pointer is over the chart.
        /// </summary>
        public string ToolTipContent { get; set; }

        public Axis AxisX
        {
            get { return axisX; }
            set { axisX = value ?? new Axis(); Invalidate(); }
        }

        public string Footer
        {
            get { return footer; }
            set { footer = value; Invalidate(); }
        }

        public HorizontalAlignment FooterAlignment
        {
            get { return footerAlignment; }
            set { footerAlignment = value; Invalidate(); }
        }

        // No redraws between BeginUpdate and EndUpdate.
        public void BeginUpdate()
        {
            updating = true;
        }

        public void EndUpdate()
        {
            updating = false;
            Invalidate();
        }

        public HitTestInfo HitTest(Point point)
        {
            Compute(new Size(ActualWidth, ActualHeight));
            if (plot.IsEmpty || !plot.Contains(point))
            {
                return new HitTestInfo { ChartElement = ChartElement.None };
            }
            Line nearest = null;
            double best = double.PositiveInfinity;
            foreach (Line line in lines)
            {
                foreach (Point p in line.Points.Where(Valid))
                {
                    double dx = PixelX(p.X) - point.X;
                    double dy = PixelY(line, p.Y) - point.Y;
                    if (dx * dx + dy * dy < best)
                    {
                        best = dx * dx + dy * dy;
                        nearest = line;
                    }
                }
            }
            double x = xMin + (point.X - plot.Left) / plot.Width * (xMax - xMin);
            double y = nearest == null ? double.NaN : nearest.YMin + (plot.Bottom - point.Y) / plot.Height * (nearest.YMax - nearest.YMin);
            return new HitTestInfo { ChartElement = ChartElement.PlotArea, Series = nearest?.Series, X = x, Y = y };
        }

        public void SaveImage(Stream stream, ImageFormat format)
        {
            var size = new Size(Math.Max(1, ActualWidth), Math.Max(1, ActualHeight));
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                Draw(dc, size, Background ?? Brushes.White);
            }
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            BitmapEncoder encoder = format == ImageFormat.Jpeg ? new JpegBitmapEncoder()
                : format == ImageFormat.Bmp ? new BmpBitmapEncoder()
                : (BitmapEncoder)new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            if (format != ImageFormat.Svg)
            {
                encoder.Save(stream);
                return;
            }
            // Svg here is the PNG rendering, base64-encoded inside one svg image element, rather
            // than the vector shapes FlexChart writes.
            using (var png = new MemoryStream())
            {
                encoder.Save(png);
                string svg = string.Format(CultureInfo.InvariantCulture,
                    "<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"{0}\" height=\"{1}\">"
                    + "<image width=\"{0}\" height=\"{1}\" xlink:href=\"data:image/png;base64,{2}\"/></svg>",
                    bitmap.PixelWidth, bitmap.PixelHeight, Convert.ToBase64String(png.ToArray()));
                byte[] bytes = Encoding.UTF8.GetBytes(svg);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        protected override void OnRender(DrawingContext dc)
        {
            Draw(dc, new Size(ActualWidth, ActualHeight), Background ?? Brushes.Transparent);
            Rendered?.Invoke(this, new RenderEventArgs());
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == BackgroundProperty || e.Property == ForegroundProperty)
            {
                Invalidate();
            }
        }

        private void Invalidate()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(Invalidate));
            }
            else if (!updating)
            {
                InvalidateVisual();
            }
        }

        // Reads the data, the ranges of the axes and the plot rectangle for this size.
        private void Compute(Size size)
        {
            lines = Series.Select(s => new Line { Series = s, Points = s.GetPoints() }).ToList();
            foreach (Line line in lines)
            {
                // Each series gets its own Y range, from its AxisY or from its own data when AxisY
                // is null. FlexChart instead plots series without an AxisY against the chart's
                // shared AxisY, which this stub does not have, and no Y labels are drawn for those
                // series here.
                Range(line.Series.AxisY, line.Points.Select(p => p.Y), out line.YMin, out line.YMax);
            }
            Range(axisX, lines.SelectMany(l => l.Points).Select(p => p.X), out xMin, out xMax);
            int left = lines.Count(l => HasLabels(l, Position.Left));
            int right = lines.Count(l => HasLabels(l, Position.Right));
            double top = FontSize * 2;
            double bottom = (axisX.Labels ? FontSize * 2 : 6) + (string.IsNullOrEmpty(footer) ? 0 : FontSize * 2);
            double width = size.Width - (left + right) * AxisWidth - 12;
            double height = size.Height - top - bottom;
            plot = width > 1 && height > 1 ? new Rect(left * AxisWidth + 6, top, width, height) : Rect.Empty;
        }

        // Min and Max of the axis where set, else the range of the values.
        private static void Range(Axis axis, IEnumerable<double> values, out double min, out double max)
        {
            min = axis == null ? double.NaN : axis.Min;
            max = axis == null ? double.NaN : axis.Max;
            if (double.IsNaN(min) || double.IsNaN(max))
            {
                List<double> valid = values.Where(v => !double.IsNaN(v) && !double.IsInfinity(v)).ToList();
                min = double.IsNaN(min) ? (valid.Count > 0 ? valid.Min() : 0) : min;
                max = double.IsNaN(max) ? (valid.Count > 0 ? valid.Max() : 1) : max;
            }
            if (max <= min)
            {
                max = min + 1;
            }
        }

        private static bool HasLabels(Line line, Position position)
        {
            return line.Series.AxisY != null && line.Series.AxisY.Labels && line.Series.AxisY.Position == position;
        }

        private static bool Valid(Point p)
        {
            return !double.IsNaN(p.X) && !double.IsNaN(p.Y) && !double.IsInfinity(p.X) && !double.IsInfinity(p.Y);
        }

        private double PixelX(double x)
        {
            return plot.Left + (x - xMin) / (xMax - xMin) * plot.Width;
        }

        private double PixelY(Line line, double y)
        {
            return plot.Bottom - (y - line.YMin) / (line.YMax - line.YMin) * plot.Height;
        }

        // The values at MajorUnit steps (else a tenth of the range) from min to max.
        private static IEnumerable<double> Ticks(Axis axis, double min, double max)
        {
            double unit = axis.MajorUnit;
            if (double.IsNaN(unit) || unit <= 0 || (max - min) / unit > 200)
            {
                // With no usable MajorUnit the step is a tenth of the range, so 0 to 7.3 gives
                // ticks at 0, 0.73, 1.46 and so on up to 7.3, where FlexChart picks a rounded
                // step.
                unit = (max - min) / 10;
            }
            double first = Math.Ceiling(min / unit) * unit;
            for (int i = 0; first + i * unit <= max + unit * 1e-9; i++)
            {
                yield return first + i * unit;
            }
        }

        private void Draw(DrawingContext dc, Size size, Brush background)
        {
            dc.DrawRectangle(background, null, new Rect(size));
            Compute(size);
            if (plot.IsEmpty)
            {
                return;
            }
            dc.DrawRectangle(null, new Pen(Foreground, 0.5), plot);
            foreach (double x in Ticks(axisX, xMin, xMax))
            {
                double px = PixelX(x);
                if (axisX.MajorGrid)
                {
                    dc.DrawLine(GridPen(axisX), new Point(px, plot.Top), new Point(px, plot.Bottom));
                }
                if (axisX.Labels)
                {
                    DrawText(dc, x.ToString(axisX.Format), Foreground, new Point(px, plot.Bottom + 2), 0.5);
                }
            }
            int leftIndex = 0;
            int rightIndex = 0;
            foreach (Line line in lines.Where(l => l.Series.AxisY != null))
            {
                Axis axis = line.Series.AxisY;
                double column = HasLabels(line, Position.Left) ? plot.Left - 4 - AxisWidth * leftIndex++
                    : HasLabels(line, Position.Right) ? plot.Right + 4 + AxisWidth * rightIndex++
                    : double.NaN;
                double align = axis.Position == Position.Left ? 1 : 0;
                foreach (double y in Ticks(axis, line.YMin, line.YMax))
                {
                    double py = PixelY(line, y);
                    if (axis.MajorGrid)
                    {
                        dc.DrawLine(GridPen(axis), new Point(plot.Left, py), new Point(plot.Right, py));
                    }
                    if (!double.IsNaN(column))
                    {
                        DrawText(dc, y.ToString(axis.Format), axis.Style?.Stroke ?? Foreground, new Point(column, py - FontSize * 0.6), align);
                    }
                }
            }
            dc.PushClip(new RectangleGeometry(plot));
            foreach (Line line in lines)
            {
                DrawLine(dc, line);
            }
            dc.Pop();
            double legendX = plot.Left;
            foreach (Line line in lines.Where(l => !string.IsNullOrEmpty(l.Series.SeriesName)))
            {
                double middle = FontSize * 0.9;
                dc.DrawLine(SeriesPen(line.Series), new Point(legendX, middle), new Point(legendX + 16, middle));
                legendX += DrawText(dc, line.Series.SeriesName, Foreground, new Point(legendX + 20, middle - FontSize * 0.6), 0) + 36;
            }
            if (!string.IsNullOrEmpty(footer))
            {
                double align = footerAlignment == HorizontalAlignment.Left ? 0 : footerAlignment == HorizontalAlignment.Right ? 1 : 0.5;
                DrawText(dc, footer, Foreground, new Point(4 + align * (size.Width - 8), size.Height - FontSize * 1.6), align);
            }
        }

        // The series as a polyline: NaN points break it, points far outside the X range are left out.
        private void DrawLine(DrawingContext dc, Line line)
        {
            List<Point> points = line.Points;
            var geometry = new StreamGeometry();
            using (StreamGeometryContext context = geometry.Open())
            {
                bool drawing = false;
                for (int i = 0; i < points.Count; i++)
                {
                    if (!Valid(points[i]) || !(Shown(points, i - 1, i) || Shown(points, i, i + 1)))
                    {
                        drawing = false;
                        continue;
                    }
                    var pixel = new Point(PixelX(points[i].X), PixelY(line, points[i].Y));
                    if (drawing)
                    {
                        context.LineTo(pixel, true, false);
                    }
                    else
                    {
                        context.BeginFigure(pixel, false, false);
                    }
                    drawing = true;
                }
            }
            geometry.Freeze();
            dc.DrawGeometry(null, SeriesPen(line.Series), geometry);
        }

        // Whether the segment from point a to point b (or point a alone when b is a) meets the X range.
        private bool Shown(List<Point> points, int a, int b)
        {
            if (a < 0 || b >= points.Count)
            {
                return points.Count == 1 && points[0].X >= xMin && points[0].X <= xMax;
            }
            return Math.Min(points[a].X, points[b].X) <= xMax && Math.Max(points[a].X, points[b].X) >= xMin;
        }

        private Pen GridPen(Axis axis)
        {
            ChartStyle style = axis.MajorGridStyle;
            return new Pen(style?.Stroke ?? Brushes.LightGray, style?.StrokeThickness ?? 1);
        }

        private Pen SeriesPen(Series series)
        {
            // A series without a Style stroke is drawn in Foreground here, where FlexChart gives
            // each such series its own colour from its palette.
            return new Pen(series.Style?.Stroke ?? Foreground, series.Style?.StrokeThickness ?? 1);
        }

        // Draws text at a point: align 0 starts it there, 0.5 centres it, 1 ends it there. Returns its width.
        private double DrawText(DrawingContext dc, string text, Brush brush, Point at, double align)
        {
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface(FontFamily, FontStyle, FontWeight, FontStretch), FontSize, brush,
                VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(formatted, new Point(at.X - formatted.Width * align, at.Y));
            return formatted.Width;
        }
    }
}
