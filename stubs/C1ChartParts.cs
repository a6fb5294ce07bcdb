// Stand-in for ComponentOne FlexChart (C1.WPF.Chart / C1.Chart): the enums, axes, series and
// styles that WPC40's Scope uses with C1FlexChart; not the real library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://schemas.componentone.com/winfx/2006/xaml", "C1.WPF.Chart")]

namespace C1.Chart
{
    /// <summary>
    /// Only Line is here; the library's ChartType also has kinds such as Column, Bar, Scatter and
    /// Area, and this stub's chart draws every series as a line whatever the value.
    /// </summary>
    public enum ChartType { Line }

    /// <summary>
    /// Top, Bottom and Auto, which the library's Position also has, are missing here.
    /// </summary>
    public enum Position { None, Left, Right }

    /// <summary>
    /// The library's ChartElement also names parts such as the axes, legend, header and footer,
    /// while this stub's HitTest only ever gives None or PlotArea.
    /// </summary>
    public enum ChartElement { None, PlotArea }

    public enum ImageFormat { Png, Jpeg, Bmp, Svg }

    public enum RenderMode { GDI }
}

namespace C1.WPF.Chart
{
    using C1.Chart;

    // Every setter of a chart part raises Changed; the charts on screen redraw.
    internal static class ChartChange
    {
        internal static event Action Changed;

        internal static void Set<T>(ref T field, T value)
        {
            field = value;
            Raise();
        }

        internal static void Raise()
        {
            Changed?.Invoke();
        }
    }

    public class ChartStyle
    {
        private Brush stroke;
        private double strokeThickness = 1;

        public Brush Stroke { get { return stroke; } set { ChartChange.Set(ref stroke, value); } }
        public double StrokeThickness { get { return strokeThickness; } set { ChartChange.Set(ref strokeThickness, value); } }
    }

    public class Axis
    {
        private double min = double.NaN;
        private double max = double.NaN;
        private double majorUnit = double.NaN;
        private bool majorGrid;
        private ChartStyle majorGridStyle;
        private bool labels = true;
        private Position position;
        private ChartStyle style;
        private string format;

        // Min and Max: double.NaN means taken from the data.
        public double Min { get { return min; } set { ChartChange.Set(ref min, value); } }
        public double Max { get { return max; } set { ChartChange.Set(ref max, value); } }
        public double MajorUnit { get { return majorUnit; } set { ChartChange.Set(ref majorUnit, value); } }
        public bool MajorGrid { get { return majorGrid; } set { ChartChange.Set(ref majorGrid, value); } }
        public ChartStyle MajorGridStyle { get { return majorGridStyle; } set { ChartChange.Set(ref majorGridStyle, value); } }
        public bool Labels { get { return labels; } set { ChartChange.Set(ref labels, value); } }
        public Position Position { get { return position; } set { ChartChange.Set(ref position, value); } }
        public ChartStyle Style { get { return style; } set { ChartChange.Set(ref style, value); } }
        public string Format { get { return format; } set { ChartChange.Set(ref format, value); } }
    }

    public class Series
    {
        private IEnumerable itemsSource;
        private string binding;
        private string bindingX;
        private ChartStyle style;
        private Axis axisY;
        private string seriesName;

        public IEnumerable ItemsSource
        {
            get { return itemsSource; }
            set
            {
                if (itemsSource is INotifyCollectionChanged oldItems)
                {
                    oldItems.CollectionChanged -= OnItemsChanged;
                }
                if (value is INotifyCollectionChanged newItems)
                {
                    newItems.CollectionChanged += OnItemsChanged;
                }
                ChartChange.Set(ref itemsSource, value);
            }
        }

        // Names of the item properties holding Y and X.
        public string Binding { get { return binding; } set { ChartChange.Set(ref binding, value); } }
        public string BindingX { get { return bindingX; } set { ChartChange.Set(ref bindingX, value); } }
        public ChartStyle Style { get { return style; } set { ChartChange.Set(ref style, value); } }
        public Axis AxisY { get { return axisY; } set { ChartChange.Set(ref axisY, value); } }
        public string SeriesName { get { return seriesName; } set { ChartChange.Set(ref seriesName, value); } }

        // The data as points (x, y); x is the item index when BindingX is not set.
        internal List<Point> GetPoints()
        {
            var points = new List<Point>();
            if (itemsSource == null)
            {
                return points;
            }
            int index = 0;
            foreach (object item in itemsSource)
            {
                if (item is Point point && binding == "Y" && bindingX == "X")
                {
                    points.Add(point);
                }
                else
                {
                    double x = string.IsNullOrEmpty(bindingX) ? index : Value(item, bindingX);
                    points.Add(new Point(x, Value(item, binding)));
                }
                index++;
            }
            return points;
        }

        private static double Value(object item, string property)
        {
            object value = item;
            if (item != null && !string.IsNullOrEmpty(property))
            {
                value = item.GetType().GetProperty(property)?.GetValue(item, null);
            }
            return value is IConvertible ? Convert.ToDouble(value, CultureInfo.InvariantCulture) : double.NaN;
        }

        private void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            ChartChange.Raise();
        }
    }

    /// <summary>
    /// Only these four are here; the library's HitTestInfo also reports things such as the index of
    /// the point and the distance to it.
    /// </summary>
    public class HitTestInfo
    {
        public ChartElement ChartElement { get; internal set; }
        public Series Series { get; internal set; }
        public object X { get; internal set; }
        public object Y { get; internal set; }
    }

    public class RenderEventArgs : EventArgs
    {
    }
}
