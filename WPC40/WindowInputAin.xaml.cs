/*
 * A dialog that edits the analog-input parameters of one LiCommands entry in place. The
 * constructor fills three text boxes and the mode box from AinPara and AinMode. OK parses the
 * three values, writes them back, rebuilds TextPara and closes the dialog, with a true result only
 * if a value or the mode differs.
 */
using System.Windows;
using System.Windows.Media.Imaging;

namespace WPC40
{
    /// <summary>
    /// Input of an analog input parameter: A, B, C and the mode U (voltage) or I (current)
    /// </summary>
    public partial class WindowInputAin : Window
    {
        private LiCommands _command { get; set; }

        public WindowInputAin(LiCommands command)
        {
            InitializeComponent();
            // System.Uri(string) throws on a relative path, so Iconpath must hold an absolute path
            // or URI.
            System.Uri iconUri = new System.Uri(MainWindow.AppWindow.Iconpath);
            this.Icon = BitmapFrame.Create(iconUri);
            _command = command;

            Title = _command.Name;
            lbHelp.Text = _command.Help;
            tbA.Text = _command.AinPara[0].ToString();
            tbB.Text = _command.AinPara[1].ToString();
            tbC.Text = _command.AinPara[2].ToString();
            // A null or unknown mode appears as "U", so pressing OK without touching it still
            // counts as a change ("U" != null).
            cbMode.SelectedItem = _command.AinMode == "I" ? "I" : "U";
            tbA.Focus();
        }

        private void BtOK_Click(object sender, RoutedEventArgs e)
        {
            // Each value must fit a short; for example "40000" fails, the warning is shown and the
            // dialog stays open with nothing written.
            if (!short.TryParse(tbA.Text, out short a) || !short.TryParse(tbB.Text, out short b) || !short.TryParse(tbC.Text, out short c))
            {
                string message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Message");
                string title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Title");
                MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string mode = cbMode.SelectedItem.ToString();
            bool changed = a != _command.AinPara[0] || b != _command.AinPara[1] || c != _command.AinPara[2] || mode != _command.AinMode;

            _command.AinPara[0] = a;
            _command.AinPara[1] = b;
            _command.AinPara[2] = c;
            _command.AinMode = mode;
            // For example A=10, B=-5, C=3 with mode U gives "10 -5 3 U".
            _command.TextPara = a + " " + b + " " + c + " " + mode;
            // Setting DialogResult closes the window; an unchanged OK returns false, the same
            // result the caller gets from Cancel.
            this.DialogResult = changed;
        }
    }
}
