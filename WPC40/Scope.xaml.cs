/*
 * A WPF user control that works as a four-channel scope. Each call of AquireAndDraw polls up to
 * four process values through MainWindow.cGarrorioCom, divides each by a per-channel factor and
 * appends the result to a rolling live buffer (_pts1.._pts4) and to a full history buffer
 * (_pts1b.._pts4b). StartStop switches between a run, which shows the live buffers in a moving
 * ten-division X window, and browsing, which shows the history through the slider slData and lets
 * two mouse-set markers measure X/Y differences. Channel setup comes from the process-data list,
 * from a saved temp text file, or from a CSV that the save handler writes and ReadExcelData reads
 * back. ScaleAxisY turns each channel's min/max choice into a ten-division Y axis. Colors and line
 * widths come from application settings and go into static brushes and styles shared by all
 * instances.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Microsoft.Win32;
using System.Diagnostics;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.IO;
using C1.WPF.Chart;
using C1.Chart;
using CsvHelper;
using System.Collections.Generic;
using System.Linq;
using System.Dynamic;
using System.Globalization;

namespace WPC40
    {
    /// <summary>
    /// Interaction logic for Scope.xaml
    /// </summary>
    public partial class Scope : UserControl
      {
      /// <summary>
      /// While true, InitScope shows the read-only channel name labels instead of the source combo
      /// boxes and binds no process list to them, and Ch_SourceChanged ignores every selection
      /// change.
      /// </summary>
      public bool OfflineMode
        {
        get { return _offlineMode; }
        set { _offlineMode = value; }
        }
      /// <summary>
      /// True while channel settings are being restored, either after InitScope matched the saved
      /// temp file or during ReadExcelData. While it is set, Ch_SourceChanged returns early, so
      /// restored selections do not overwrite the loaded units, divisors and ranges with defaults.
      /// The constructor clears it again at the end of construction.
      /// </summary>
      public bool isReaded
        {
        get { return _isReaded; }
        set { _isReaded = value; }
        }
      /// <summary>
      /// Copy of MainWindow.cGarrorioCom.ListeProzessData taken in InitScope; adding to or removing
      /// from that list later does not change the copy's membership.
      /// </summary>
      public List<LiProzessdaten> currentLiProzessdatens;
      /// <summary>
      /// Brushes and styles are static, so every Scope instance shares them; ChangeColors changes
      /// their colors in place and every series using them follows.
      /// </summary>
      private static SolidColorBrush BrushChannel1 = new SolidColorBrush();
      private static SolidColorBrush BrushChannel2 = new SolidColorBrush();
      private static SolidColorBrush BrushChannel3 = new SolidColorBrush();
      private static SolidColorBrush BrushChannel4 = new SolidColorBrush();
      /// <summary>
      /// Each style serves as both the series line style and its Y-axis style, so the constructor's
      /// StrokeThickness of 1 on series1.AxisY.Style also sets series1's line until StartStop or
      /// ChangeColors apply the configured line width.
      /// </summary>
      private static ChartStyle Style1 = new ChartStyle();
      private static ChartStyle Style2 = new ChartStyle();
      private static ChartStyle Style3 = new ChartStyle();
      private static ChartStyle Style4 = new ChartStyle();
      /// <summary>
      /// One grid style serves the X axis and all four Y axes, so a change to its stroke or
      /// thickness affects every grid at once.
      /// </summary>
      private static ChartStyle gridStyle = new ChartStyle();
      private static ChartStyle gridStyleRunning = new ChartStyle();
      /// <summary>
      /// Row count of the most recent CSV export, taken from the channel 1 history.
      /// </summary>
      private int LengthOfMeasurement;

      private static SolidColorBrush BrushCursor1 = new SolidColorBrush();
      private static SolidColorBrush BrushCursor2 = new SolidColorBrush();
      private static ChartStyle StyleCursor1 = new ChartStyle();
      private static ChartStyle StyleCursor2 = new ChartStyle();


      /// <summary>
      /// Live buffers bound to the series while running. Once the X window is full, each new sample
      /// first removes the oldest point, so from then on their length stays fixed.
      /// </summary>
      private ObservableCollection<Point> _pts1 = new ObservableCollection<Point>();
      private ObservableCollection<Point> _pts2 = new ObservableCollection<Point>();
      private ObservableCollection<Point> _pts3 = new ObservableCollection<Point>();
      private ObservableCollection<Point> _pts4 = new ObservableCollection<Point>();

      /// <summary>
      /// Sample times only, with NaN as Y, one entry per acquisition or loaded row.
      /// Ch_SourceChanged uses it to rebuild a channel's history with empty values at the same
      /// times.
      /// </summary>
      private ObservableCollection<Point> _pts0b = new ObservableCollection<Point>();
      /// <summary>
      /// Full history per channel, never trimmed during a run and bound to the series after stop or
      /// CSV load. Each acquisition appends to all four, so index i refers to the same sample in
      /// each; the CSV export relies on this.
      /// </summary>
      private ObservableCollection<Point> _pts1b = new ObservableCollection<Point>();
      private ObservableCollection<Point> _pts2b = new ObservableCollection<Point>();
      private ObservableCollection<Point> _pts3b = new ObservableCollection<Point>();
      private ObservableCollection<Point> _pts4b = new ObservableCollection<Point>();

      private static SolidColorBrush BrushBackground = new SolidColorBrush();
      private static ChartStyle StyleBackground = new ChartStyle();
      private static SolidColorBrush BrushGrid = new SolidColorBrush();

      /// <summary>
      /// Marker points. A set marker holds five points: the left and right ends of a horizontal
      /// line, the picked point, and the bottom and top of a vertical line. A count of five is what
      /// the mouse handlers test to know that a marker exists.
      /// </summary>
      private ObservableCollection<Point> _ptsM1 = new ObservableCollection<Point>();
      private ObservableCollection<Point> _ptsM2 = new ObservableCollection<Point>();

      private Series series1 = new Series();
      private Series series2 = new Series();
      private Series series3 = new Series();
      private Series series4 = new Series();
      /// <summary>
      /// Marker series get an axis positioned None, so their points add no visible Y axis.
      /// </summary>
      private Series seriesM1 = new Series();
      private Series seriesM2 = new Series();

      /// <summary>
      /// Measures milliseconds since the first sample after start; its reading becomes the X of
      /// each point.
      /// </summary>
      private Stopwatch stopWatch;
      /// <summary>
      /// Compensation factor of each channel's source. Each parsed reply is divided by it, e.g. a
      /// reply of 1500 with factor 10 plots 150.
      /// </summary>
      private int DivisorSeries1;
      private int DivisorSeries2;
      private int DivisorSeries3;
      private int DivisorSeries4;
      /// <summary>
      /// Wall-clock start of the last run, written to the CSV header block.
      /// </summary>
      private DateTime Startzeit;
      /// <summary>
      /// True between start and stop; AquireAndDraw records nothing while it is false.
      /// </summary>
      private bool _runscope;
      private bool _workgroudrun;
      /// <summary>
      /// Milliseconds per X division; the visible window is ten divisions wide.
      /// </summary>
      private int _timebase;
      private bool _offlineMode;
      /// <summary>
      /// Set when a run starts or restarts; the next AquireAndDraw then restarts the stopwatch and
      /// uses timestamp 0.
      /// </summary>
      private bool justStarted = true;
      /// <summary>
      /// Set once the first ten divisions are filled. From then on, AquireAndDraw removes one live
      /// point per channel before each append.
      /// </summary>
      private bool rolledover = false;
      private Point actualPoint = new Point();
      /// <summary>
      /// Only element 1 is read or written, as a counter that groups acquisitions into one chart
      /// update.
      /// </summary>
      private double[] x_value = new double[12];
      private double[,] y_value = new double[12, 5];
      private BackgroundWorker bw;
      private bool _isReaded;
      /// <summary>
      /// Last raw reply per channel. A channel whose source text is empty sends no query, so its
      /// previous reply is what gets parsed.
      /// </summary>
      string answer1;
      string answer2;
      string answer3;
      string answer4;
      double returnValY;
      /// <summary>
      /// Millisecond time of the latest sample; StopScope makes it the slider maximum and value.
      /// </summary>
      int _timestamp;
      /// <summary>
      /// 1 while a chart BeginUpdate is open and not yet matched by EndUpdate.
      /// </summary>
      int scope_update;

      /// <summary>
      /// minvals is descending and maxvals ascending, so raising SelectedIndex by one lowers a
      /// minimum or raises a maximum. The drop-down handlers rely on this order to restore min &lt;
      /// max.
      /// </summary>
      private int[] minvals = new int[] { 5000, 3000, 2000, 1000, 500, 200, 100, 75, 50, 25, 20, 10, 0, -10, -20, -25, -50, -75, -100, -200, -500, -1000, -2000, -5000 };
      private int[] maxvals = new int[] { 0, 10, 20, 25, 50, 75, 100, 200, 500, 1000, 2000, 3000, 5000, 10000 };



      /// <summary>
      /// Builds the control. InitScope runs first, so a matching saved settings file has already
      /// chosen sources, units and ranges before the series, axes and colors are set up here. The
      /// whole setup sits in one try block, so the first exception skips every remaining step of
      /// it.
      /// </summary>
      public Scope(bool offline)
        {

        try
          {
          InitializeComponent();

          _offlineMode = offline;

          InitScope();
          // Timebase text parsed as ms per division; e.g. 100 gives an X range of 0..1000 below.
          _timebase = int.Parse(cbTimebase.Text);
          sbMeasure.IsEnabled = false;




          // Colors come from application settings, converted by WindowSettings.Convert2MediaColor.
          BrushChannel1.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh1); 
          BrushChannel2.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh2);
          BrushChannel3.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh3);
          BrushChannel4.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh4);
          BrushCursor1.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCursor1);
          BrushCursor2.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCursor2);
          BrushBackground.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeBackgColor);
          BrushGrid.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeGridColor);

          Style1.Stroke = BrushChannel1;
          Style2.Stroke = BrushChannel2;
          Style3.Stroke = BrushChannel3;
          Style4.Stroke = BrushChannel4;
          StyleCursor1.Stroke = BrushCursor1;
          StyleCursor2.Stroke = BrushCursor2;


          gridStyle.Stroke = BrushGrid;
          gridStyle.StrokeThickness = 0.2;

          gridStyleRunning.Stroke = new SolidColorBrush(Color.FromArgb(240, 240, 240, 240));


          chart.RenderMode = RenderMode.GDI;
          chart.Background = BrushBackground;
          // The X axis starts at 0..10 timebases, with one grid line per timebase and no labels.
          // Labels are switched on after stop or load.
          chart.AxisX = new Axis() { MajorGrid = true, Min = 0, Max = 10 * int.Parse(cbTimebase.Text), Labels = false };
          chart.AxisX.MajorUnit = _timebase;
          chart.AxisX.MajorGridStyle = gridStyle;
          chart.LegendToggle = true;

          series1.ItemsSource = _pts1;
          series1.Binding = "Y";
          series1.BindingX = "X";
          series1.Style = Style1;
          // Channels 1 and 3 use left Y axes and channels 2 and 4 right ones; each channel has its
          // own axis and scale.
          series1.AxisY = new Axis() { Position = C1.Chart.Position.Left };
          series1.AxisY.Style = Style1;
          series1.AxisY.Style.StrokeThickness = 1;
          series1.AxisY.Format = "F0";
          series1.SeriesName = cbSourceCh1.Text;
          series1.AxisY.MajorGridStyle = gridStyle;
          series1.AxisY.MajorGrid = true;
          lbChannel1.Foreground = BrushChannel1;

          series2.ItemsSource = _pts2;
          series2.Binding = "Y";
          series2.BindingX = "X";
          series2.Style = Style2;
          series2.AxisY = new Axis() { Position = C1.Chart.Position.Right };
          series2.AxisY.Style = Style2;
          series2.SeriesName = cbSourceCh2.Text;
          series2.AxisY.MajorGridStyle = gridStyle;
          series2.AxisY.MajorGrid = true;
          lbChannel2.Foreground = BrushChannel2;

          series3.ItemsSource = _pts3;
          series3.Binding = "Y";
          series3.BindingX = "X";
          series3.Style = Style3;
          series3.AxisY = new Axis() { Position = C1.Chart.Position.Left };
          series3.AxisY.Style = Style3;
          series3.SeriesName = cbSourceCh3.Text;
          series3.AxisY.MajorGridStyle = gridStyle;
          series3.AxisY.MajorGrid = true;
          lbChannel3.Foreground = BrushChannel3;

          series4.ItemsSource = _pts4;
          series4.Binding = "Y";
          series4.BindingX = "X";
          series4.Style = Style4;
          series4.AxisY = new Axis() { Position = C1.Chart.Position.Right };
          series4.AxisY.Style = Style4;
          series4.SeriesName = cbSourceCh4.Text;
          lbChannel4.Foreground = BrushChannel4;
          series4.AxisY.MajorGridStyle = gridStyle;
          series4.AxisY.MajorGrid = true;

          // The chart fills the placeholders in braces with the series name and the hovered
          // point's X and Y.
          chart.ToolTipContent = "Parameter: {seriesName}\nZeit: {x}ms\nMagnitude: {y}";


          seriesM1.ItemsSource = _ptsM1;
          seriesM1.Binding = "Y";
          seriesM1.BindingX = "X";
          seriesM1.AxisY = new Axis() { Position = C1.Chart.Position.None };
          seriesM1.Style = StyleCursor1;


          seriesM2.ItemsSource = _ptsM2;
          seriesM2.Binding = "Y";
          seriesM2.BindingX = "X";
          seriesM2.AxisY = new Axis() { Position = C1.Chart.Position.None };
          seriesM2.Style = StyleCursor2;

          // All four pairs of range boxes use the same two arrays as item sources.
          cbMin1.ItemsSource = minvals;
          cbMax1.ItemsSource = maxvals;

          cbMin2.ItemsSource = minvals;
          cbMax2.ItemsSource = maxvals;

          cbMin3.ItemsSource = minvals;
          cbMax3.ItemsSource = maxvals;

          cbMin4.ItemsSource = minvals;
          cbMax4.ItemsSource = maxvals;

          // isReaded here still holds InitScope's result. Without saved settings, each channel
          // gets a range chosen from its unit. With saved settings, the combo boxes already hold
          // the saved min/max, and these are applied directly.
          if(!isReaded)
            {
            ChoseDefaultRange(series1, this.lbPhysUnit1.Content.ToString(), cbMin1, cbMax1);
            ChoseDefaultRange(series2, this.lbPhysUnit2.Content.ToString(), cbMin2, cbMax2);
            ChoseDefaultRange(series3, this.lbPhysUnit3.Content.ToString(), cbMin3, cbMax3);
            ChoseDefaultRange(series4, this.lbPhysUnit4.Content.ToString(), cbMin4, cbMax4);
            }
          else
            {
            // The int casts need a selected value; a box with no selection makes the cast throw
            // into the catch.
            ScaleAxisY(series1, (int)cbMin1.SelectedValue, (int)cbMax1.SelectedValue);
            ScaleAxisY(series2, (int)cbMin2.SelectedValue, (int)cbMax2.SelectedValue);
            ScaleAxisY(series3, (int)cbMin3.SelectedValue, (int)cbMax3.SelectedValue);
            ScaleAxisY(series4, (int)cbMin4.SelectedValue, (int)cbMax4.SelectedValue);
            }
          }
        catch(Exception)
          {
          }
        // Cleared after construction so that later source changes are handled by Ch_SourceChanged
        // again.
        isReaded = false;
        stopWatch = new Stopwatch();
        }




      /// <summary>
      /// Resets the recording state and rebuilds the channel setup. In online mode, the sources are
      /// restored from the temp settings file when its first line matches the current pin list.
      /// Otherwise the first four process values are picked and all channels start hidden.
      /// </summary>
      public void InitScope()
        {
        isReaded = false;
        justStarted = true;
        _workgroudrun = false;
        _pts1.Clear();
        _pts2.Clear();
        _pts3.Clear();
        _pts4.Clear();

        _pts0b.Clear();
        _pts1b.Clear();
        _pts2b.Clear();
        _pts3b.Clear();
        _pts4b.Clear();

        _ptsM1.Clear();
        _ptsM2.Clear();

        try
          {
          // Offline mode shows fixed name labels; online mode shows the selectable source boxes.
          if(_offlineMode)
            {
            lbchName1.Visibility = Visibility.Visible;
            lbchName2.Visibility = Visibility.Visible;
            lbchName3.Visibility = Visibility.Visible;
            lbchName4.Visibility = Visibility.Visible;
            cbSourceCh1.Visibility = Visibility.Collapsed;
            cbSourceCh2.Visibility = Visibility.Collapsed;
            cbSourceCh3.Visibility = Visibility.Collapsed;
            cbSourceCh4.Visibility = Visibility.Collapsed;
            }
          else
            {
            lbchName1.Visibility = Visibility.Collapsed;
            lbchName2.Visibility = Visibility.Collapsed;
            lbchName3.Visibility = Visibility.Collapsed;
            lbchName4.Visibility = Visibility.Collapsed;
            cbSourceCh1.Visibility = Visibility.Visible;
            cbSourceCh2.Visibility = Visibility.Visible;
            cbSourceCh3.Visibility = Visibility.Visible;
            cbSourceCh4.Visibility = Visibility.Visible;
            }

          cbSourceCh1.ItemsSource = null;
          cbSourceCh2.ItemsSource = null;
          cbSourceCh3.ItemsSource = null;
          cbSourceCh4.ItemsSource = null;

          currentLiProzessdatens = new List<LiProzessdaten>();
          foreach(LiProzessdaten i in MainWindow.cGarrorioCom.ListeProzessData)
            currentLiProzessdatens.Add(i);

          if(!_offlineMode)
            {
            // All four boxes bind the same list, so an index means the same process value in every
            // box; the restore loop below uses this.
            cbSourceCh1.ItemsSource = MainWindow.cGarrorioCom.ListeProzessData;
            cbSourceCh2.ItemsSource = MainWindow.cGarrorioCom.ListeProzessData;
            cbSourceCh3.ItemsSource = MainWindow.cGarrorioCom.ListeProzessData;
            cbSourceCh4.ItemsSource = MainWindow.cGarrorioCom.ListeProzessData;
            string[] lines = new string[] { };
            // Settings file path: the system temp folder plus MainWindow.ModulID plus ".txt".
            string file = Path.GetTempPath() + MainWindow.ModulID + ".txt";
            string firstline = "Pins;";

            if(File.Exists(file))
              {
              lines = File.ReadAllLines(file);

              if(lines.Length > 5 && lines[0].StartsWith("Pins"))
                {
                string fl = lines[0];
                foreach(LiRCio i in MainWindow.cGarrorioCom.ListeRCio)
                  {
                  firstline = firstline + i.Name + ";";
                  }

                if(fl == firstline)
                  isReaded = true;
                }
              }

            if(isReaded)    // Read saved config file
              {
              
              string names = lines[1];
              if(names.StartsWith("Name"))
                {
                var parts = names.Split(';').ToList();
                series1.SeriesName = parts[1];
                series2.SeriesName = parts[2];
                series3.SeriesName = parts[3];
                series4.SeriesName = parts[4];
                lbchName1.Content = parts[1];
                lbchName2.Content = parts[2];
                lbchName3.Content = parts[3];
                lbchName4.Content = parts[4];
                lbchName1.Background = Brushes.LightGray;
                lbchName2.Background = Brushes.LightGray;
                lbchName3.Background = Brushes.LightGray;
                lbchName4.Background = Brushes.LightGray;
                // Index i walks the list bound to the combo boxes. A matching name selects that
                // position, a later duplicate name wins, and a name with no match leaves the box
                // unchanged.
                int i = 0;
                foreach(LiProzessdaten ii in MainWindow.cGarrorioCom.ListeProzessData)
                  {
                  if(ii.Name == parts[1])
                    cbSourceCh1.SelectedIndex = i;
                  if(ii.Name == parts[2])
                    cbSourceCh2.SelectedIndex = i;
                  if(ii.Name == parts[3])
                    cbSourceCh3.SelectedIndex = i;
                  if(ii.Name == parts[4])
                    cbSourceCh4.SelectedIndex = i;
                  i++;
                  }
                // Find returns null when the box text matches no process value. Reading CompFactor
                // then throws, the catch swallows it, and the restore ends at this point.
                DivisorSeries1 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh1.Text)).CompFactor;
                DivisorSeries2 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh2.Text)).CompFactor;
                DivisorSeries3 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh3.Text)).CompFactor;
                DivisorSeries4 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh4.Text)).CompFactor;

                string phys = lines[2];
                if(phys.StartsWith("Unit"))
                  {
                  var unitParts = phys.Split(';').ToList();
                  // The unit is appended to the series name after a space, e.g. "Current" and "mA"
                  // give "Current mA".
                  series1.SeriesName = series1.SeriesName + " " + unitParts[1];
                  series2.SeriesName = series2.SeriesName + " " + unitParts[2];
                  series3.SeriesName = series3.SeriesName + " " + unitParts[3];
                  series4.SeriesName = series4.SeriesName + " " + unitParts[4];
                  lbPhysUnit1.Content = unitParts[1];
                  lbPhysUnit2.Content = unitParts[2];
                  lbPhysUnit3.Content = unitParts[3];
                  lbPhysUnit4.Content = unitParts[4];
                  }

                string min = lines[3];
                if(min.StartsWith("Min"))
                  {
                  var minParts = min.Split(';').ToList();
                  // The parsed values are matched against the minvals and maxvals items the boxes
                  // show.
                  cbMin1.SelectedValue = int.Parse(minParts[1]);
                  cbMin2.SelectedValue = int.Parse(minParts[2]);
                  cbMin3.SelectedValue = int.Parse(minParts[3]);
                  cbMin4.SelectedValue = int.Parse(minParts[4]);
                  }

                string max = lines[4];
                if(max.StartsWith("Max"))
                  {
                  var maxParts = max.Split(';').ToList();
                  cbMax1.SelectedValue = int.Parse(maxParts[1]);
                  cbMax2.SelectedValue = int.Parse(maxParts[2]);
                  cbMax3.SelectedValue = int.Parse(maxParts[3]);
                  cbMax4.SelectedValue = int.Parse(maxParts[4]);
                  }

                string ckb = lines[5];
                if(ckb.StartsWith("Is"))
                  {
                  // Only checked channels are placed in the chart. AquireAndDraw records real
                  // values only for series in the chart, so unchecked channels record NaN.
                  this.chart.Series.Clear();
                  var ckbParts = ckb.Split(';').ToList();
                  ckbCh1.IsChecked = bool.Parse(ckbParts[1]);
                  if(ckbCh1.IsChecked == true)
                    chart.Series.Add(series1);
                  ckbCh2.IsChecked = bool.Parse(ckbParts[2]);
                  if(ckbCh2.IsChecked == true)
                    chart.Series.Add(series2);
                  ckbCh3.IsChecked = bool.Parse(ckbParts[3]);
                  if(ckbCh3.IsChecked == true)
                    chart.Series.Add(series3);
                  ckbCh4.IsChecked = bool.Parse(ckbParts[4]);
                  if(ckbCh4.IsChecked == true)
                    chart.Series.Add(series4);

                  chart.AxisX.Labels = true;
                  }
                }
              }
            else
              {

              // Channel n gets list entry n-1 when the list is long enough; otherwise its box
              // keeps no selection.
              if(cbSourceCh1.Items.Count > 0)    // first value on first axis
                {
                cbSourceCh1.SelectedIndex = 0;
                }
              if(cbSourceCh2.Items.Count > 1)
                {
                cbSourceCh2.SelectedIndex = 1;
                }
              if(cbSourceCh3.Items.Count > 2)
                {
                cbSourceCh3.SelectedIndex = 2;
                }
              if(cbSourceCh4.Items.Count > 3)
                {
                cbSourceCh4.SelectedIndex = 3;
                }
              // Unit and divisor are looked up by the selected name. A name with no match makes
              // Find return null and throws into the catch.
              lbPhysUnit1.Content = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh1.Text)).PhysUnit;
              lbPhysUnit2.Content = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh2.Text)).PhysUnit;
              lbPhysUnit3.Content = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh3.Text)).PhysUnit;
              lbPhysUnit4.Content = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh4.Text)).PhysUnit;
              DivisorSeries1 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh1.Text)).CompFactor;
              DivisorSeries2 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh2.Text)).CompFactor;
              DivisorSeries3 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh3.Text)).CompFactor;
              DivisorSeries4 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbSourceCh4.Text)).CompFactor;


              // Without saved settings, all channels start unchecked and absent from the chart.
              chart.Series.Clear();
              ckbCh1.IsChecked = false;
              ckbCh2.IsChecked = false;
              ckbCh3.IsChecked = false;
              ckbCh4.IsChecked = false;
              }
            }
          }
        catch(Exception)
          {
          }
        }




      /// <summary>
      /// Reapplies colors and the line width from application settings to the shared brushes and
      /// styles, which changes every Scope at once, then calls
      /// MainWindow.AppWindow.RefreshScopColor.
      /// </summary>
      public static void ChangeColors()
        {

        BrushChannel1.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh1);
        BrushChannel2.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh2);
        BrushChannel3.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh3);
        BrushChannel4.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCh4);
        BrushCursor1.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCursor1);
        BrushCursor2.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeColorCursor2);
        BrushBackground.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeBackgColor);
        BrushGrid.Color = WindowSettings.Convert2MediaColor(Properties.Settings.Default.ScopeGridColor);

        // Grid thickness is 0.1 here, while the constructor, StartStop and the grid toggle use
        // 0.2.
        gridStyle.Stroke = BrushGrid;
        gridStyle.StrokeThickness = 0.1;

        Style1.Stroke = BrushChannel1;
        Style2.Stroke = BrushChannel2;
        Style3.Stroke = BrushChannel3;
        Style4.Stroke = BrushChannel4;
        StyleCursor1.Stroke = BrushCursor1;
        StyleCursor2.Stroke = BrushCursor2;

        Style1.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
        Style2.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
        Style3.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
        Style4.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
        


        MainWindow.AppWindow.RefreshScopColor();
        }


      /// <summary>
      /// Button handler that delegates to StartStop.
      /// </summary>
      private void Button_StartStop_Click(object sender, RoutedEventArgs e)
        {
        StartStop();
        }

      /// <summary>
      /// Ends a run and switches to browsing; does nothing when no run is active. Example: timebase
      /// 100, stopped at 4300 ms, gives a slider of 1000..4300 positioned at 4300 and an X window
      /// of 3300..4300.
      /// </summary>
      public void StopScope()
        {
        try
          {
          if(_runscope)
            {
            _runscope = false;
            _workgroudrun = false;
            // The slider range ends at the last sample time so the whole history can be browsed.
            slData.Maximum = this._timestamp;
            slData.Value = this._timestamp;
            slData.IsEnabled = true;
            btStartStop.Content = FindResource("Start");
            chart.AxisX.MajorGridStyle = gridStyle;
            series1.AxisY.MajorGridStyle = gridStyle;
            series2.AxisY.MajorGridStyle = gridStyle;
            series3.AxisY.MajorGridStyle = gridStyle;
            series4.AxisY.MajorGridStyle = gridStyle;

            // The history buffers replace the live ones, so the chart now shows the full recording
            // rather than the last ten divisions.
            series1.ItemsSource = _pts1b;
            series2.ItemsSource = _pts2b;
            series3.ItemsSource = _pts3b;
            series4.ItemsSource = _pts4b;

            // Only recordings longer than one window move the X window to their end; shorter ones
            // keep the current axis range.
            if(slData.Value >= _timebase * 10)
              {
              chart.AxisX.Max = slData.Value;
              chart.AxisX.Min = slData.Value - _timebase * 10;
              }
            slData.Minimum = _timebase * 10;

            // Above 1,000,000 ms, the window follows the slider only on mouse release, via
            // SlData_PreviewMouseUp; below that, it follows every value change.
            if(slData.Value > 1_000_000)
              {
              slData.ValueChanged -= SlData_ValueChanged;
              slData.PreviewMouseUp += SlData_PreviewMouseUp;
              }
            else
              {
              slData.ValueChanged += SlData_ValueChanged;
              slData.PreviewMouseUp -= SlData_PreviewMouseUp;
              }
            // Marker series are shown only while stopped; StartStop removes them again.
            chart.Series.Add(seriesM1);
            chart.Series.Add(seriesM2);
            sbMeasure.IsEnabled = true;

            chart.AxisX.Labels = true;
            rolledover = false;


            }

          }
        catch(Exception)
          {
          }
        }

      /// <summary>
      /// Reassigns the shared styles to the four series so the chart picks up changes to the style
      /// objects.
      /// </summary>
      internal void RefreshColor()
        {
        series1.Style = Style1;
        series2.Style = Style2;
        series3.Style = Style3;
        series4.Style = Style4;
        }


      /// <summary>
      /// Builds the image footer from the marker labels: marker 1 X and Y, marker 2 X and Y, then
      /// their differences, separated by " | ".
      /// </summary>
      private void SetFooterChart()
        {
        chart.Footer = lbM1.Content.ToString() + " " + lbx1.Content.ToString() + " " + sbix1.Content.ToString() + lbx1u.Content.ToString() + " "
             + lby1.Content.ToString() + sbiy1.Content.ToString() + " | " + lbM2.Content.ToString() + " " + lbx2.Content.ToString() + " " + sbix2.Content.ToString()
             + lbx2u.Content.ToString() + " " + lby2.Content.ToString() + sbiy2.Content.ToString() + " | " + lbM12.Content.ToString() + " " + lbx12.Content.ToString()
             + " " + sbix12.Content.ToString() + lbx12u.Content.ToString() + " " + lby12.Content.ToString() + sbiy12.Content.ToString();
        chart.FooterAlignment = HorizontalAlignment.Center;

        }


      /// <summary>
      /// Toggles a run. Starting needs at least one series in the chart; otherwise the call does
      /// nothing. Starting clears every data buffer and both markers, resets the X window to 0..10
      /// timebases without labels, binds the live buffers and sets justStarted so that the next
      /// AquireAndDraw restarts the stopwatch.
      /// </summary>
      private void StartStop()
        {
        try
          {
          if(_runscope)
            {
            StopScope();
            }
          else
            {
            if(chart.Series.Count > 0)
              {
              gridStyle.Stroke.Opacity = 20;
              chart.AxisX.MajorGridStyle = gridStyle;
              series1.AxisY.MajorGridStyle = gridStyle;
              series2.AxisY.MajorGridStyle = gridStyle;
              series3.AxisY.MajorGridStyle = gridStyle;
              series4.AxisY.MajorGridStyle = gridStyle;
              chart.AxisX.MajorGridStyle.StrokeThickness = 0.2;

              Style1.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
              Style2.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
              Style3.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;
              Style4.StrokeThickness = Properties.Settings.Default.ScopeLineWidth;


              _pts1.Clear();
              _pts2.Clear();
              _pts3.Clear();
              _pts4.Clear();

              _pts0b.Clear();
              _pts1b.Clear();
              _pts2b.Clear();
              _pts3b.Clear();
              _pts4b.Clear();

              chart.AxisX.Min = 0;
              // E.g. timebase 50 gives a window of 0..500 ms with a grid line every 50 ms.
              chart.AxisX.Max = 10 * int.Parse(cbTimebase.Text);
              chart.AxisX.MajorUnit = int.Parse(cbTimebase.Text);
              chart.AxisX.Labels = false;
              slData.Maximum = 10 * int.Parse(cbTimebase.Text);
              justStarted = true;

              series1.ItemsSource = _pts1;
              series2.ItemsSource = _pts2;
              series3.ItemsSource = _pts3;
              series4.ItemsSource = _pts4;

              _ptsM1.Clear();
              _ptsM2.Clear();
              // Markers refer to stopped data, so they are removed for the run.
              chart.Series.Remove(seriesM1);
              chart.Series.Remove(seriesM2);


              _runscope = true;
              btStartStop.Content = FindResource("Stop");
              expanderScopesettings.IsExpanded = false;


              // The slider and the measuring panel stay disabled while running; StopScope enables
              // them again.
              slData.Value = 0;
              slData.IsEnabled = false;
              sbMeasure.IsEnabled = false;
              Startzeit = DateTime.Now;
              }

            }
          }
        catch(Exception)
          {
          }
        }


      /// <summary>
      /// Takes one sample of every channel and appends it. All work runs on the UI dispatcher
      /// through a synchronous Invoke; Task.Run only hosts that blocking call so the awaiting
      /// caller is not blocked. The call ends by setting MainWindow.isRunning to 0.
      /// </summary>
      public async Task AquireAndDraw()
        {
        try
          {
          await Task.Run(() =>
          {
          Application.Current.Dispatcher.Invoke(() =>
              {
              if(_runscope)
                {
                // Chart updates are batched: the counter opens a BeginUpdate at 1 and ends it at
                // 4. After the first sample, the chart therefore redraws once per three samples
                // (counter 1→2, 2→3, 3→4, then EndUpdate and back to 1).
                if(x_value[1] == 1)
                  {
                  chart.BeginUpdate();
                  scope_update = 1;
                  }

                x_value[1] = x_value[1] + 1;


                // First sample of a run: restart the stopwatch and start at time 0.
                if(justStarted)
                  {
                  justStarted = false;
                  _timestamp = 0;
                  stopWatch.Reset();
                  stopWatch.Start();
                  rolledover = false;
                  }
                else
                  {
                  _timestamp = (int)stopWatch.ElapsedMilliseconds;
                  }
                if(rolledover == false)
                  {
                  // The live window is full once the timestamp reaches ten divisions, e.g. 1000 ms
                  // at timebase 100. From then on, NaN limits free the X range from the fixed
                  // 0..10 divisions, and the oldest live point of each channel is removed before
                  // the new one is added, so the count stays constant.
                  if(_timestamp >= 10 * _timebase)
                    {
                    rolledover = true;
                    chart.AxisX.Min = double.NaN;
                    chart.AxisX.Max = double.NaN;
                    _pts1.RemoveAt(0);
                    _pts2.RemoveAt(0);
                    _pts3.RemoveAt(0);
                    _pts4.RemoveAt(0);
                    }
                  }
                else
                  {
                  // Removal needs non-empty live buffers, which holds because each call appends
                  // before the next removal.
                  _pts1.RemoveAt(0);
                  _pts2.RemoveAt(0);
                  _pts3.RemoveAt(0);
                  _pts4.RemoveAt(0);
                  }



                Point point1 = new Point();
                Point point2 = new Point();
                Point point3 = new Point();
                Point point4 = new Point();


                // Time-only record of this sample, kept in _pts0b.
                Point point0b = new Point((int)stopWatch.ElapsedMilliseconds, Double.NaN);
                _pts0b.Add(point0b);

                // justStarted is already false here, so each channel with a source takes a fresh
                // stopwatch reading just before its own query. Later channels can therefore carry
                // a slightly later X than channel 1.
                if(this.cbSourceCh1.Text != "")
                  {
                  if(!justStarted)
                    _timestamp = (int)stopWatch.ElapsedMilliseconds;
                  point1.X = _timestamp;
                  // SendCommand is called with the source name and an empty second argument; its
                  // reply string is parsed below.
                  answer1 = MainWindow.cGarrorioCom.SendCommand(this.cbSourceCh1.Text, "");
                  }
                if(this.cbSourceCh2.Text != "")
                  {
                  if(!justStarted)
                    _timestamp = (int)stopWatch.ElapsedMilliseconds;
                  point2.X = _timestamp;
                  answer2 = MainWindow.cGarrorioCom.SendCommand(this.cbSourceCh2.Text, "");
                  }
                if(this.cbSourceCh3.Text != "")
                  {
                  if(!justStarted)
                    _timestamp = (int)stopWatch.ElapsedMilliseconds;
                  point3.X = _timestamp;
                  answer3 = MainWindow.cGarrorioCom.SendCommand(this.cbSourceCh3.Text, "");
                  }
                if(this.cbSourceCh4.Text != "")
                  {
                  if(!justStarted)
                    _timestamp = (int)stopWatch.ElapsedMilliseconds;
                  point4.X = _timestamp;
                  answer4 = MainWindow.cGarrorioCom.SendCommand(this.cbSourceCh4.Text, "");
                  }

                // A channel gets a real value only while its series is in the chart and the reply
                // parses as a double in the current culture; otherwise Y is NaN. A point is
                // appended either way, which keeps all buffers the same length.
                if(chart.Series.Contains(series1))
                  {
                  if(double.TryParse(answer1, out returnValY))
                    {
                    point1.Y = returnValY / DivisorSeries1;
                    }
                  else
                    {
                    point1.Y = Double.NaN;
                    }
                  }
                else
                  point1.Y = Double.NaN;
                _pts1.Add(point1);
                _pts1b.Add(point1);

                if(chart.Series.Contains(series2))
                  {
                  if(double.TryParse(answer2, out returnValY))
                    {
                    point2.Y = returnValY / DivisorSeries2;
                    }
                  else
                    {
                    point2.Y = Double.NaN;
                    }
                  }
                else
                  point2.Y = Double.NaN;
                _pts2.Add(point2);
                _pts2b.Add(point2);

                if(chart.Series.Contains(series3))
                  {
                  if(double.TryParse(answer3, out returnValY))
                    {
                    point3.Y = returnValY / DivisorSeries3;
                    }
                  else
                    {
                    point3.Y = Double.NaN;
                    }
                  }
                else
                  point3.Y = Double.NaN;
                _pts3.Add(point3);
                _pts3b.Add(point3);

                if(chart.Series.Contains(series4))
                  {
                  if(double.TryParse(answer4, out returnValY))
                    {
                    point4.Y = returnValY / DivisorSeries4;
                    }
                  else
                    {
                    point4.Y = Double.NaN;
                    }
                  }
                else
                  point4.Y = Double.NaN;
                _pts4.Add(point4);
                _pts4b.Add(point4);

                // Closes the batch opened at counter 1, following the counter trace above.
                if(x_value[1] >= 4)
                  {
                  x_value[1] = 1;
                  chart.EndUpdate();
                  scope_update = 0;
                  }
                }
              else if(scope_update == 1)
                {
                chart.EndUpdate();
                scope_update = 0;
                x_value[1] = 1;
                }
              MainWindow.isRunning = 0;
              });
          });
          }
        catch(Exception)
          {
          }
        }




      /// <summary>
      /// Chooses a default range by unit and applies it: % gives -100..100, mA gives 0..3000, mm
      /// and bar give 0..500, and any other unit gives -100..100. Each of these values is present
      /// in minvals or maxvals, so the selections match list items.
      /// </summary>
      private void ChoseDefaultRange(Series series, string physunit, ComboBox minbox, ComboBox maxbox)
        {
        try
          {
          switch(physunit)
            {
            case "%":
              minbox.SelectedValue = -100;
              maxbox.SelectedValue = 100;
              break;
            case "mA":
              minbox.SelectedValue = 0;
              maxbox.SelectedValue = 3000;
              break;
            case "mm":
              minbox.SelectedValue = 0;
              maxbox.SelectedValue = 500;
              break;
            case "bar":
              minbox.SelectedValue = 0;
              maxbox.SelectedValue = 500;
              break;
            default:
              minbox.SelectedValue = -100;
              maxbox.SelectedValue = 100;
              break;
            }
          ScaleAxisY(series, (int)minbox.SelectedValue, (int)maxbox.SelectedValue);
          }
        catch(Exception)
          {
          }
        }



      /// <summary>
      /// Adds or removes a channel's series when its check box changes. Membership in the chart
      /// also decides whether AquireAndDraw records that channel's values.
      /// </summary>
      private void CkbCh_Click(object sender, RoutedEventArgs e)
        {
        try
          {
          CheckBox cb = (CheckBox)sender;

          switch(cb.Name)
            {
            case "ckbCh1":
              if(cb.IsChecked.Value)
                chart.Series.Add(series1);
              else
                chart.Series.Remove(series1);
              break;
            case "ckbCh2":
              if(cb.IsChecked.Value)
                chart.Series.Add(series2);
              else
                chart.Series.Remove(series2);
              break;
            case "ckbCh3":
              if(cb.IsChecked.Value)
                chart.Series.Add(series3);
              else
                chart.Series.Remove(series3);
              break;
            case "ckbCh4":
              if(cb.IsChecked.Value)
                chart.Series.Add(series4);
              else
                chart.Series.Remove(series4);
              break;
            default:
              break;
            }
          }
        catch(Exception)
          {
          }
        }






      /// <summary>
      /// Applies a new source to a channel: its history is replaced by NaN at every recorded time,
      /// its name, unit and divisor are updated, and a default range is chosen from the unit.
      /// Ignored in offline mode and while settings are being restored.
      /// </summary>
      private void Ch_SourceChanged(object sender, SelectionChangedEventArgs e)
        {
        try
          {
          if(this.OfflineMode)
            return;
          if(this.isReaded)
            return;
          ComboBox cbQuelle = (ComboBox)sender;
          // The work is deferred through InvokeAsync, so it runs after the selection change has
          // finished and reads the box's resulting text.
          Application.Current.Dispatcher.InvokeAsync(() =>
          {
          string cb = cbQuelle.Text;

          switch(cbQuelle.Name)
            {
            case "cbSourceCh1":
              // The axis check skips a channel whose series has no Y axis yet.
              if(series1.AxisY != null)
                {
                _pts1b.Clear();
                // Refilling from _pts0b keeps this channel's history the same length as the
                // others, with one NaN per past sample, so old values of the previous source do
                // not appear under the new name.
                for(int i = 0; i < _pts0b.Count; i++)
                  _pts1b.Add(new Point(_pts0b[i].X, Double.NaN));
                series1.SeriesName = cb;
                lbPhysUnit1.Content = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cb)).PhysUnit;
                DivisorSeries1 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).CompFactor;
                // isReaded is tested again at the moment the deferred work runs.
                if(!isReaded)
                  ChoseDefaultRange(series1, lbPhysUnit1.Content.ToString(), cbMin1, cbMax1);
                }
              break;
            case "cbSourceCh2":
              if(series2.AxisY != null)
                {
                _pts2b.Clear();
                for(int i = 0; i < _pts0b.Count; i++)
                  _pts2b.Add(new Point(_pts0b[i].X, Double.NaN));
                series2.SeriesName = cb;
                lbPhysUnit2.Content = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).PhysUnit;
                DivisorSeries2 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).CompFactor;
                if(!isReaded)
                  ChoseDefaultRange(series2, lbPhysUnit2.Content.ToString(), cbMin2, cbMax2);
                }
              break;
            case "cbSourceCh3":
              if(series3.AxisY != null)
                {
                _pts3b.Clear();
                for(int i = 0; i < _pts0b.Count; i++)
                  _pts3b.Add(new Point(_pts0b[i].X, Double.NaN));
                series3.SeriesName = cb;
                lbPhysUnit3.Content = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cb)).PhysUnit;
                DivisorSeries3 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).CompFactor;
                if(!isReaded)
                  ChoseDefaultRange(series3, lbPhysUnit3.Content.ToString(), cbMin3, cbMax3);
                }
              break;
            case "cbSourceCh4":
              if(series4.AxisY != null)
                {
                _pts4b.Clear();
                for(int i = 0; i < _pts0b.Count; i++)
                  _pts4b.Add(new Point(_pts0b[i].X, Double.NaN));
                series4.SeriesName = cb;
                lbPhysUnit4.Content = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cb)).PhysUnit;
                DivisorSeries4 = MainWindow.cGarrorioCom.ListeProzessData.Find(x => x.Name.Equals(cbQuelle.Text)).CompFactor;
                if(!isReaded)
                  ChoseDefaultRange(series4, lbPhysUnit4.Content.ToString(), cbMin4, cbMax4);
                }
              break;

            default:
              break;
            }
          });
          }
        catch(Exception)
          {
          }
        }



      /// <summary>
      /// Applies a new timebase. While running, the recording restarts with a fresh 0..10-division
      /// window. While stopped, the window is redrawn with the new width, ending at the slider
      /// value. The new timebase is then passed to MainWindow.SetTimerIntervall together with
      /// MainWindow.Baudrate.
      /// </summary>
      private void CbTimebase_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        try
          {
          // SelectedValue is used because it already holds the new choice during SelectionChanged.
          _timebase = int.Parse(cbTimebase.SelectedValue.ToString());

          // Guards against calls made before the chart or its X axis exist.
          if(chart != null)
            if(chart.AxisX != null)
              if(_runscope)
                {
                chart.AxisX.Max = slData.Value;
                chart.AxisX.Min = slData.Value - _timebase * 10;
                chart.AxisX.MajorUnit = int.Parse(cbTimebase.Text);
                _pts1.Clear();
                _pts2.Clear();
                _pts3.Clear();
                _pts4.Clear();

                _pts0b.Clear();
                _pts1b.Clear();
                _pts2b.Clear();
                _pts3b.Clear();
                _pts4b.Clear();
                // Restart: the next AquireAndDraw resets the stopwatch and starts at 0.
                justStarted = true;

                chart.AxisX.Min = 0;
                chart.AxisX.Max = 10 * _timebase;
                chart.AxisX.MajorUnit = _timebase;
                slData.Maximum = 10 * _timebase;


                }
              else
                {
                // Example: stopped at slider 4300 with a new timebase of 200 gives a window of
                // 2300..4300, a grid line every 200, and a slider minimum of 2000, because the
                // window ends beyond 2000.
                chart.BeginUpdate();
                chart.AxisX.Max = slData.Value;
                chart.AxisX.Min = slData.Value - _timebase * 10;
                chart.AxisX.MajorUnit = _timebase;
                // When the window would start before zero, the slider is allowed to go down to 0.
                if(chart.AxisX.Max <= _timebase * 10)
                  {
                  slData.Minimum = 0;
                  }
                else
                  {
                  slData.Minimum = _timebase * 10;
                  }

                chart.EndUpdate();
                }

          MainWindow.SetTimerIntervall(MainWindow.Baudrate, _timebase);
          }
        catch(Exception)
          {
          }
        }

      /// <summary>
      /// Places marker 2 at the hit-tested point of a series under the right click, unless the hit
      /// is empty, outside the plot area or on marker 2 itself.
      /// </summary>
      private void Chart_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        try
          {
          HitTestInfo info = chart.HitTest(e.GetPosition(chart));
          if(info == null)
            {
            return;
            }
          if(info.ChartElement == ChartElement.PlotArea && info.Series != seriesM2 && info.Series != null)
            {
            double valueX = System.Convert.ToDouble(info.X);
            double valueY = System.Convert.ToDouble(info.Y);

            _ptsM2.Clear();
            // Five points: a horizontal line ten timebases to each side, back to the point, then a
            // vertical line across the clicked series' Y-axis range. E.g. X 2500, Y 40 and
            // timebase 100 give (1500,40), (3500,40), (2500,40), then (2500, axis min) and (2500,
            // axis max).
            _ptsM2.Add(new Point(valueX - int.Parse(cbTimebase.Text) * 10, valueY));
            _ptsM2.Add(new Point(valueX + int.Parse(cbTimebase.Text) * 10, valueY));
            _ptsM2.Add(new Point(valueX, valueY));
            _ptsM2.Add(new Point(valueX, info.Series.AxisY.Min));
            _ptsM2.Add(new Point(valueX, info.Series.AxisY.Max));

            sbix2.Content = valueX.ToString();
            sbiy2.Content = valueY.ToString();

            // Differences are computed only when marker 1 is also set (five points). The values
            // are read back from the label text and given as absolute values rounded to two
            // decimals, halves away from zero; e.g. X 2500 and 1800 give 700.
            if(_ptsM1.Count == 5)
              {
              sbix12.Content = Math.Round(Math.Abs(System.Convert.ToDouble(sbix2.Content) - System.Convert.ToDouble(sbix1.Content)), 2, MidpointRounding.AwayFromZero).ToString();
              sbiy12.Content = Math.Round(Math.Abs(System.Convert.ToDouble(sbiy2.Content) - System.Convert.ToDouble(sbiy1.Content)), 2, MidpointRounding.AwayFromZero).ToString();
              }
            }
          }

        catch(Exception)
          {
          }
        }


      /// <summary>
      /// Same as the right-button handler, but for marker 1 and its labels; the difference is
      /// computed when marker 2 is set.
      /// </summary>
      private void Chart_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
        try
          {
          HitTestInfo info = chart.HitTest(e.GetPosition(chart));
          if(info == null)
            {
            return;
            }
          if(info.ChartElement == ChartElement.PlotArea && info.Series != seriesM1 && info.Series != null)
            {
            double valueY = System.Convert.ToDouble(info.Y);
            double valueX = System.Convert.ToDouble(info.X);

            _ptsM1.Clear();
            _ptsM1.Add(new Point(valueX - int.Parse(cbTimebase.Text) * 10, valueY));
            _ptsM1.Add(new Point(valueX + int.Parse(cbTimebase.Text) * 10, valueY));
            _ptsM1.Add(new Point(valueX, valueY));
            _ptsM1.Add(new Point(valueX, info.Series.AxisY.Min));
            _ptsM1.Add(new Point(valueX, info.Series.AxisY.Max));

            sbix1.Content = valueX.ToString();
            sbiy1.Content = valueY.ToString();


            if(_ptsM2.Count == 5)
              {
              sbix12.Content = Math.Round(Math.Abs(System.Convert.ToDouble(sbix2.Content) - System.Convert.ToDouble(sbix1.Content)), 2, MidpointRounding.AwayFromZero).ToString();
              sbiy12.Content = Math.Round(Math.Abs(System.Convert.ToDouble(sbiy2.Content) - System.Convert.ToDouble(sbiy1.Content)), 2, MidpointRounding.AwayFromZero).ToString();
              }

            }
          }
        catch(Exception)
          {
          }
        }

      /// <summary>
      /// Removes both markers and resets their labels to "--", which is the value ScopeHardcopy
      /// tests to decide whether to write a footer.
      /// </summary>
      private void ButtonDeleteMarker_Click(object sender, RoutedEventArgs e)
        {
        _ptsM1.Clear();
        _ptsM2.Clear();

        sbix1.Content = "--";
        sbiy1.Content = "--";
        sbix2.Content = "--";
        sbiy2.Content = "--";
        sbix12.Content = "--";
        sbiy12.Content = "--";

        chart.Footer = "";

        }

      /// <summary>
      /// While stopped, moves the X window to end at the slider value; e.g. timebase 100 and slider
      /// 2500 give 1500..2500. Slider values up to nine divisions leave the window unchanged.
      /// </summary>
      private void SlData_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
        if(!_runscope && slData.Value > int.Parse(cbTimebase.Text) * 9)
          {
          chart.AxisX.Max = slData.Value;
          chart.AxisX.Min = slData.Value - int.Parse(cbTimebase.Text) * 10;
          }
        }

      /// <summary>
      /// Used for recordings over 1,000,000 ms. It shows the wait cursor and subscribes
      /// Chart_Rendered so the cursor is cleared after the next render, then moves the window the
      /// same way as SlData_ValueChanged.
      /// </summary>
      private void SlData_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
        Application.Current.Dispatcher.Invoke(() =>
        {
        if(Mouse.OverrideCursor != Cursors.Wait)
          {
          Mouse.OverrideCursor = Cursors.Wait;
          }
        });
        chart.Rendered += Chart_Rendered;
        if(!_runscope && slData.Value > int.Parse(cbTimebase.Text) * 9)
          {
          chart.AxisX.Max = slData.Value;
          chart.AxisX.Min = slData.Value - int.Parse(cbTimebase.Text) * 10;
          }
        }

      /// <summary>
      /// Turns the major grids on or off for the X axis and all four Y axes; turning them on also
      /// restores the grid thickness of 0.2.
      /// </summary>
      private void CbGridOnOff_Click(object sender, RoutedEventArgs e)
        {
        try
          {
          if(cbGridOnOff.IsChecked == true)
            {
            series1.AxisY.MajorGrid = true;
            series2.AxisY.MajorGrid = true;
            series3.AxisY.MajorGrid = true;
            series4.AxisY.MajorGrid = true;
            gridStyle.StrokeThickness = 0.2;
            chart.AxisX.MajorGrid = true;
            }
          else
            {
            chart.AxisX.MajorGrid = false;
            series1.AxisY.MajorGrid = false;
            series2.AxisY.MajorGrid = false;
            series3.AxisY.MajorGrid = false;
            series4.AxisY.MajorGrid = false;
            }
          }
        catch(Exception)
          {
          }
        }


      /// <summary>
      /// Stops the run and saves the chart as an image. The marker footer is added only if at least
      /// one marker is set, and it is cleared after saving so it appears only in the file.
      /// </summary>
      private void ScopeHardcopy(object sender, RoutedEventArgs e)
        {
        StopScope();

        SaveFileDialog png = new SaveFileDialog { Filter = "PNG|*.png|JPEG |*.jpeg|BMP|*.bmp|SVG|*.svg" };

        if(png.ShowDialog() == true)
          {

          if(sbix1.Content.ToString() != "--" || sbix2.Content.ToString() != "--")
            SetFooterChart();
          using(Stream stream = png.OpenFile())
            {
            // The extension of the chosen file name picks the format, parsed case-insensitively as
            // an ImageFormat name; e.g. "scope.png" gives "png".
            string format = png.SafeFileName.Split('.').Last();
            ImageFormat converted = (ImageFormat)Enum.Parse(typeof(ImageFormat), format, true);
            chart.SaveImage(stream, converted);
            }
          chart.Footer = "";
          }
        }


      /// <summary>
      /// Stops the run and writes the history as a semicolon-separated CSV: comment lines,
      /// key/value rows (module, export time, start time, capture time, timebase), a block of
      /// channel settings, then one row per sample. ReadExcelData reads this layout back. Errors
      /// are shown in a message box.
      /// </summary>
      private void Button_ScopeSaveExcel_click(object sender, RoutedEventArgs e)
        {
        try
          {
          StopScope();
          if(_pts1b.Count > 0)
            {
            // One dynamic object is reused for every two-column Para/Value row.
            dynamic Datasheet = new ExpandoObject();

            // Total time is the X of the last channel 1 sample, formatted so that e.g. 3723456 ms
            // becomes "01h:02m:03s:456ms".
            int totalCaptureTime = (int)_pts1b[_pts1b.Count - 1].X;


            TimeSpan t = TimeSpan.FromMilliseconds(totalCaptureTime);

            string totalCaptureTimeString = string.Format("{0:D2}h:{1:D2}m:{2:D2}s:{3:D3}ms",
    t.Hours,
    t.Minutes,
    t.Seconds,
    t.Milliseconds);




            List<ScopePoints> excelLine = new List<ScopePoints>();

            LengthOfMeasurement = _pts1b.Count;


            // Row i pairs channel 1's X with all four Y values at index i, which needs the four
            // history buffers to have the same length.
            for(var i = 0; i < LengthOfMeasurement; i++)
              {
              excelLine.Add(new ScopePoints()
                {
                Time = (int)_pts1b[i].X,
                Channel1 = _pts1b[i].Y,
                Channel2 = _pts2b[i].Y,
                Channel3 = _pts3b[i].Y,
                Channel4 = _pts4b[i].Y
                });

              }



            var saveFileDialog = new SaveFileDialog
            {
            Title = "Save scope data to Excel (CSV)",
            Filter = "CSV|*.csv", //csv excel file
            FileName = "WPCscopeData",
            OverwritePrompt = true
            };

            if(saveFileDialog.ShowDialog() == true)
              {
              List<Channelsettings> excelChannelsettings = new List<Channelsettings>();
              using(var writer = new StreamWriter(saveFileDialog.FileName))
              using(var csv = new CsvWriter(writer))
                {
                csv.Configuration.Delimiter = ";";
                // With a space as the comment character, each WriteComment line starts with a
                // space.
                csv.Configuration.Comment = ' ';
                csv.WriteComment("Scope data from WPC300.");
                csv.NextRecord();
                csv.WriteComment("------------------------------------------");
                csv.NextRecord();
                Datasheet.Para = "Module";
                // Line breaks are removed from the module id so it stays in one field.
                Datasheet.Value = Regex.Replace(WPC40.MainWindow.ModuleId, @"\r\n ?|\n", "");
                csv.WriteRecord(Datasheet);
                csv.NextRecord();
                Datasheet.Para = "Exported";
                Datasheet.Value = DateTime.Now.ToString();
                csv.WriteRecord(Datasheet);
                csv.NextRecord();
                Datasheet.Para = "Start time";
                Datasheet.Value = this.Startzeit.ToString();
                csv.WriteRecord(Datasheet);
                csv.NextRecord();
                Datasheet.Para = "Total capture time";
                Datasheet.Value = totalCaptureTimeString;
                csv.WriteRecord(Datasheet);
                csv.NextRecord();
                csv.WriteComment("------------------------------------------");
                csv.NextRecord();
                Datasheet.Para = "Timebase[ms]";
                Datasheet.Value = this.cbTimebase.Text;
                csv.WriteRecord(Datasheet);
                csv.NextRecord();
                csv.WriteComment("------------------------------------------");
                csv.NextRecord();
                // Header of the Channelsettings columns, followed by rows named Name, Unit, Min,
                // Max and Is on. ReadExcelData finds the block by its Name row and reads the next
                // four rows in this order.
                csv.WriteHeader<Channelsettings>();
                csv.NextRecord();

                excelChannelsettings.Add(new Channelsettings()
                  {
                  Cat = "Name",
                  Ch1 = this.cbSourceCh1.Text,
                  Ch2 = this.cbSourceCh2.Text,
                  Ch3 = this.cbSourceCh3.Text,
                  Ch4 = this.cbSourceCh4.Text
                  });
                excelChannelsettings.Add(new Channelsettings()
                  {
                  Cat = "Unit",
                  Ch1 = this.lbPhysUnit1.Content.ToString(),
                  Ch2 = this.lbPhysUnit2.Content.ToString(),
                  Ch3 = this.lbPhysUnit3.Content.ToString(),
                  Ch4 = this.lbPhysUnit4.Content.ToString()
                  });
                excelChannelsettings.Add(new Channelsettings()
                  {
                  Cat = "Min",
                  Ch1 = this.cbMin1.SelectedValue.ToString(),
                  Ch2 = this.cbMin2.SelectedValue.ToString(),
                  Ch3 = this.cbMin3.SelectedValue.ToString(),
                  Ch4 = this.cbMin4.SelectedValue.ToString()
                  });
                excelChannelsettings.Add(new Channelsettings()
                  {
                  Cat = "Max",
                  Ch1 = this.cbMax1.SelectedValue.ToString(),
                  Ch2 = this.cbMax2.SelectedValue.ToString(),
                  Ch3 = this.cbMax3.SelectedValue.ToString(),
                  Ch4 = this.cbMax4.SelectedValue.ToString(),
                  });
                excelChannelsettings.Add(new Channelsettings()
                  {
                  Cat = "Is on",
                  Ch1 = ckbCh1.IsChecked.ToString(),
                  Ch2 = ckbCh2.IsChecked.ToString(),
                  Ch3 = ckbCh3.IsChecked.ToString(),
                  Ch4 = ckbCh4.IsChecked.ToString()
                  });
                foreach(var item in excelChannelsettings)
                  {
                  csv.WriteRecord(item);
                  csv.NextRecord();
                  }
                // Ends the settings block before the data header.
                csv.NextRecord();

                // Header of the ScopePoints columns, followed by all sample rows.
                csv.WriteHeader<ScopePoints>();
                csv.NextRecord();

                csv.WriteRecords(excelLine);
                }
              }
            }
          }
        catch(Exception ex)
          {
          MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
          }
        }






      /// <summary>
      /// Button handler that delegates to ReadExcelData.
      /// </summary>
      private void Button_ScopeReadExcel_click(object sender, RoutedEventArgs e)
        {
        ReadExcelData();
        }




      /// <summary>
      /// Loads a CSV written by Button_ScopeSaveExcel_click. It restores names, units, ranges and
      /// visible channels, refills the history buffers and shows the end of the recording. Any
      /// failure shows a localized error message and clears the wait cursor.
      /// </summary>
      public void ReadExcelData()
        {
        StopScope();
        var openFileDialog = new OpenFileDialog { Title = "Load scope data (CSV)", Filter = "CSV|*.csv" };

        if(openFileDialog.ShowDialog() == true)
          {
          try
            {
            // Set so that source selections made from the file are ignored by Ch_SourceChanged;
            // cleared again after loading.
            isReaded = true;
            Mouse.OverrideCursor = Cursors.Wait;
            Application.Current.Dispatcher.Invoke(() =>
            {
            if(Mouse.OverrideCursor != Cursors.Wait)
              {
              Mouse.OverrideCursor = Cursors.Wait;
              }
            });
            // One-shot handler that clears the wait cursor after the next chart render.
            chart.Rendered += Chart_Rendered;

            using(Stream stream = new FileStream(openFileDialog.FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using(var reader = new StreamReader(stream))
            using(var csv = new CsvHelper.CsvReader(reader))
              {

              // Comments are not recognized and no header is assumed, so every line is read as a
              // record and the code finds its rows by their content.
              csv.Configuration.Delimiter = ";";
              csv.Configuration.Comment = ' ';
              csv.Configuration.AllowComments = false;
              csv.Configuration.HasHeaderRecord = false;

              csv.Read();

              // Skips lines until the first field is "Name". A file without such a row runs out of
              // records, and the next field access ends in the catch.
              while(!csv.GetField(0).Equals("Name"))
                {
                csv.Read();
                }
              Channelsettings chname = csv.GetRecord<Channelsettings>();
              series1.SeriesName = chname.Ch1;
              series2.SeriesName = chname.Ch2;
              series3.SeriesName = chname.Ch3;
              series4.SeriesName = chname.Ch4;
              lbchName1.Content = chname.Ch1;
              lbchName2.Content = chname.Ch2;
              lbchName3.Content = chname.Ch3;
              lbchName4.Content = chname.Ch4;
              lbchName1.Background = Brushes.LightGray;
              lbchName2.Background = Brushes.LightGray;
              lbchName3.Background = Brushes.LightGray;
              lbchName4.Background = Brushes.LightGray;
              // Selects each channel's source by its position in the process-data list; a name not
              // found leaves the box unchanged.
              int i = 0;
              foreach(LiProzessdaten ii in MainWindow.cGarrorioCom.ListeProzessData)
                {
                if(ii.Name == chname.Ch1)
                  cbSourceCh1.SelectedIndex = i;
                if(ii.Name == chname.Ch2)
                  cbSourceCh2.SelectedIndex = i;
                if(ii.Name == chname.Ch3)
                  cbSourceCh3.SelectedIndex = i;
                if(ii.Name == chname.Ch4)
                  cbSourceCh4.SelectedIndex = i;
                i++;
                }
              csv.Read();
              Channelsettings chunit = csv.GetRecord<Channelsettings>();
              series1.SeriesName = series1.SeriesName + " " + chunit.Ch1;
              series2.SeriesName = series2.SeriesName + " " + chunit.Ch2;
              series3.SeriesName = series3.SeriesName + " " + chunit.Ch3;
              series4.SeriesName = series4.SeriesName + " " + chunit.Ch4;
              lbPhysUnit1.Content = chunit.Ch1;
              lbPhysUnit2.Content = chunit.Ch2;
              lbPhysUnit3.Content = chunit.Ch3;
              lbPhysUnit4.Content = chunit.Ch4;

              csv.Read();
              Channelsettings chmin = csv.GetRecord<Channelsettings>();
              cbMin1.SelectedValue = int.Parse(chmin.Ch1);
              cbMin2.SelectedValue = int.Parse(chmin.Ch2);
              cbMin3.SelectedValue = int.Parse(chmin.Ch3);
              cbMin4.SelectedValue = int.Parse(chmin.Ch4);
              csv.Read();
              Channelsettings chmax = csv.GetRecord<Channelsettings>();
              cbMax1.SelectedValue = int.Parse(chmax.Ch1);
              cbMax2.SelectedValue = int.Parse(chmax.Ch2);
              cbMax3.SelectedValue = int.Parse(chmax.Ch3);
              cbMax4.SelectedValue = int.Parse(chmax.Ch4);
              csv.Read();
              Channelsettings chison = csv.GetRecord<Channelsettings>();
              bool chison1 = bool.Parse(chison.Ch1);
              bool chison2 = bool.Parse(chison.Ch2);
              bool chison3 = bool.Parse(chison.Ch3);
              bool chison4 = bool.Parse(chison.Ch4);
              // Consumes one further row, which in files written by the export is the sample-data
              // header.
              csv.Read();

              // The previous history is replaced by the file's data.
              _pts0b.Clear();
              _pts1b.Clear();
              _pts2b.Clear();
              _pts3b.Clear();
              _pts4b.Clear();

              while(csv.Read())
                {
                // Values are read as text first so the parse culture can be chosen.
                var record = csv.GetRecord<ScopePointsText>();
                ScopePoints pts = new ScopePoints();
                // Time is converted with Convert.ToInt32; non-numeric text throws into the catch.
                pts.Time = System.Convert.ToInt32(record.Time);
                // A comma in the text selects the current culture; otherwise the invariant culture
                // is used, so e.g. "12.5" parses as 12.5. A text that fails to parse gives 0.
                if(record.Channel1.Contains(","))
                  {
                  double.TryParse(record.Channel1, NumberStyles.Any, CultureInfo.CurrentCulture, out double ch1);
                  pts.Channel1 = ch1;
                  }
                else
                  {
                  double.TryParse(record.Channel1, NumberStyles.Any, CultureInfo.InvariantCulture, out double ch1);
                  pts.Channel1 = ch1;
                  }
                if(record.Channel2.Contains(","))
                  {
                  double.TryParse(record.Channel2, NumberStyles.Any, CultureInfo.CurrentCulture, out double ch2);
                  pts.Channel2 = ch2;
                  }
                else
                  {
                  double.TryParse(record.Channel2, NumberStyles.Any, CultureInfo.InvariantCulture, out double ch2);
                  pts.Channel2 = ch2;
                  }
                if(record.Channel3.Contains(","))
                  {
                  double.TryParse(record.Channel3, NumberStyles.Any, CultureInfo.CurrentCulture, out double ch3);
                  pts.Channel3 = ch3;
                  }
                else
                  {
                  double.TryParse(record.Channel3, NumberStyles.Any, CultureInfo.InvariantCulture, out double ch3);
                  pts.Channel3 = ch3;
                  }
                if(record.Channel4.Contains(","))
                  {
                  double.TryParse(record.Channel4, NumberStyles.Any, CultureInfo.CurrentCulture, out double ch4);
                  pts.Channel4 = ch4;
                  }
                else
                  {
                  double.TryParse(record.Channel4, NumberStyles.Any, CultureInfo.InvariantCulture, out double ch4);
                  pts.Channel4 = ch4;
                  }
                // Each row appends one point to every history buffer, keeping them the same
                // length.
                _pts0b.Add(new Point(pts.Time, double.NaN));
                _pts1b.Add(new Point(pts.Time, pts.Channel1));
                _pts2b.Add(new Point(pts.Time, pts.Channel2));
                _pts3b.Add(new Point(pts.Time, pts.Channel3));
                _pts4b.Add(new Point(pts.Time, pts.Channel4));

                }
              // Shows the last ten divisions. An empty data section makes the index -1, which
              // throws into the catch.
              chart.AxisX.Max = _pts1b[_pts1b.Count - 1].X;
              chart.AxisX.Min = _pts1b[_pts1b.Count - 1].X - int.Parse(cbTimebase.Text) * 10;
              slData.Maximum = _pts1b[_pts1b.Count - 1].X;
              slData.Minimum = int.Parse(cbTimebase.Text) * 10;
              slData.IsEnabled = true;
              slData.Value = slData.Maximum;
              // Same threshold as StopScope for choosing between live slider tracking and an
              // update on mouse release.
              if(slData.Value > 1_000_000)
                {
                slData.ValueChanged -= SlData_ValueChanged;
                slData.PreviewMouseUp += SlData_PreviewMouseUp;
                }
              else
                {
                slData.ValueChanged += SlData_ValueChanged;
                slData.PreviewMouseUp -= SlData_PreviewMouseUp;
                }
              series1.ItemsSource = _pts1b;
              series2.ItemsSource = _pts2b;
              series3.ItemsSource = _pts3b;
              series4.ItemsSource = _pts4b;

              // Ranges are rescaled from the min/max values just read.
              ScaleAxisY(series1, (int)cbMin1.SelectedValue, (int)cbMax1.SelectedValue);
              ScaleAxisY(series2, (int)cbMin2.SelectedValue, (int)cbMax2.SelectedValue);
              ScaleAxisY(series3, (int)cbMin3.SelectedValue, (int)cbMax3.SelectedValue);
              ScaleAxisY(series4, (int)cbMin4.SelectedValue, (int)cbMax4.SelectedValue);
              ckbCh1.IsChecked = chison1;
              ckbCh2.IsChecked = chison2;
              ckbCh3.IsChecked = chison3;
              ckbCh4.IsChecked = chison4;

              // Only channels marked on are put in the chart.
              chart.Series.Clear();
              if(chison1)
                {
                chart.Series.Add(series1);
                }
              if(chison2)
                {
                chart.Series.Add(series2);
                }
              if(chison3)
                {
                chart.Series.Add(series3);
                }
              if(chison4)
                {
                chart.Series.Add(series4);
                }
              chart.AxisX.Labels = true;
              // The restored settings are now final, so later source changes are handled normally
              // again.
              isReaded = false;
              }
            }

          catch(Exception)
            {
            isReaded = false;
            string message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("ScopeMsgExcelReadError", "Message");
            string title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("ScopeMsgExcelReadError", "Title");
            MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Exclamation);
            Application.Current.Dispatcher.Invoke(() =>
            {
            if(Mouse.OverrideCursor == Cursors.Wait)
              {
              Mouse.OverrideCursor = null;
              }
            });

            }
          }
        }



      /// <summary>
      /// Clears the wait cursor and unsubscribes itself, so it runs once per subscription.
      /// </summary>
      private void Chart_Rendered(object sender, C1.WPF.Chart.RenderEventArgs e)
        {
        Application.Current.Dispatcher.Invoke(() =>
        {
        if(Mouse.OverrideCursor == Cursors.Wait)
          {
          Mouse.OverrideCursor = null;
          }
        });
        chart.Rendered -= Chart_Rendered;
        }


      /// <summary>
      /// Turns a chosen min/max into a Y axis of ten equal divisions whose limits cover the choice.
      /// It starts with units = (max - min) / 10 and aligns the minimum to a multiple of units at
      /// or below the chosen minimum. While min + 10 units falls short of the chosen maximum, it
      /// increases units and aligns again. E.g. -100..100 gives units of 20 and exactly -100..100.
      /// </summary>
      private void ScaleAxisY(Series series, int ChosenMin, int ChosenMax)
        {
        try
          {
          double units = (ChosenMax - ChosenMin) / 10.0;
          double MinValue = 0;
          double MaxValue;
          double defprec = 0.0d;

          // Whichever branch runs, the step later added to units is 1.
          if(units < 10)
            defprec = 0.5d;

          if(units < 50)
            defprec = 1d;
          else if(units < 100)
            defprec = 1d;
          else if(units < 500)
            defprec = 1d;
          else
            defprec = 1d;

          // A zero minimum stays zero; a negative minimum steps down from 0 in units until it
          // reaches or passes the chosen value.
          if(ChosenMin == 0)
            MinValue = 0.0d;

          else if(ChosenMin < 0)
            {
            while(MinValue > ChosenMin)
              MinValue -= units;
            }

          else if(ChosenMin > 0)
            {
            // Positive minimum: below one unit, the axis starts at 0. Otherwise it steps up to the
            // largest multiple of units not above the chosen value, or uses the value itself when
            // it is already a multiple.
            if(ChosenMin < units)
              MinValue = 0;
            else if((ChosenMin % units) != 0)
              do
                {
                MinValue += units;
                }
              while(MinValue + units <= ChosenMin);
            else
              MinValue = ChosenMin;
            }

          // Example -25..75: units of 10 give -30..70, which falls short of 75, so units becomes
          // 11, the minimum -33 and the maximum 77, which covers 75.
          do
            {
            MaxValue = MinValue + (10 * units);
            if(MaxValue < ChosenMax)
              {
              // Realigning after each increase keeps the minimum a multiple of the new units.
              if(MinValue < 0)
                {
                units += defprec;
                MinValue = 0;
                while(MinValue > ChosenMin)
                  MinValue -= units;
                }
              else if(MinValue > 0)
                {
                units += defprec;
                MinValue = 0;
                do
                  MinValue += units;
                while(MinValue + units <= ChosenMin);
                }
              else
                units += defprec;

              }

            }
          while(MaxValue < ChosenMax);
          if(series != null)
            {
            series.AxisY.Max = MaxValue;
            series.AxisY.Min = MinValue;
            series.AxisY.MajorUnit = units;
            // One decimal is shown when units is not an even whole number; e.g. 11 or 2.5 gives
            // F1, while 20 gives F0.
            if(!((units % 2) == 0))
              {
              series.AxisY.Format = "F1";
              }
            else
              {
              series.AxisY.Format = "F0";
              }
            }
          }
        catch(Exception)
          {
          }
        }


      /// <summary>
      /// After a minimum is picked, raises the maximum to the next larger maxvals entry until it
      /// exceeds the minimum, then rescales. E.g. min 200 with max 100 moves the maximum to 200 and
      /// then to 500.
      /// </summary>
      private void CbMin_DropDownClosed(object sender, EventArgs e)
        {
        try
          {
          ComboBox cbMin = (ComboBox)sender;
          switch(cbMin.Name)
            {
            case "cbMin1":
              while((int)cbMin1.SelectedValue >= (int)cbMax1.SelectedValue)
                {
                cbMax1.SelectedIndex = cbMax1.SelectedIndex + 1;
                }
              ScaleAxisY(series1, (int)cbMin1.SelectedValue, (int)cbMax1.SelectedValue);
              break;
            case "cbMin2":
              while((int)cbMin2.SelectedValue >= (int)cbMax2.SelectedValue)
                {
                cbMax2.SelectedIndex = cbMax2.SelectedIndex + 1;
                }
              ScaleAxisY(series2, (int)cbMin2.SelectedValue, (int)cbMax2.SelectedValue);
              break;
            case "cbMin3":
              while((int)cbMin3.SelectedValue >= (int)cbMax3.SelectedValue)
                {
                cbMax3.SelectedIndex = cbMax3.SelectedIndex + 1;
                }
              ScaleAxisY(series3, (int)cbMin3.SelectedValue, (int)cbMax3.SelectedValue);
              break;
            case "cbMin4":
              while((int)cbMin4.SelectedValue >= (int)cbMax4.SelectedValue)
                {
                cbMax4.SelectedIndex = cbMax4.SelectedIndex + 1;
                }
              ScaleAxisY(series4, (int)cbMin4.SelectedValue, (int)cbMax4.SelectedValue);
              break;
            default:
              break;

            }
          }
        catch(Exception)
          {
          }
        }

      /// <summary>
      /// After a maximum is picked, steps the minimum to the next lower minvals entry until it is
      /// below the maximum, then rescales. E.g. max 50 with min 75 moves the minimum to 50 and then
      /// to 25.
      /// </summary>
      private void CbMax_DropDownClosed(object sender, EventArgs e)
        {
        try
          {
          ComboBox cbMax = (ComboBox)sender;
          switch(cbMax.Name)
            {
            case "cbMax1":
              while((int)cbMin1.SelectedValue >= (int)cbMax1.SelectedValue)
                {
                cbMin1.SelectedIndex = cbMin1.SelectedIndex + 1;
                }
              ScaleAxisY(series1, (int)cbMin1.SelectedValue, (int)cbMax1.SelectedValue);
              break;
            case "cbMax2":
              while((int)cbMin2.SelectedValue >= (int)cbMax2.SelectedValue)
                {
                cbMin2.SelectedIndex = cbMin2.SelectedIndex + 1;
                }
              ScaleAxisY(series2, (int)cbMin2.SelectedValue, (int)cbMax2.SelectedValue);
              break;
            case "cbMax3":
              while((int)cbMin3.SelectedValue >= (int)cbMax3.SelectedValue)
                {
                cbMin3.SelectedIndex = cbMin3.SelectedIndex + 1;
                }
              ScaleAxisY(series3, (int)cbMin3.SelectedValue, (int)cbMax3.SelectedValue);
              break;
            case "cbMax4":
              while((int)cbMin4.SelectedValue >= (int)cbMax4.SelectedValue)
                {
                cbMin4.SelectedIndex = cbMin4.SelectedIndex + 1;
                }
              ScaleAxisY(series4, (int)cbMin4.SelectedValue, (int)cbMax4.SelectedValue);
              break;
            default:
              break;

            }
          }
        catch(Exception)
          {
          }
        }
      }
    }
