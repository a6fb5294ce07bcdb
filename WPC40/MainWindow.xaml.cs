/*
 * Connects to a module over the serial port chosen in cbPorts, identifies it with ID and loads its
 * command list through READOUT and value queries. It then shows in listViewPara the commands whose
 * GCode matches the module's ACODE. Editing an entry opens a dialog chosen by its type, then hands
 * the value to WritebackChangedParam, or to WritebackChangedParamOffline while _OfflinePara is
 * set. The connected write-back sends the value, reads it back, range-checks numbers and,
 * depending on the two low GCode bits, re-selects or re-reads the list. SwitchGuiState stops the
 * tick timer and sets visibility and layout for each state; the timer runs again only in monitor
 * and scope states, where MainTickTimer_Tick polls process data or lets the scope acquire, guarded
 * by isRunning. The offline menu items load parameters or scope curves from files with the port
 * closed, and save layout sizes that SwitchGuiState puts back when an offline state is left.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Multimedia; 
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Windows.Data;
using System.Text;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Tomers.WPF.Localization;

namespace WPC40
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window

    {
        /// <summary>
        /// Sets the tick period in ms from the baud rate and the scope timebase, and does nothing
        /// while MainTickTimer is still null. Traced: at 57600 Bd, timebase 1000 gives 70, 2000
        /// gives 100, 5000 or more gives 200, and any other value such as 500 gives 50. At 115200,
        /// 2000 gives 70, 5000 or more gives 150, and the rest give 50. At 9600 every timebase
        /// gives 200, at 38400 every timebase gives 100, and an unlisted baud rate falls back to
        /// 200.
        /// </summary>
        public static void SetTimerIntervall(int baud, int timebase)
        {
            if (MainTickTimer == null) return;

            switch (baud)
            {
                case 9600:
                    if (timebase==2000)MainTickTimer.Period = 200;
                    else if (timebase >= 5000) MainTickTimer.Period = 200;
                    else MainTickTimer.Period = 200;
                    break;
                case 19200:
                    // At 19200 only the duplex mode matters: every timebase gives 200 ms in half
                    // duplex and 120 ms otherwise.
                    if(cGarrorioCom.HalfDuplex)
                    {
                        if (timebase == 2000) MainTickTimer.Period = 200;
                        else if (timebase == 5000) MainTickTimer.Period = 200;
                        else MainTickTimer.Period = 200;                            
                    }
                    else
                    {
                        if (timebase == 2000) MainTickTimer.Period = 120;
                        else if (timebase == 5000) MainTickTimer.Period = 120;
                        else MainTickTimer.Period = 120;                            
                    }
                    break;
                case 38400:
                    if (timebase == 2000) MainTickTimer.Period = 100;
                    else if (timebase == 5000) MainTickTimer.Period = 100;
                    else MainTickTimer.Period = 100;
                    break;

                case 57600:
                    if (timebase == 1000) MainTickTimer.Period = 70;
                    else if (timebase == 2000) MainTickTimer.Period = 100;
                    else if (timebase >= 5000) MainTickTimer.Period = 200;
                    else MainTickTimer.Period = 50;
                    break;
                case 115200:
                    if (timebase == 2000) MainTickTimer.Period = 70;
                    else if (timebase >= 5000) MainTickTimer.Period = 150;
                    else MainTickTimer.Period = 50;
                    break;
                default:
                    MainTickTimer.Period = 200;
                    break;
            }
        }
        

        /// <summary>
        /// Opens the edit dialog that matches the selected entry's type and, when the dialog
        /// returns true, writes the value back. The entry's properties are read by position through
        /// reflection: index 1 is parsed as the type, index 2 is checked for LG or MODE, index 4 is
        /// shown as help and index 10 is passed to the write-back. The code therefore depends on
        /// the order in which GetProperties returns the members of LiCommands. Any exception is
        /// swallowed and only resets the cursor.
        /// </summary>
        private void EditParameter()
        {
            byte CommandType;

            WindowInputCC myWindowCC = null;

            try
            {
                Type selType = listViewPara.SelectedItem.GetType();

                PropertyInfo[] selProperties = selType.GetProperties();
                // Entries reading LG or MODE at index 2 open without the password check. All other
                // entries need the password once, and only when a hash is configured and it has
                // not yet been entered.
                if (selProperties[2].GetValue(listViewPara.SelectedItem, null).ToString() == "LG" || selProperties[2].GetValue(listViewPara.SelectedItem, null).ToString() == "MODE")
                {

                }
                else
                {
                    string strPass = string.Empty;

                    if (_PasswordConfigured && !_PasswordEntered)
                    {
                        // AllowRemember is true only while the prompt is open, and
                        // GetAllowRemember exposes it during that time. A null or empty answer
                        // leaves without editing.
                        AllowRemember = true;
                        strPass = WindowPassword.EnsureExecute();
                        AllowRemember = false;
                        if (strPass != null && strPass != string.Empty)
                        {
                            // The answer is turned into lowercase hex SHA-256 and must equal
                            // _PasswordHash exactly. A match sets _PasswordEntered, so later edits
                            // in this session skip the prompt.
                            strPass = hash(strPass);
                            if (strPass != _PasswordHash)
                            {
                                MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                                return;
                            }
                            AllowRemember = false;
                            _PasswordEntered = true;
                        }
                        else return;
                    }
                }

                // The help text is updated before any dialog opens, so it stays visible while the
                // user edits.
                lblHelptext.Content = selProperties[4].GetValue(listViewPara.SelectedItem, null).ToString();

                // byte.Parse throws on text that is not a number from 0 to 255, and the catch then
                // ends the edit quietly.
                CommandType = byte.Parse(selProperties[1].GetValue(listViewPara.SelectedItem, null).ToString());                           

                // Kept so the same row can be found and focused again after the dialog has closed.
                LiCommands selEntry = listViewPara.Items[listViewPara.SelectedIndex] as LiCommands;

                // Number and combobox entries share one dialog, which handles both plain text and
                // numbers.
                if (CommandType == (byte)PWclass.Number || CommandType == (byte)PWclass.Combobox)  // for text and num
                {
                    WindowInputTextNum myWindowTN = new WindowInputTextNum((LiCommands)listViewPara.SelectedItem)                    
                    {
                        Owner = this                        
                    };
                    var result = myWindowTN.ShowDialog();

                    if (result == true)
                    {
                        // With _OfflinePara set, the offline write-back is used instead of the one
                        // that talks to the port.
                        if (!_OfflinePara)
                        {
                            WritebackChangedParam(selProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                        }
                        else
                        {
                            WritebackChangedParamOffline(selProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                        }
                    }

                }

                if (CommandType == (byte)PWclass.ANIO)
                {
                    WindowInputAin myWindowAin = new WindowInputAin((LiCommands)listViewPara.SelectedItem)
                    {
                        Owner = this                        
                    };
                    var result = myWindowAin.ShowDialog();

                    if (result == true)
                    {
                        if (!_OfflinePara)
                        {
                            WritebackChangedParam(selProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                        }
                        else
                        {
                            WritebackChangedParamOffline(selProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                        }
                    }
                }   

                // For PolyKennlinie entries the current points are queried from the module first,
                // but only when online, and under a wait cursor. Offline, the dialog opens with
                // the points already stored in the entry.
                if (CommandType == (byte)PWclass.PolyKennlinie)
                {
                    LiCommands myValues = (LiCommands)listViewPara.SelectedItem;

                    Cursor = System.Windows.Input.Cursors.Wait;

                    if (!_OfflinePara)
                    {
                        cGarrorioCom.QueeryCCValues(myValues);
                    }
                    myWindowCC = new WindowInputCC((LiCommands)listViewPara.SelectedItem)                    
                    {
                        Owner = this                        
                    };

                    Cursor = System.Windows.Input.Cursors.Arrow;

                    if (myWindowCC != null)
                    {
                        var result = myWindowCC.ShowDialog();

                        if (result == true)
                        {
                            if (!_OfflinePara)
                            {
                                WritebackChangedParam(selProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                            }
                            else
                            {
                                WritebackChangedParamOffline(selProperties[10].GetValue(listViewPara.SelectedItem, null).ToString());
                            }
                        }
                    }
                }

                ListViewItem listItem = (ListViewItem)listViewPara.ItemContainerGenerator.ContainerFromItem(selEntry);
                if (listItem == null)
                {
                    // We try to force the VirtualizingStackPanel to form the ListViewItem by scrolling to it 
                    listViewPara.ScrollIntoView(selEntry);
                    // Then try again to get the container 
                    listItem = (ListViewItem)listViewPara.ItemContainerGenerator.ContainerFromItem(selEntry);
                }
                // Focus goes back to the edited row after the dialog closes. If no container
                // exists even after scrolling, focus is left where it is.
                if (listItem != null)
                {
                    listItem.Focus();
                }

            }
            catch (Exception)
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
            // Reached after a normal run and after a caught exception alike, so the cursor ends up
            // as an arrow on both paths.
            Cursor = System.Windows.Input.Cursors.Arrow;
        }


        /// <summary>
        /// Re-reads one parameter from the module, stores it in the ListeCommands entry of the same
        /// name and marks that entry UnsavedChange. The argument may carry a suffix after a space,
        /// such as a name followed by " F". The whole string is sent as the query, but only the
        /// first word is used to find the entry. Returns with nothing changed when ListeCommands
        /// has no entry of that name. Exceptions from parsing the reply are not caught here and
        /// reach the caller.
        /// </summary>
        internal void refreshParamList(string comandName)        //for getting values via selected Param 
        {
            byte CommandType;

            string myValue;

            string v = comandName;      //for value
            comandName = comandName.Split(' ')[0];

            LiCommands myCommand = listeCommandsAnz.FirstOrDefault(Command => Command.Name == comandName);           
            LiCommands backupCommand = cGarrorioCom.ListeCommands.FirstOrDefault(Command => Command.Name == comandName);

            if (backupCommand == null) return;

            CommandType = byte.Parse(backupCommand.Type.ToString());

            if (CommandType == (byte)PWclass.Number)  // for text and num
            {
                myValue = cGarrorioCom.SendCommand(v, "").Trim();
                // With an F suffix the reply is parsed as an invariant float and printed in the
                // current culture. For example "1.50" becomes "1.5", or "1,5" under a comma
                // culture. Without the suffix the trimmed reply is kept as it came.
                if (v.Contains(" ") && v.Split(' ')[1] == "F") backupCommand.TextPara = float.Parse(myValue, CultureInfo.InvariantCulture).ToString();
                else backupCommand.TextPara = myValue;

                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                    backupCommand.NumPara = Convert.ToDouble(myValue);   
                else
                    backupCommand.NumPara = Convert.ToDouble(myValue.Replace(".", ","));   

                backupCommand.UnsavedChange = true;                
                // Setting ItemsSource to null and back makes the ListView rebuild its rows, so the
                // new value appears. This happens only when the entry is also in the shown list.
                if (myCommand != null) { listViewPara.ItemsSource = null; listViewPara.ItemsSource = listeCommandsAnz; }
            }

            if (CommandType == (byte)PWclass.Combobox)  // for text and num
            {
                // Combobox entries are queried by their bare name, without any suffix.
                myValue = cGarrorioCom.SendCommand(comandName, "").Trim();
                backupCommand.TextPara = myValue;
                backupCommand.UnsavedChange = true;
                if (myCommand != null) { listViewPara.ItemsSource = null; listViewPara.ItemsSource = listeCommandsAnz; }
            }

            if (CommandType == (byte)PWclass.ANIO)
            {
                myValue = cGarrorioCom.SendCommand(comandName, "");

                if (myValue != "")
                {

                    // Runs of whitespace, including a trailing line break, collapse to single
                    // spaces before the split. For example "10  20 30 U" gives AinPara {10, 20,
                    // 30}, AinMode "U" and TextPara "10 20 30 V". A reply with fewer than four
                    // words throws when arguments[3] is read.
                    myValue = Regex.Replace(myValue, @"\s+", " ");
                    string[] arguments = myValue.Split(stringSeparators_space, StringSplitOptions.None); //oft string["","",""]                    

                    int decValue;
                    // A word that does not parse as an int leaves that AinPara slot at its old
                    // value. The parsed int is narrowed to short.
                    if (Int32.TryParse(arguments[0], out decValue))
                    {
                        backupCommand.AinPara[0] = (short)decValue;
                    }
                    if (Int32.TryParse(arguments[1], out decValue))
                    {
                        backupCommand.AinPara[1] = (short)decValue;
                    }
                    if (Int32.TryParse(arguments[2], out decValue))
                    {
                        backupCommand.AinPara[2] = (short)decValue;
                    }
                    backupCommand.AinMode = arguments[3];

                    myValue = myValue.Replace("U", "V");
                    myValue = myValue.Replace("I", "C");
                    backupCommand.TextPara = myValue;
                    backupCommand.UnsavedChange = true;

                    if (myCommand != null) { listViewPara.ItemsSource = null; listViewPara.ItemsSource = listeCommandsAnz; }
                }
            }

        }

        /// <summary>
        /// Sends an edited value to the connected module, reads the value back and stores it in the
        /// matching entries of listeCommandsAnz and ListeCommands. It then follows up according to
        /// the entry's GCode and restarts the tick timer where the state allows. The mode argument
        /// is the edited LiCommands entry, read by position: index 1 is the type, index 2 the name
        /// and index 8 the GCode. Exceptions are shown in a message box, except those whose message
        /// contains "Eingabezeichenfolge", which are dropped silently.
        /// </summary>
        private void WritebackChangedParamWhileConnect(string newvalue, LiCommands mode)
        {
            try
            {
                byte ComType;
                int gCode;
                string myValue;
                int indexAnz, indexBackup;

                bool NoComSend = false;

                Type selType = mode.GetType();
                PropertyInfo[] selProperties = selType.GetProperties();
                string comandName = selProperties[2].GetValue(mode).ToString();
                string SentName;
                gCode = (int)selProperties[8].GetValue(mode);

                LiCommands myCommand = listeCommandsAnz.FirstOrDefault(Command => Command.Name == comandName);   //at listeCommandsAnz
                // Entries with VType 25 that are not comboboxes are sent and queried with the F
                // suffix. For example, entry N with the input 1,5 sends "N F 1.5" and then queries
                // "N F".
                if (myCommand != null && myCommand.VType == 25 && myCommand.Type != (int)PWclass.Combobox)
                    SentName = comandName + " F";
                else SentName = comandName;


                // IndexOf returns -1 when the entry is missing from a list. These indices are used
                // for the write-back near the end of the method.
                indexAnz = listeCommandsAnz.IndexOf(myCommand);                                                     //at listeCommandsAnz
                LiCommands backupCommand = cGarrorioCom.ListeCommands.FirstOrDefault(Command => Command.Name == comandName);   //for changed gcode
                indexBackup = cGarrorioCom.ListeCommands.IndexOf(backupCommand);

                //--------------

                ComType = byte.Parse(selProperties[1].GetValue(mode, null).ToString());

                if (ComType == (byte)PWclass.Number) // num mit max min
                {
                    // The range check parses newvalue in the current culture, turning a point into
                    // a comma first under a comma culture. With Min 0 and the input "-1", the
                    // too-small message is shown, tbValue goes back to the entry's current text
                    // and nothing is sent. Under a culture whose separator is neither a point nor
                    // a comma, none of the four checks matches and the value is sent without a
                    // range check.
                    if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == "." && myCommand.Min > double.Parse(newvalue))
                    {
                        _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                        _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgMsgValueSmall", "Title");
                        MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Stop);
                        tbValue.Text = myCommand.TextPara.Trim();
                    }
                    else if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," && myCommand.Min > double.Parse(newvalue.Replace(".", ",")))
                    {
                        _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                        _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgMsgValueSmall", "Title");
                        MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Stop);
                        tbValue.Text = myCommand.TextPara.Trim();
                    }
                    else if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == "." && myCommand.Max < double.Parse(newvalue))
                    {
                        _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                        _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueBig", "Title");
                        MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Stop);
                        tbValue.Text = myCommand.TextPara.Trim();
                    }
                    else if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," && myCommand.Max < double.Parse(newvalue.Replace(".", ",")))
                    {
                        _Message = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                        _Title = Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("MsgValueBig", "Title");
                        MessageBox.Show(_Message.Replace("\\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Stop);
                        tbValue.Text = myCommand.TextPara.Trim();
                    }
                    else
                    {
                        // The value always goes out with a point as decimal separator. It is then
                        // queried back, so the fields show the value as the module holds it.
                        string resultat = cGarrorioCom.SendCommand(SentName + " " + newvalue.Replace(",", "."), "");

                        //--------------------     
                        myValue = cGarrorioCom.SendCommand(SentName, "").Trim();

                        if (resultat.Contains("error"))
                        {
                            // If VType is not 25, the read-back value goes through float into
                            // current-culture text; for example "3.250" becomes "3.25". NumPara
                            // gets the same value as a double.
                            if (myCommand.VType != 25)
                            {
                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    myCommand.TextPara = (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(",", ".");    //for lists
                                else
                                    myCommand.TextPara = (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(".", ",");    //for lists

                                if (myCommand.TextPara == "0")
                                {
                                    if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                        myCommand.TextPara = "0";
                                    else
                                        myCommand.TextPara = "0";
                                }

                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    myCommand.NumPara = Convert.ToDouble(myValue);   //for sending
                                else
                                    myCommand.NumPara = Convert.ToDouble(myValue.Replace(".", ","));   //for sending

                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    tbValue.Text = (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(",", ".");  //for editing
                                else
                                    tbValue.Text = (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(".", ",");  //for editing

                                if (myCommand.VType == 25 && myCommand.Type != (int)PWclass.Combobox && tbValue.Text == "0")
                                {
                                    if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                        tbValue.Text = "0";
                                    else
                                        tbValue.Text = "0";
                                }
                            }
                            else if (myCommand.VType == 25 && myCommand.Type != (int)PWclass.Combobox)
                            {
                                // For VType 25, a reply without an exponent, point or comma gets
                                // one decimal place: "5" shows as "5.0", or "5,0" under a comma
                                // culture. A reply such as "2.75" keeps its own digits.
                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    myCommand.TextPara = (myValue.Contains("E") || myValue.Contains("e") || myValue.Contains(".") || myValue.Contains(",")) ? (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(",", ".") : (float.Parse(myValue, CultureInfo.InvariantCulture).ToString("0.0")).Replace(",", "."); //for lists
                                else
                                    myCommand.TextPara = (myValue.Contains("E") || myValue.Contains("e") || myValue.Contains(".") || myValue.Contains(",")) ? (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(".", ",") : (float.Parse(myValue, CultureInfo.InvariantCulture).ToString("0.0")).Replace("." ,"," ); //for lists

                                if (myCommand.TextPara == "0")
                                {
                                    if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                        myCommand.TextPara = "0.0";
                                    else
                                        myCommand.TextPara = "0,0";
                                }

                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    myCommand.NumPara = Convert.ToDouble(myValue);   //for sending
                                else
                                    myCommand.NumPara = Convert.ToDouble(myValue.Replace(".", ","));   //for sending

                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    tbValue.Text = (myValue.Contains("E") || myValue.Contains("e") || myValue.Contains(".") || myValue.Contains(",")) ? (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(",", ".") : (float.Parse(myValue, CultureInfo.InvariantCulture).ToString("0.0")).Replace(",", "."); //for lists
                                else
                                    tbValue.Text = (myValue.Contains("E") || myValue.Contains("e") || myValue.Contains(".") || myValue.Contains(",")) ? (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(".", ",") : (float.Parse(myValue, CultureInfo.InvariantCulture).ToString("0.0")).Replace(".",","); //for lists

                                if (myCommand.VType == 25 && myCommand.Type != (int)PWclass.Combobox && tbValue.Text == "0")
                                {
                                    if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                        tbValue.Text = "0.0";
                                    else
                                        tbValue.Text = "0,0";
                                }
                            }
                        }
                        else
                        {
                            // The success branch formats the read-back value the same way as the
                            // error branch above, so the fields always show the module's value.
                            if (myCommand.VType != 25)
                            {
                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    myCommand.TextPara = (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(",", ".");    //for lists
                                else
                                    myCommand.TextPara = (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(".", ",");    //for lists

                                if (myCommand.TextPara == "0")
                                {
                                    if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                        myCommand.TextPara = "0";
                                    else
                                        myCommand.TextPara = "0";
                                }

                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    myCommand.NumPara = Convert.ToDouble(myValue);   //for sending
                                else
                                    myCommand.NumPara = Convert.ToDouble(myValue.Replace(".", ","));   //for sending

                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    tbValue.Text = (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(",", ".");  //for editing
                                else
                                    tbValue.Text = (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(".", ",");  //for editing
                            }
                            else if (myCommand.VType == 25 && myCommand.Type != (int)PWclass.Combobox)
                            {
                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    myCommand.TextPara = (myValue.Contains("E") || myValue.Contains("e") || myValue.Contains(".") || myValue.Contains(",")) ? (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(",", ".") : (float.Parse(myValue, CultureInfo.InvariantCulture).ToString("0.0")).Replace(",", "."); //for lists
                                else
                                    myCommand.TextPara = (myValue.Contains("E") || myValue.Contains("e") || myValue.Contains(".") || myValue.Contains(",")) ? (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(".", ",") : (float.Parse(myValue, CultureInfo.InvariantCulture).ToString("0.0")).Replace(".", ",");  //for lists

                                if (myCommand.TextPara == "0")
                                {
                                    if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                        myCommand.TextPara = "0.0";
                                    else
                                        myCommand.TextPara = "0,0";
                                }

                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    myCommand.NumPara = Convert.ToDouble(myValue);   //for sending
                                else
                                    myCommand.NumPara = Convert.ToDouble(myValue.Replace(".", ","));   //for sending


                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    tbValue.Text = (myValue.Contains("E") || myValue.Contains("e") || myValue.Contains(".") || myValue.Contains(",")) ? (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(",", ".") : (float.Parse(myValue, CultureInfo.InvariantCulture).ToString("0.0")).Replace(",", "."); //for lists
                                else
                                    tbValue.Text = (myValue.Contains("E") || myValue.Contains("e") || myValue.Contains(".") || myValue.Contains(",")) ? (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(".", ",") : (float.Parse(myValue, CultureInfo.InvariantCulture).ToString("0.0")).Replace(".", ","); //for lists

                                // A zero that shows as "0" is widened to "0.0" or "0,0" to match
                                // the one-decimal form of VType 25 values.
                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == "." && tbValue.Text == "0")
                                    tbValue.Text = "0.0";
                                else if (tbValue.Text == "0")
                                    tbValue.Text = "0,0";
                            }
                        }

                        if (resultat.Contains("error"))
                        {
                            // The module's error text is taken from the second line of its reply;
                            // a reply with a single line makes that index throw, and the outer
                            // catch reports it. NoComSend stops the entry from being marked as
                            // changed, and EditParameter reopens the dialog for another try. If
                            // the entry is marked UnsavedChange after that, it is written back
                            // below after all.
                            MessageBox.Show(resultat.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)[1].Replace("\\n", "\n"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);

                            NoComSend = true;
                            EditParameter();
                            if (myCommand.UnsavedChange) NoComSend = false;
                        }
                    }
                }

                if (ComType == (byte)PWclass.Combobox)  // for text 
                {
                    // The tick timer is stopped while a combobox value is sent. For FUNCTION, the
                    // monitor selection stored for this module is dropped, matching its key
                    // without regard to case. A click is then raised on button_id, which runs
                    // identification before the new value is sent.
                    StopMainTickTimer();
                                        
                    if (comandName == "FUNCTION")
                    {
                        StopMainTickTimer();
                        if (ListeProzessdatenSelected.Any(r => r.Key.ToLower() == ModuleId.ToLower()))
                        {
                            String processId = ListeProzessdatenSelected.Where(r => r.Key.ToLower() == ModuleId.ToLower()).FirstOrDefault().Key;
                            ListeProzessdatenSelected.Remove(processId);
                        }                        
                        button_id.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                    }


                    cGarrorioCom.SendCommand(comandName + " " + newvalue, "");
                                       
                    // Read back so that the combobox shows the option the module accepted. If the
                    // entry is not in the shown list, only the combobox is updated.
                    myValue = cGarrorioCom.SendCommand(comandName, "").Trim();
                    if (myCommand != null) myCommand.TextPara = myValue;
                    cbValue.SelectedItem = myValue; //setzen der Anzeige in der ComboBox
                    //--------------------
                }

                if (ComType == (byte)PWclass.ANIO)
                {
                    cGarrorioCom.SendCommand(comandName + " " + newvalue, "");

                    //--------------------    
                    myValue = cGarrorioCom.SendCommand(comandName, "");

                    if (myValue != "")
                    {
                        myValue = Regex.Replace(myValue, @"\s+", " ");
                        string[] arguments = myValue.Split(stringSeparators_space, StringSplitOptions.None);   //oft string["","",""]

                        int decValue;
                        if (Int32.TryParse(arguments[0], out decValue))
                        {
                            myCommand.AinPara[0] = (short)decValue;
                        }
                        if (Int32.TryParse(arguments[1], out decValue))
                        {
                            myCommand.AinPara[1] = (short)decValue;
                        }
                        if (Int32.TryParse(arguments[2], out decValue))
                        {
                            myCommand.AinPara[2] = (short)decValue;
                        }
                        myCommand.AinMode = arguments[3];
                    }

                    lbAinvalues.Content = myValue;
                }

                if (ComType == (byte)PWclass.PolyKennlinie)
                {
                    // Each curve point is sent as one command of name, X and Y, taken from the
                    // ListeCommands entry at indexBackup. The numbers are formatted with
                    // ToString() and no culture argument.
                    foreach (LiPoints p in cGarrorioCom.ListeCommands[indexBackup].Points)
                    {
                        cGarrorioCom.SendCommand(p.Name + " " + p.Xpoint.ToString() + " " + p.Ypoint.ToString(), "");                        
                    }
                }

                // Both lists receive the same entry object at the indices found earlier. This is
                // skipped when the error path left NoComSend set or when the name is missing from
                // the shown list.
                if (!NoComSend && myCommand != null)
                {
                    myCommand.UnsavedChange = true;
                    listeCommandsAnz[indexAnz] = myCommand;
                    cGarrorioCom.ListeCommands[indexBackup] = myCommand;
                }

                // BackupList is a new list that holds the same entries ListeCommands holds at this
                // point.
                BackupList = new List<LiCommands>(cGarrorioCom.ListeCommands);
                // ACODE is read again after every write, so the shown categories follow the
                // module's current value. A reply that is not a number throws into the catch.
                _ActualAcode = int.Parse(cGarrorioCom.SendCommand("ACODE", ""));

                // The two low GCode bits pick the follow-up. 1 selects the shown list again for
                // the new ACODE, 2 first re-reads all values and then selects again, 3 copies
                // UnsavedChange marks by position from BackupList into ListeCommands, and 0 does
                // nothing. For example, GCode 0x106 has low bits 2, so every value is read again.
                if ((gCode & 0x3) == 1)
                {
                    ChoseParametersAcordingtoACODE(_ActualAcode);    
                }
                else if ((gCode & 0x3) == 2)
                {
                    cGarrorioCom.QueeryAllValues(true); 
                    listeCommandsAnz.Clear();
                    ChoseParametersAcordingtoACODE(_ActualAcode);
                }
                else if ((gCode & 0x3) == 3)
                {
                    int i = 0;
                    foreach (LiCommands backupEntry in BackupList)
                    {
                        if (backupEntry.UnsavedChange) //changes by users sendCommand
                        {
                            cGarrorioCom.ListeCommands[i].UnsavedChange = true;
                        }
                        i++;
                    }
                }

                // Refreshing the default view redraws the rows with their edited values without
                // resetting ItemsSource.
                ICollectionView Itemlist = CollectionViewSource.GetDefaultView(listeCommandsAnz);
                Itemlist.Refresh();

                // The timer restarts only in the monitor or scope state and stays stopped in every
                // other state.
                EnableMainTickTimer(true);                
            }

            catch (Exception ex)
            {
                if (!ex.Message.Contains("Eingabezeichenfolge")) MessageBox.Show(ex.Message.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        #region Start, connection and views
        /// <summary>
        /// Set in the constructor so that static code and other windows can reach this window.
        /// </summary>
        public static MainWindow AppWindow;
        /// <summary>
        /// Null until the constructor runs, which SetTimerIntervall checks before it sets a period.
        /// </summary>
        public static Multimedia.Timer MainTickTimer;
        /// <summary>
        /// EnableMainTickTimer also clears this flag before it starts the timer, so a flag left at
        /// 1 cannot block the restarted ticks.
        /// </summary>
        public static int isRunning;              // tick busy counter, reset when a tick is done
        /// <summary>
        /// Also the key of ListeProzessdatenSelected. It keeps the raw reply, line breaks included.
        /// </summary>
        public static string ModuleId = "";       // answer to ID, or the ID read from a file
        public static string ModulID = "";        // ModuleId without line breaks
        /// <summary>
        /// The rate that Open returned at connect; SetTimerIntervall bases the scope tick period on
        /// it.
        /// </summary>
        public static int Baudrate;

        public string Iconpath = "pack://application:,,,/WPC40;component/Resources/wpc40.png";
        public Scope Myscope;
        public offlineParaWindow MyOfflinewindow;
        internal string readedModeFromFile = "";
        internal bool switchCategoryNeeded;

        /// <summary>
        /// The subset of ListeCommands shown in listViewPara. It holds the same objects, so a
        /// change made through either list is seen in both.
        /// </summary>
        private List<LiCommands> listeCommandsAnz = new List<LiCommands>();
        private List<LiCommands> BackupList = new List<LiCommands>();
        /// <summary>
        /// Monitored process data per module ID. The first visit to the monitor copies
        /// ListeProzessData for that ID, and later visits reuse that list with its values.
        /// </summary>
        private Dictionary<string, List<LiProzessdaten>> ListeProzessdatenSelected = new Dictionary<string, List<LiProzessdaten>>();
        private int _ActualAcode;
        private readonly string[] stringSeparators_space = new string[] { " " };
        private string _Message;
        private string _Title;
        private bool _OfflinePara;
        private GuiStates _StateofUI = GuiStates.start;
        private GuiStates beforOnlineParaGuiStates;
        /// <summary>
        /// Layout sizes saved when an offline mode starts; SwitchGuiState puts them back when that
        /// mode is left.
        /// </summary>
        private double _WidhtOfParaGridBeforeOffline;
        private GridLength _HeightOfStatusBeforeOffline;
        private string InitialDirectory = "";
        private readonly string _FileExtension = "xml";
        /// <summary>
        /// Width of the parameter grid in help view. 360 px of it go to the other columns, which
        /// leaves 390 px for the help column.
        /// </summary>
        private double GridParaHelpWidth = 750;
        private Storyboard gridParaWidthStoryboard;
        private readonly Properties.Settings userPrefs = Properties.Settings.Default;

        // Parameter password: its hash comes from the configuration, empty when none is configured
        private readonly string _PasswordHash = Properties.Settings.Default.ParameterPasswordHash;
        /// <summary>
        /// True when a hash is configured. _PasswordEntered becomes true at startup from the
        /// registry, or after a correct prompt.
        /// </summary>
        private readonly bool _PasswordConfigured;
        private bool _PasswordEntered;
        private bool AllowRemember;
        private readonly string _Manu;
        private readonly string _ProductName;

        /// <summary>
        /// Sets the icon, reads the company and product names from the assembly, works out the
        /// password state, creates the timer, fills the port list and enters the start state. The
        /// tick and byte-received handlers are attached once here.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            AppWindow = this;
            Icon = BitmapFrame.Create(new Uri(Iconpath));

            Assembly assembly = Assembly.GetExecutingAssembly();
            _Manu = assembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company;
            _ProductName = assembly.GetCustomAttribute<AssemblyProductAttribute>().Product;
            _PasswordConfigured = !string.IsNullOrEmpty(_PasswordHash);
            // CreateSubKey opens the key, creating it if it does not exist. A value "lab" equal to
            // the configured hash counts as an entered password, so a remembered login skips the
            // prompt.
            RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\" + _Manu + @"\" + _ProductName);
            _PasswordEntered = _PasswordConfigured && _PasswordHash.Equals(key.GetValue("lab"));
            key.Close();

            // Button_save_PC_Click resets _OfflinePara: offline editing goes on after a save
            miSave.Click += (s, e) => _OfflinePara = _StateofUI == GuiStates.OfflinePara;

            // Starts at 200 ms until SetTimerIntervall sets the period for the scope.
            MainTickTimer = new Multimedia.Timer { Period = 200 };
            MainTickTimer.Tick += MainTickTimer_Tick;
            // Bytes received from the module feed the terminal box.
            cGarrorioCom.ByteReceived += GarrorioCom_ByteReceived;
            cbPorts.ItemsSource = cGarrorioCom.GetPorts();
            cbPorts.SelectedIndex = 0;
            SwitchGuiState(GuiStates.start);
        }

        /// <summary>
        /// Polling stops and channel settings are saved before the port closes. When the window is
        /// maximized or minimized, the bounds come from RestoreBounds. A minimized window is saved
        /// as Normal, so the next start does not open minimized.
        /// </summary>
        private void Root_Closing(object sender, CancelEventArgs e)
        {
            StopMainTickTimer();
            SaveChannelSettings();
            Rect bounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            userPrefs.WindowTop = bounds.Top;
            userPrefs.WindowLeft = bounds.Left;
            userPrefs.WindowHeight = bounds.Height;
            userPrefs.WindowWidth = bounds.Width;
            userPrefs.WindowState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
            userPrefs.Save();
            cGarrorioCom.Close();
        }

        /// <summary>
        /// Returns lowercase hex SHA-256 of the UTF-8 bytes, 64 characters long. For example, the
        /// bytes 0xAB 0x01 come out of BitConverter as "AB-01", which becomes "ab01".
        /// </summary>
        public string hash(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLower();
            }
        }

        public string GetPasswordHash()
        {
            return _PasswordHash;
        }

        /// <summary>
        /// True only while EditParameter has the password prompt open.
        /// </summary>
        public bool GetAllowRemember()
        {
            return AllowRemember;
        }

        public string GetSoftware()
        {
            return _ProductName;
        }

        public string GetManufacturer()
        {
            return _Manu;
        }

        /// <summary>
        /// The port list is read again whenever the drop-down opens, so ports added after startup
        /// appear.
        /// </summary>
        private void CbPorts_DropDownOpened(object sender, EventArgs e)
        {
            cbPorts.ItemsSource = cGarrorioCom.GetPorts();
        }

        private void Button_connect_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the connection: if the port is closed the button connects, otherwise it
            // disconnects.
            ConDiscon(!cGarrorioCom.IsOpen);
        }

        /// <summary>
        /// Connect: open the chosen port with autobaud and identify the module; or disconnect
        /// </summary>
        public void ConDiscon(bool connect)
        {
            if (connect && !cGarrorioCom.IsOpen && cbPorts.SelectedItem != null)
            {
                Cursor = Cursors.Wait;
                // Open gets a baud rate of 0 and returns the rate it found, or a negative code on
                // failure; that code is shown in the error message. The wait cursor covers this
                // blocking call.
                int baud = cGarrorioCom.Open(cbPorts.SelectedItem.ToString(), 0, true, false);
                Cursor = Cursors.Arrow;
                if (baud < 0)
                {
                    _Message = LanguageDictionary.Current.Translate<string>("MsgConnectFailed", "Message");
                    _Title = LanguageDictionary.Current.Translate<string>("MsgConnectFailed", "Title");
                    MessageBox.Show(_Message.Replace("\\n", "\n") + " (" + baud + ")", _Title, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                Baudrate = baud;
                sbiPort.Content = cbPorts.SelectedItem + "  " + Baudrate + " Bd";
                button_connect.Content = "Disconnect";
                SwitchGuiState(GuiStates.connected);
                // A click raised on button_id runs identification right after connecting.
                button_id.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            }
            else if (!connect && cGarrorioCom.IsOpen)
            {
                // The timer stops and the command list is cleared before the port closes, so no
                // tick sends on a closed port.
                StopMainTickTimer();
                ClearODandResetUI();
                cGarrorioCom.Close();
                ModuleId = "";
                sbiPort.Content = "";
                button_connect.Content = "Connect";
                SwitchGuiState(GuiStates.start);
            }
        }

        private void Button_id_Click(object sender, RoutedEventArgs e)
        {
            // Only a successful identification switches to the parameter view. On failure, DoID
            // has already shown the error.
            if (DoID() == 0) SwitchGuiState(GuiStates.IdParam);
        }

        /// <summary>
        /// Identify the module, read its object dictionary (READOUT) and values, show the parameters of its ACODE
        /// </summary>
        public int DoID()
        {
            StopMainTickTimer();
            Cursor = Cursors.Wait;
            try
            {
                string id = cGarrorioCom.SendCommand("ID", "");
                // "ERROR!!" becomes an exception, so the catch shows the translated text and
                // returns -1. The check comes before ClearODandResetUI, so a failed ID leaves the
                // previous list in place.
                if (id == "ERROR!!") throw new Exception(LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnectedError", "Content"));

                ClearODandResetUI();
                ModuleId = id;
                // ModulID drops CR and LF; for example "X1\r\n" gives "X1". This form is the one
                // sent with READOUT.
                ModulID = Regex.Replace(id, @"\r\n?|\n", "");
                // The steps run in a fixed order: READOUT, ReCreateCommands,
                // QueeryAllValues(false), and only then ACODE, which selects the shown entries. A
                // non-numeric ACODE reply throws into the catch.
                cGarrorioCom.SendCommand("READOUT", ModulID);
                cGarrorioCom.ReCreateCommands();
                cGarrorioCom.QueeryAllValues(false);
                _ActualAcode = int.Parse(cGarrorioCom.SendCommand("ACODE", ""));
                ChoseParametersAcordingtoACODE(_ActualAcode);
                DisplayOD();
                return 0;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return -1;
            }
            finally
            {
                Cursor = Cursors.Arrow;
            }
        }

        /// <summary>
        /// SaveChannelSettings runs before the dictionary is flushed and Myscope is dropped. Every
        /// parameter field is emptied, and the scope is removed from ccScope.
        /// </summary>
        public void ClearODandResetUI()
        {
            SaveChannelSettings();
            cGarrorioCom.FlushOD();
            listeCommandsAnz.Clear();
            listViewPara.ItemsSource = null;
            lblHelptext.Content = "";
            tbValue.Text = "";
            cbValue.ItemsSource = null;
            lbAinvalues.Content = "";
            sbiModule.Content = "";
            ccScope.Content = null;
            Myscope = null;
        }

        public void DisplayOD()
        {
            // Line breaks in the ID become spaces in the status bar.
            sbiModule.Content = Regex.Replace(ModuleId, @"\r\n?|\n", " ");
        }

        /// <summary>
        /// Parameters of the category: GCode bits 0..23 share a bit with acode; bits 24..31, if any, too
        /// </summary>
        public void ChoseParametersAcordingtoACODE(int acode)
        {
            listeCommandsAnz.Clear();
            foreach (LiCommands command in cGarrorioCom.ListeCommands)
            {
                // An entry is shown when its low 24 GCode bits share a bit with acode, and its top
                // byte is zero or also shares a bit. With acode 0x01000005, GCode 0x00000004 is
                // shown (4 & 5 = 4, top byte 0). GCode 0x02000001 is hidden, because 0x02000000 &
                // 0x01000005 is 0.
                if ((command.GCode & 0xFFFFFF & acode) > 0 && (((command.GCode & 0xFF000000) & acode) > 0 || (command.GCode & 0xFF000000) == 0))
                {
                    listeCommandsAnz.Add(command);
                }
            }
            // ItemsSource gets the same list instance again, which a List does not announce, so
            // the default view is refreshed to show the new contents.
            listViewPara.ItemsSource = listeCommandsAnz;
            CollectionViewSource.GetDefaultView(listeCommandsAnz).Refresh();
        }

        private void ListViewPara_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (listViewPara.SelectedItem != null) EditParameter();
        }

        private void ListViewPara_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A selection that is not a LiCommands entry, or no selection, leaves the fields as
            // they are. Only ANIO entries show text in lbAinvalues; every other type clears it.
            if (!(listViewPara.SelectedItem is LiCommands command)) return;
            lblHelptext.Content = command.Help;
            tbValue.Text = command.TextPara;
            cbValue.ItemsSource = command.Options;
            cbValue.SelectedItem = command.TextPara;
            lbAinvalues.Content = command.Type == (int)PWclass.ANIO ? command.TextPara : "";
        }

        private void InitAnimation(double width)
        {
            // The storyboard is rebuilt on each call, so the animation starts from the width the
            // grid has at that moment and runs for 300 ms. FillBehavior.Stop releases the animated
            // value when it ends, and the caller begins the storyboard on GridPara.
            DoubleAnimation widthAnimation = new DoubleAnimation(GridPara.ActualWidth, width, TimeSpan.FromMilliseconds(300)) { FillBehavior = FillBehavior.Stop };
            Storyboard.SetTargetProperty(widthAnimation, new PropertyPath(WidthProperty));
            gridParaWidthStoryboard = new Storyboard();
            gridParaWidthStoryboard.Children.Add(widthAnimation);
            GridPara.Width = width;   // kept when the animation stops
        }

        public void RefreshScopColor()
        {
            if (Myscope != null) Myscope.RefreshColor();
        }

        public void StopMainTickTimer()
        {
            MainTickTimer.Stop();
        }

        /// <summary>
        /// The tick timer runs only while the monitor or the scope is shown
        /// </summary>
        public void EnableMainTickTimer(bool enable)
        {
            // When enable is false, or in any state other than monitor or scope, the timer is
            // stopped instead.
            if (enable && (_StateofUI == GuiStates.IdMonitor || _StateofUI == GuiStates.IdScope))
            {
                isRunning = 0;
                MainTickTimer.Start();
            }
            else
            {
                StopMainTickTimer();
            }
        }

        private void MainTickTimer_Tick(object sender, EventArgs e)
        {
            // The lock makes the busy check and the set one step, so a tick that arrives while
            // work is pending returns at once instead of queueing more work.
            lock (__LockTimer)
            {
                if (isRunning > 0) return;
                isRunning = 1;
            }
            // The work is queued to the UI thread. In scope state, isRunning is left for
            // AquireAndDraw to clear. In any state that does no work here, the flag is cleared at
            // the end.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_StateofUI == GuiStates.IdScope && Myscope != null)
                {
                    _ = Myscope.AquireAndDraw();   // resets isRunning
                    return;
                }
                if (_StateofUI == GuiStates.IdMonitor && ListeProzessdatenSelected.ContainsKey(ModuleId))
                {
                    foreach (LiProzessdaten data in ListeProzessdatenSelected[ModuleId])
                    {
                        // Each selected value is read and divided by its CompFactor; for example,
                        // a reply "250" with CompFactor 10 shows 25. A reply that does not parse
                        // as an invariant float keeps the old value.
                        if (double.TryParse(cGarrorioCom.SendCommand(data.Name, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                            data.Value = value / data.CompFactor;
                    }
                    listViewMonitor.Items.Refresh();
                }
                isRunning = 0;
            }));
        }

        public void SwitchGuiState(GuiStates state)
        {
            // The timer stops first, and each state that needs it restarts it. Leaving OfflinePara
            // or OfflineScope for a different state restores the saved grid width and status
            // height, and closes the offline window unless the new state is OfflinePara.
            // _OfflinePara then stays true only if the new state is OfflinePara. Leaving the
            // terminal turns shell mode off.
            StopMainTickTimer();
            if ((_StateofUI == GuiStates.OfflinePara || _StateofUI == GuiStates.OfflineScope) && state != _StateofUI)
            {
                // leaving an offline mode
                _OfflinePara = state == GuiStates.OfflinePara;
                GridPara.Width = _WidhtOfParaGridBeforeOffline;
                StatusRow.Height = _HeightOfStatusBeforeOffline;
                if (MyOfflinewindow != null && state != GuiStates.OfflinePara) MyOfflinewindow.Close();
            }
            if (_StateofUI == GuiStates.IdTerminal) cGarrorioCom.ShellMode = false;
            _StateofUI = state;

            // Navigation and load need an open port, the offline menus need a closed one, and save
            // needs a loaded command list.
            tbNavi.Visibility = cGarrorioCom.IsOpen ? Visibility.Visible : Visibility.Collapsed;
            miLoad.IsEnabled = cGarrorioCom.IsOpen;
            miOfflinePara.IsEnabled = !cGarrorioCom.IsOpen;
            miOfflineScope.IsEnabled = !cGarrorioCom.IsOpen;
            miSave.IsEnabled = cGarrorioCom.ListeCommands.Count > 0;
            // OfflineScope collapses the center row to zero height.
            CenterRow.Height = new GridLength(state == GuiStates.OfflineScope ? 0 : 1, GridUnitType.Star);
            listViewMonitor.Visibility = state == GuiStates.IdMonitor ? Visibility.Visible : Visibility.Collapsed;
            ccScope.Visibility = state == GuiStates.IdScope || state == GuiStates.OfflineScope ? Visibility.Visible : Visibility.Collapsed;
            tbTerminal.Visibility = state == GuiStates.IdTerminal ? Visibility.Visible : Visibility.Collapsed;

            switch (state)
            {
                case GuiStates.start:
                case GuiStates.connected:
                case GuiStates.IdParam:
                case GuiStates.OnlinePara:
                case GuiStates.OfflinePara:
                    StatusRow.MinHeight = 0;
                    StatusRow.Height = new GridLength(0);
                    // Offline parameters get a 750 px grid with a 390 px help column (750 - 360).
                    // The other listed states get 320 px and hide that column.
                    GridPara.Width = state == GuiStates.OfflinePara ? 750 : 320;
                    gvParameters_GridViewColumn_3.Width = state == GuiStates.OfflinePara ? 750 - 360 : 0;
                    GridCenter.ColumnDefinitions[0].Width = GridLength.Auto;
                    break;
                case GuiStates.IdMonitor:
                    // The first monitor visit for a module copies its process data list; later
                    // visits reuse the stored copy.
                    if (!ListeProzessdatenSelected.ContainsKey(ModuleId))
                        ListeProzessdatenSelected.Add(ModuleId, new List<LiProzessdaten>(cGarrorioCom.ListeProzessData));
                    listViewMonitor.ItemsSource = ListeProzessdatenSelected[ModuleId];
                    StatusRow.Height = new GridLength(1, GridUnitType.Star);
                    EnableMainTickTimer(true);
                    break;
                case GuiStates.IdScope:
                    if (Myscope == null) Myscope = new Scope(false);
                    ccScope.Content = Myscope;
                    StatusRow.Height = new GridLength(1, GridUnitType.Star);
                    // The timebase is parsed from the scope's combobox text, and a non-numeric
                    // text throws from int.Parse. The period is set before the timer starts.
                    SetTimerIntervall(Baudrate, int.Parse(Myscope.cbTimebase.Text));
                    EnableMainTickTimer(true);
                    break;
                case GuiStates.IdTerminal:
                    StatusRow.Height = new GridLength(1, GridUnitType.Star);
                    cGarrorioCom.ShellMode = true;
                    tbTerminal.Focus();
                    break;
                case GuiStates.OfflineScope:
                    // Shows the Myscope that MenuItem_OfflineScope_Click created before switching;
                    // MaxHeight is lifted so the scope can fill the row.
                    ccScope.Content = Myscope;
                    StatusRow.MinHeight = 0;
                    StatusRow.MaxHeight = double.PositiveInfinity;
                    StatusRow.Height = new GridLength(1, GridUnitType.Star);
                    break;
            }
        }

        private void Button_parameters_Click(object sender, RoutedEventArgs e)
        {
            SwitchGuiState(GuiStates.IdParam);
        }

        private void Button_parameters_help_Click(object sender, RoutedEventArgs e)
        {
            // After SwitchGuiState has set 320 px, the grid grows to GridParaHelpWidth with an
            // animation. The help column opens to 390 px, and the first column of the center grid
            // is fixed to the same width.
            SwitchGuiState(GuiStates.IdParam);
            gvParameters_GridViewColumn_3.Width = GridParaHelpWidth - 360;
            InitAnimation(GridParaHelpWidth);
            gridParaWidthStoryboard.Begin(GridPara);
            GridCenter.ColumnDefinitions[0].Width = new GridLength(GridParaHelpWidth);
        }

        private void Button_monitor_Click(object sender, RoutedEventArgs e)
        {
            SwitchGuiState(GuiStates.IdMonitor);
        }

        private void Button_scope_Click(object sender, RoutedEventArgs e)
        {
            SwitchGuiState(GuiStates.IdScope);
        }

        private void Button_shell_Click(object sender, RoutedEventArgs e)
        {
            SwitchGuiState(GuiStates.IdTerminal);
        }

        private void GarrorioCom_ByteReceived(object sender, ByteReceivedEventArgs e)
        {
            // BeginInvoke moves the append onto the UI thread, so tbTerminal is only touched from
            // there.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                tbTerminal.AppendText(e.newByte);
                tbTerminal.ScrollToEnd();
            }));
        }

        private void TbTerminal_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text goes to the port and not into the text box, which fills only from
            // received bytes. A CR from text input is dropped here because Enter is sent by the
            // key handler.
            if (e.Text != "\r") SendToTerminal(e.Text);
            e.Handled = true;
        }

        private void TbTerminal_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Enter is caught in PreviewKeyDown and sent once as CR.
            if (e.Key != Key.Enter) return;
            SendToTerminal("\r");
            e.Handled = true;
        }

        private void SendToTerminal(string text)
        {
            try
            {
                // A send error is shown in a message box and not thrown on.
                cGarrorioCom.SendString(text);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Parameters from a file without a module: edits go through WritebackChangedParamOffline
        /// </summary>
        private void MenuItem_OfflinePara_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = LanguageDictionary.Current.Translate<string>("OfflineWindowTLDialogOpen", "Content"),
                Filter = _FileExtension.ToUpper() + " files (*." + _FileExtension.ToLower() + ")|*." + _FileExtension.ToLower()
            };
            // Cancelling the file dialog leaves every setting unchanged.
            if (openFileDialog.ShowDialog() != true) return;

            // The layout sizes and the state are saved before the switch, so leaving offline can
            // restore them. _ActualAcode gets a fixed value for offline use.
            _WidhtOfParaGridBeforeOffline = GridPara.Width;
            _HeightOfStatusBeforeOffline = mainGrid.RowDefinitions[2].Height;
            beforOnlineParaGuiStates = _StateofUI;
            _OfflinePara = true;
            _ActualAcode = 2147483519;
            // Any open offline window is closed and replaced. The new one reads the modules in the
            // file and selects the first; parameters of module 0 are read before the state
            // changes.
            if (MyOfflinewindow != null) MyOfflinewindow.Close();
            MyOfflinewindow = new offlineParaWindow(_OfflinePara) { Owner = this };
            MyOfflinewindow._FilenameAndPath = openFileDialog.FileName;
            MyOfflinewindow.Get_modules_in_file(openFileDialog.FileName);
            MyOfflinewindow.cbModules.SelectedIndex = 0;
            ReadParametersFromFile(openFileDialog.FileName, 0);
            SwitchGuiState(GuiStates.OfflinePara);
            MyOfflinewindow.Show();
        }

        /// <summary>
        /// The scope without a module: curves from its CSV file
        /// </summary>
        private void MenuItem_OfflineScope_Click(object sender, RoutedEventArgs e)
        {
            // The sizes are saved as for offline parameters. ClearODandResetUI drops any earlier
            // scope, then a new Scope(true) is created and placed in ccScope by the state switch.
            // ReadExcelData runs after that.
            _WidhtOfParaGridBeforeOffline = GridPara.Width;
            _HeightOfStatusBeforeOffline = mainGrid.RowDefinitions[2].Height;
            beforOnlineParaGuiStates = _StateofUI;
            ClearODandResetUI();
            Myscope = new Scope(true);
            SwitchGuiState(GuiStates.OfflineScope);
            Myscope.ReadExcelData();
        }
        #endregion
    }
}
