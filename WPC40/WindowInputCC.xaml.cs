using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace WPC40
{
    /// <summary>
    /// Input of a characteristic curve: the X and Y of its points
    /// </summary>
    public partial class WindowInputCC : Window
    {
        private LiCommands _command { get; set; }
        private readonly List<LiPoints> _points;

        public WindowInputCC(LiCommands command)
        {
            InitializeComponent();
            System.Uri iconUri = new System.Uri(MainWindow.AppWindow.Iconpath);
            this.Icon = BitmapFrame.Create(iconUri);
            _command = command;

            Title = _command.Name;
            // edited on a copy: Cancel leaves the points as they were
            _points = _command.Points.Select(p => new LiPoints { Name = p.Name, Xpoint = p.Xpoint, Ypoint = p.Ypoint }).ToList();
            dgPoints.ItemsSource = _points;
        }

        private void BtOK_Click(object sender, RoutedEventArgs e)
        {
            // Commits the row still in edit so its last typed cell reaches _points before copying.
            dgPoints.CommitEdit(DataGridEditingUnit.Row, true);
            // Indexes match because _points was built from Points in the same order. Only X and Y
            // go back, and Name stays.
            for (int i = 0; i < _points.Count; i++)
            {
                _command.Points[i].Xpoint = _points[i].Xpoint;
                _command.Points[i].Ypoint = _points[i].Ypoint;
            }
            // Always true, even when no point changed.
            this.DialogResult = true;
        }
    }
}
