/*
 * Lets the user edit one parameter of a LiCommands object in a modal dialog, either as a number
 * typed into tbValue or as a choice from cbValue, depending on _command.Type. The constructor
 * shows the controls for that type, fills them from the command and records the starting text in
 * originalValue. OK writes the accepted value back into NumPara and TextPara, then sets
 * DialogResult to true when the text differs from that starting text and to false when it does
 * not. Numeric input is filtered per keystroke in TbValue_PreviewTextInput, then parsed and
 * checked against Min and Max in CheckNumValue, which keeps the dialog open on bad input.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace WPC40
{
    /// <summary>
    /// Lógica de interacción para WindowInputTextNum.xaml
    /// </summary>
    public partial class WindowInputTextNum : Window
    {
        private LiCommands _command { get; set; }
        /// <summary>
        /// Text shown when the dialog opened; OK compares the final text against it, so confirming
        /// an unchanged value gives DialogResult false.
        /// </summary>
        private string originalValue;

        public WindowInputTextNum(LiCommands command)
        {
            InitializeComponent();
            System.Uri iconUri = new System.Uri(MainWindow.AppWindow.Iconpath);
            this.Icon = BitmapFrame.Create(iconUri);
            _command = command;

            if (_command.Type == (int)PWclass.Number)
            {
                Root.Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinITNroot", "Title2") + " " + _command.Name;
                cbValue.Visibility = Visibility.Hidden;
                lbLbMax.Visibility = Visibility.Visible;
                lbLbMin.Visibility = Visibility.Visible;
                lbMax.Visibility = Visibility.Visible;
                lbMin.Visibility = Visibility.Visible;
                lbMax.Content = _command.Max.ToString();
                lbMin.Content = _command.Min.ToString();
                lbHelp.Text = _command.Help;
                // TextPara is shown first; if that reads "0" but NumPara renders differently,
                // NumPara's text is shown instead, e.g. TextPara "0" with NumPara 2.5 shows "2.5".
                tbValue.Text = _command.TextPara.ToString();
                if (_command.NumPara.ToString() != _command.TextPara.ToString() && tbValue.Text == "0")
                    tbValue.Text = _command.NumPara.ToString();

                // For VType 25 the range labels are hidden and a zero is shown with the current
                // culture's decimal separator, "0.0" or "0,0"; the same VType widens the keystroke
                // filter in TbValue_PreviewTextInput.
                if (_command.VType == 25 && (_command.Type != (int)PWclass.Combobox))
                {
                    lbLbMax.Visibility = Visibility.Hidden;
                    lbLbMin.Visibility = Visibility.Hidden;
                    lbMax.Visibility = Visibility.Hidden;
                    lbMin.Visibility = Visibility.Hidden;
                    if (tbValue.Text == "0")
                    {
                        if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                            tbValue.Text = "0.0";
                        else
                            tbValue.Text = "0,0";
                    }

                }
                // Selecting all lets the first keystroke replace the value; originalValue is taken
                // after the "0.0" substitution, so leaving that text untouched counts as
                // unchanged.
                tbValue.Focus();
                tbValue.SelectAll();
                this.originalValue = tbValue.Text;
            }
            else if (_command.Type == (int)PWclass.Combobox)
            {
                Root.Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("WinITNroot", "Title1") + " " + _command.Name;
                cbValue.Visibility = Visibility.Visible;
                lbLbMax.Visibility = Visibility.Hidden;
                lbLbMin.Visibility = Visibility.Hidden;
                lbMax.Visibility = Visibility.Hidden;
                lbMin.Visibility = Visibility.Hidden;
                tbValue.Visibility = Visibility.Hidden;
                lbHelp.Text = _command.Help;
                cbValue.ItemsSource = _command.Options;
                // Trimmed so padded stored text can match an option; originalValue comes from the
                // resulting selection, and Convert.ToString turns a null selection into an empty
                // string.
                cbValue.SelectedValue = _command.TextPara.Trim();
                cbValue.Focus();
                this.originalValue = Convert.ToString(cbValue.SelectedValue);
            }

        }

        /// <summary>
        /// Closes without touching _command or setting DialogResult, so ShowDialog returns false.
        /// </summary>
        private void BtCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void BtOK_Click(object sender, RoutedEventArgs e)
        {
            if (_command.Type == (int)PWclass.Number)
            {
                // Commas become dots before parsing, so "1,5" is handled as "1.5"; CheckNumValue
                // switches back to commas when the culture uses them.
                if (tbValue.Text.Contains(","))
                    tbValue.Text = tbValue.Text.Replace(",", ".");
                CheckNumValue();

            }
            else if (_command.Type == (int)PWclass.Combobox)
            {
                // TextPara takes the combo box text even when it is unchanged; only DialogResult
                // tells the caller whether it differs from originalValue.
                _command.TextPara = cbValue.Text;
                if (cbValue.Text == this.originalValue)
                {
                    this.DialogResult = false;
                }
                else
                    this.DialogResult = true;
            }
        }

        /// <summary>
        /// Parses tbValue.Text and accepts it only when it parses and lies within Min and Max
        /// inclusive. On acceptance it stores NumPara and TextPara and sets DialogResult, which
        /// closes the dialog. Values below Min, above Max or unparseable show a localized warning,
        /// put NumPara's text back into the box and reselect it; DialogResult stays unset, so the
        /// user can try again. The two branches differ only in the separator: in a comma culture
        /// dots are turned into commas before parsing, so "1.5" is read as 1.5 instead of the dot
        /// being taken as a group separator.
        /// </summary>
        private void CheckNumValue()
        {
            if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
            {
                if (Double.TryParse(tbValue.Text, out double numValue))
                {
                    if (numValue < this._command.Min)
                    {
                        // Warning small value
                        string message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                        string title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Title");

                        // Translated messages hold line breaks as a literal backslash-n, turned
                        // here into real newlines.
                        MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        // Restores the last stored NumPara instead of keeping the rejected text.
                        tbValue.Text = _command.NumPara.ToString();
                        tbValue.Focus();
                        tbValue.SelectAll();

                    }
                    else if (numValue > this._command.Max)
                    {
                        // Warning big value
                        string message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                        string title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueBig", "Title");
                        MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Warning);

                        tbValue.Text = _command.NumPara.ToString();
                        tbValue.Focus();
                        tbValue.SelectAll();
                    }
                    else
                    {
                        this._command.NumPara = numValue;
                        this._command.TextPara = tbValue.Text;
                        // The comparison is on text, so "2.50" against an original "2.5" counts as
                        // a change even though the numbers are equal.
                        if (tbValue.Text == this.originalValue)
                        {
                            this.DialogResult = false;
                        }
                        else
                            this.DialogResult = true;

                    }
                }
                else
                {
                    // Warning invalid number
                    string message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Message");
                    string title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Title");
                    MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Warning);

                    tbValue.Text = _command.NumPara.ToString();
                    tbValue.Focus();
                    tbValue.SelectAll();

                }
            }
            else
            {
                //calcola con la virgola

                if (Double.TryParse(tbValue.Text.Replace(".", ","), out double numValue))
                {
                    if (numValue < this._command.Min)                         //Value too small
                    {
                        // Warning small value
                        string message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                        string title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Title");
                        MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Warning);

                        tbValue.Text = _command.NumPara.ToString();
                        tbValue.Focus();
                        tbValue.SelectAll();

                    }
                    else if (numValue > this._command.Max)                         //Value too big
                    {
                        // Warning big value
                        string message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                        string title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueBig", "Title");
                        MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Warning);

                        tbValue.Text = _command.NumPara.ToString();
                        tbValue.Focus();
                        tbValue.SelectAll();
                    }
                    else
                    {
                        this._command.NumPara = numValue;
                        // Stored with commas to match this culture, e.g. typed "1.5" is saved as
                        // "1,5", and that form is what is compared with originalValue.
                        this._command.TextPara = tbValue.Text.Replace(".", ",");
                        if (this._command.TextPara == this.originalValue)
                        {
                            this.DialogResult = false;
                        }
                        else
                            this.DialogResult = true;

                    }
                }
                else
                {
                    // Warning invalid number
                    string message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Message");
                    string title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueNotValid", "Title");
                    MessageBox.Show(message.Replace("\\n", "\n"), title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    tbValue.Text = _command.NumPara.ToString();
                    tbValue.Focus();
                    tbValue.SelectAll();
                }
            }
        }

        /// <summary>
        /// Cancels a text input by marking it handled when it contains any character outside the
        /// allowed set. VType 25 allows digits, '.', ',', '-', 'E' and 'e', so "1,5E-3" can be
        /// typed; other commands allow only digits and '-'. Only characters are checked, not their
        /// order, so "--1" gets through here and is rejected later by CheckNumValue.
        /// </summary>
        private void TbValue_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (_command.VType == 25 && (_command.Type != (int)PWclass.Combobox))
            {
                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex(@"[^0-9.,\-Ee]+");
                e.Handled = regex.IsMatch(e.Text);
            }
            else
            {

                System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9-]+");
                e.Handled = regex.IsMatch(e.Text);
            }
        }


    }
}
