/*
 * Writes an edited parameter value from the parameter list view, either to the connected device
 * or, offline, only into the in-memory command lists, and loads a saved parameter file into the
 * device. Both write paths find the selected row's command in listeCommandsAnz and in
 * cGarrorioCom.ListeCommands by name, update TextPara, NumPara or AinPara, set UnsavedChange,
 * store the command back into both lists and refresh the list view. The online path sends the
 * value, reads it back, re-reads ACODE and then rebuilds or re-identifies according to the
 * command's write rules. Loading from PC asks for the password if one is configured, opens a file,
 * reads the MODE value from the chosen module, and then either switches to the offline parameter
 * GUI or downloads the file and re-runs the ID button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Xml;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Multimedia;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using Tomers.WPF.Localization;
using C1.WPF.Chart;
using Microsoft.Win32;
using System.ComponentModel;
using System.Globalization;

namespace WPC40
{
    /// <summary> 
    /// Interaction logic for MainWindow.xaml 
    /// </summary> 
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Sends newvalue for the selected parameter to the device and redisplays the value the
        /// device reports back. The write class of the row picks the branch (number, combobox,
        /// analog I/O, polynomial curve), and more than one branch can run if the classes share a
        /// value. The main tick timer is re-enabled at the end, and also in the catch block, so a
        /// failed write does not leave polling stopped.
        /// </summary>
        private void WritebackChangedParam(string newvalue)
        {
            try
            {
                // Write class read from the selected row; it is compared against the PWclass
                // values below.
                byte ParaWriteable;
                // Bit field of the row; only its lowest two bits are used, to choose how the list
                // is refreshed after the write.
                int WriteRules;
                string item = "";

                int ListenCommandsAnzIndex;
                int CwComListIndex;


                // Set when the device rejects the value; it keeps UnsavedChange from being set
                // further down.
                bool fehler = false;

                // The selected row is read through reflection by property position: the third
                // property is the command name, the ninth the write rules and the second the write
                // class.
                Type myType = this.listViewPara.SelectedItem.GetType();
                PropertyInfo[] myPropInfo = myType.GetProperties();
                string comandName = myPropInfo[2].GetValue(listViewPara.SelectedItem).ToString();
                WriteRules = (int)myPropInfo[8].GetValue(listViewPara.SelectedItem);

                // The displayed command is found by name. The same name is then looked up in the
                // full command list, so the updated object can be stored back into both lists at
                // the end.
                LiCommands actCommandInlisteCommandsAnz = listeCommandsAnz.FirstOrDefault(Command => Command.Name == comandName);

                string SentName;
                // Commands with VType 25 that are not comboboxes are addressed with an " F"
                // suffix, so a command named X is written as "X F 12.5" and read back as "X F".
                if (actCommandInlisteCommandsAnz.VType == 25 && actCommandInlisteCommandsAnz.Type != (int)PWclass.Combobox) SentName = comandName + " F";
                else SentName = comandName;



                // get LiCommand position in selected command list
                ListenCommandsAnzIndex = listeCommandsAnz.IndexOf(actCommandInlisteCommandsAnz);

                // get LiCommand position in alle commands list
                LiCommands actCommandInlisteCommands = cGarrorioCom.ListeCommands.FirstOrDefault(Command => Command.Name == comandName);
                // Index in the full device command list; it is used later to store the command
                // back and, for curve parameters, to get its points.
                CwComListIndex = cGarrorioCom.ListeCommands.IndexOf(actCommandInlisteCommands);

                // The write class is stored as text on the row, so it is parsed back to a byte
                // before it is compared with the PWclass values.
                ParaWriteable = byte.Parse(myPropInfo[1].GetValue(this.listViewPara.SelectedItem, null).ToString());
                // Number parameters are checked against the command's Min and Max before anything
                // is sent. Under a comma culture, dots in the input are first turned into commas,
                // so "1.5" parses as 1.5. A value out of range shows a message and puts the old
                // TextPara back into the textbox.
                if (ParaWriteable == (byte)PWclass.Number)
                {
                    // check value in Range
                    if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == "." && actCommandInlisteCommandsAnz.Min > double.Parse(newvalue))
                    {
                        _Message = LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                        _Title = LanguageDictionary.Current.Translate<string>("MsgMsgValueSmall", "Title");
                        MessageBox.Show(_Message.Replace(@"\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                        this.tbValue.Text = actCommandInlisteCommandsAnz.TextPara.Trim();
                    }
                    else if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," && actCommandInlisteCommandsAnz.Min > double.Parse(newvalue.Replace(".", ",")))
                    {
                        _Message = LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                        _Title = LanguageDictionary.Current.Translate<string>("MsgMsgValueSmall", "Title");
                        MessageBox.Show(_Message.Replace(@"\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                        this.tbValue.Text = actCommandInlisteCommandsAnz.TextPara.Trim();
                    }
                    else if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == "." && actCommandInlisteCommandsAnz.Max < double.Parse(newvalue))
                    {
                        _Message = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                        _Title = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Title");
                        MessageBox.Show(_Message.Replace(@"\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                        this.tbValue.Text = actCommandInlisteCommandsAnz.TextPara.Trim();
                    }
                    else if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == "," && actCommandInlisteCommandsAnz.Max < double.Parse(newvalue.Replace(".", ",")))
                    {
                        _Message = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                        _Title = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Title");
                        MessageBox.Show(_Message.Replace(@"\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                        this.tbValue.Text = actCommandInlisteCommandsAnz.TextPara.Trim();
                    }
                    else
                    {
                        // The value is always sent with a dot as separator, so "12,5" goes out as
                        // "12.5". The parameter is then read back, and the display shows the
                        // device's value rather than the typed one, even when the write failed.
                        string antw = cGarrorioCom.SendCommand(SentName + " " + newvalue.Replace(",", "."), "");
                        item = cGarrorioCom.SendCommand(SentName, "").Trim();
                        // Both the error and success cases format the read-back value the same
                        // way; only the error case additionally shows a message below.
                        if (antw.Contains("error"))
                        {
                            // For other value types the reply is parsed invariantly and printed in
                            // the current culture with the separator forced to match, so a reply
                            // of "2.5" shows as "2,5" under a comma culture.
                            if(actCommandInlisteCommandsAnz.VType != 25)
                            {
                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") actCommandInlisteCommandsAnz.TextPara = float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(",", ".");
                                else actCommandInlisteCommandsAnz.TextPara = float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(".", ",");
                                if (actCommandInlisteCommandsAnz.TextPara == "0")
                                {
                                    if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") actCommandInlisteCommandsAnz.TextPara = "0";
                                    else actCommandInlisteCommandsAnz.TextPara = "0";
                                }

                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") actCommandInlisteCommandsAnz.NumPara = Convert.ToDouble(item);
                                else actCommandInlisteCommandsAnz.NumPara = Convert.ToDouble(item.Replace(".", ","));

                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") this.tbValue.Text = float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(",", ".");
                                else this.tbValue.Text = float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(".", ",");
                                if (actCommandInlisteCommandsAnz.VType == 25 && actCommandInlisteCommandsAnz.Type != (int)PWclass.Combobox && this.tbValue.Text == "0")
                                {
                                    if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") this.tbValue.Text = "0";
                                    else this.tbValue.Text = "0";
                                }


                            }
                            else if (actCommandInlisteCommandsAnz.VType == 25 && actCommandInlisteCommandsAnz.Type != (int)PWclass.Combobox)
                            {
                                // For VType 25, a whole-number reply is given one decimal place,
                                // so "5" becomes "5.0" or "5,0". Replies containing an exponent or
                                // a separator keep their default float formatting.
                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") actCommandInlisteCommandsAnz.TextPara = (item.Contains("E") || item.Contains("e") || item.Contains(".") || item.Contains(",")) ? float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(",", ".") : float.Parse(item, CultureInfo.InvariantCulture).ToString("0.0").Replace(",", ".");
                                else actCommandInlisteCommandsAnz.TextPara = (item.Contains("E") || item.Contains("e") || item.Contains(".") || item.Contains(",")) ? float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(".", ",") : float.Parse(item, CultureInfo.InvariantCulture).ToString("0.0").Replace(".", ",");
                                // A zero reply is shown as "0.0" or "0,0" to match the one-decimal
                                // format of this type.
                                if (actCommandInlisteCommandsAnz.TextPara == "0")
                                {
                                    if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") actCommandInlisteCommandsAnz.TextPara = "0.0";
                                    else actCommandInlisteCommandsAnz.TextPara = "0,0";
                                }

                                // NumPara is converted with the current culture, so under a comma
                                // culture the reply's dot is swapped for a comma first.
                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") actCommandInlisteCommandsAnz.NumPara = Convert.ToDouble(item);
                                else actCommandInlisteCommandsAnz.NumPara = Convert.ToDouble(item.Replace(".", ","));

                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") this.tbValue.Text = (item.Contains("E") || item.Contains("e") || item.Contains(".") || item.Contains(",")) ? float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(",", ".") : float.Parse(item, CultureInfo.InvariantCulture).ToString("0.0").Replace(",", ".");
                                else this.tbValue.Text = (item.Contains("E") || item.Contains("e") || item.Contains(".") || item.Contains(",")) ? float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(".", ",") : float.Parse(item, CultureInfo.InvariantCulture).ToString("0.0").Replace(".", ",");
                                if (actCommandInlisteCommandsAnz.VType == 25 && actCommandInlisteCommandsAnz.Type != (int)PWclass.Combobox && this.tbValue.Text == "0")
                                {
                                    if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") this.tbValue.Text = "0.0";
                                    else this.tbValue.Text = "0,0";
                                }

                            }
                        }
                        else
                        {
                            // Success path; it formats the read-back value exactly as the error
                            // path above does.
                            if (actCommandInlisteCommandsAnz.VType != 25)
                            {
                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") actCommandInlisteCommandsAnz.TextPara = float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(",", ".");
                                else actCommandInlisteCommandsAnz.TextPara = float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(".", ",");
                                if (actCommandInlisteCommandsAnz.TextPara == "0")
                                {
                                    if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") actCommandInlisteCommandsAnz.TextPara = "0";
                                    else actCommandInlisteCommandsAnz.TextPara = "0";
                                }

                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") actCommandInlisteCommandsAnz.NumPara = Convert.ToDouble(item);
                                else actCommandInlisteCommandsAnz.NumPara = Convert.ToDouble(item.Replace(".", ","));

                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") this.tbValue.Text = float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(",", ".");
                                else this.tbValue.Text = float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(".", ",");
                            }
                            else if (actCommandInlisteCommandsAnz.VType == 25 && actCommandInlisteCommandsAnz.Type != (int)PWclass.Combobox)
                            {
                                // Same one-decimal formatting for VType 25 as in the error path,
                                // for example "3" becomes "3.0".
                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") actCommandInlisteCommandsAnz.TextPara = (item.Contains("E") || item.Contains("e") || item.Contains(".") || item.Contains(",")) ? float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(",", ".") : float.Parse(item, CultureInfo.InvariantCulture).ToString("0.0").Replace(",", ".");
                                else actCommandInlisteCommandsAnz.TextPara = (item.Contains("E") || item.Contains("e") || item.Contains(".") || item.Contains(",")) ? float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(".", ",") : float.Parse(item, CultureInfo.InvariantCulture).ToString("0.0").Replace(".", ",");
                                if (actCommandInlisteCommandsAnz.TextPara == "0")
                                {
                                    if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                        actCommandInlisteCommandsAnz.TextPara = "0.0";
                                    else actCommandInlisteCommandsAnz.TextPara = "0,0";
                                }

                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    actCommandInlisteCommandsAnz.NumPara = Convert.ToDouble(item);
                                else actCommandInlisteCommandsAnz.NumPara = Convert.ToDouble(item.Replace(".", ","));

                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    this.tbValue.Text = (item.Contains("E") || item.Contains("e") || item.Contains(".") || item.Contains(",")) ? float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(",", ".") : float.Parse(item, CultureInfo.InvariantCulture).ToString("0.0").Replace(",", ".");
                                else this.tbValue.Text = (item.Contains("E") || item.Contains("e") || item.Contains(".") || item.Contains(",")) ? float.Parse(item, CultureInfo.InvariantCulture).ToString().Replace(".", ",") : float.Parse(item, CultureInfo.InvariantCulture).ToString("0.0").Replace(".", ",");
                                // Pads a plain "0" in the textbox to the one-decimal form of the
                                // current separator.
                                if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") { if(this.tbValue.Text == "0") this.tbValue.Text = "0.0"; }
                                else { if (this.tbValue.Text == "0") this.tbValue.Text = "0,0"; }
                            }
                        }
                        if (antw.Contains("error"))
                        {
                            // The device's error reply is split into lines and only its second
                            // line is shown. For example, "error\r\nValue too high" displays
                            // "Value too high".
                            MessageBox.Show(antw.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)[1].Replace(@"\n", "\n"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                            fehler = true;
                            // EditParameter runs after an error. If the command was already marked
                            // unsaved, fehler is cleared again, so a rejected write leaves
                            // UnsavedChange as it was before.
                            EditParameter();
                            if (actCommandInlisteCommandsAnz.UnsavedChange) fehler = false;
                        }

                    }

                }

                // Combobox writes stop the tick timer first; it is re-enabled only at the end of
                // the method or in the catch block.
                if (ParaWriteable == (byte)PWclass.Combobox)
                {
                    StopMainTickTimer();
                    // Changing FUNCTION drops the process-data selection for the current module,
                    // matched case-insensitively, and triggers the ID button before the new value
                    // is sent.
                    if(comandName == "FUNCTION")
                    {
                        StopMainTickTimer();
                        if (ListeProzessdatenSelected.Any(r => r.Key.ToLower() == ModuleId.ToLower()))
                        {
                            String processId = ListeProzessdatenSelected.Where(r => r.Key.ToLower() == ModuleId.ToLower()).FirstOrDefault().Key;
                            ListeProzessdatenSelected.Remove(processId);
                        }
                        
                        button_id.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

                    }
                    // The selection is sent unchanged and read back, and the read-back text
                    // becomes both TextPara and the combobox selection.
                    cGarrorioCom.SendCommand(comandName + " " + newvalue, "");
                    item = cGarrorioCom.SendCommand(comandName, "").Trim();
                    actCommandInlisteCommandsAnz.TextPara = item;

                    cbValue.SelectedItem = item;



                }
                // Analog I/O parameters are sent, then read back as whitespace-separated fields.
                if (ParaWriteable == (byte)PWclass.ANIO)
                {
                    cGarrorioCom.SendCommand(comandName + " " + newvalue, "");
                    item = cGarrorioCom.SendCommand(comandName, "");

                    // An empty reply skips parsing, and the label is simply cleared.
                    if (item != "")
                    {
                        // Runs of whitespace collapse to single spaces before the split. For
                        // example, "10  -5\t300 A" becomes "10 -5 300 A", giving AinPara 10, -5,
                        // 300 and AinMode "A".
                        item = Regex.Replace(item, @"\s+", " ");
                        string[] values = item.Split(stringSeparators_space, StringSplitOptions.None);
                        int decValue;
                        if (int.TryParse(values[0], out decValue))
                        {
                            // Each numeric field is kept only if it parses as an int, and is then
                            // narrowed to short; a field that fails to parse leaves the previous
                            // AinPara entry unchanged.
                            actCommandInlisteCommandsAnz.AinPara[0] = (short)decValue;
                        }

                        if (int.TryParse(values[1], out decValue))
                        {
                            actCommandInlisteCommandsAnz.AinPara[1] = (short)decValue;
                        }
                        if (int.TryParse(values[2], out decValue))
                        {
                            actCommandInlisteCommandsAnz.AinPara[2] = (short)decValue;
                        }
                        // The fourth field is taken as the mode text without any check.
                        actCommandInlisteCommandsAnz.AinMode = values[3];
                    }
                    lbAinvalues.Content = item;

                }
                // For curve parameters, every point of the command in the full list is sent as
                // "name x y".
                if (ParaWriteable == (byte)PWclass.PolyKennlinie)
                {
                    foreach (LiPoints point in cGarrorioCom.ListeCommands[CwComListIndex].Points)
                    {
                        cGarrorioCom.SendCommand(point.Name + " " + point.Xpoint + " " + point.Ypoint, "");
                    }
                }


                // Without a device error the command is flagged as changed but not yet saved.
                if (!fehler) actCommandInlisteCommandsAnz.UnsavedChange = true;

                // The modified command is written back by index into both the displayed list and
                // the device list.
                listeCommandsAnz[ListenCommandsAnzIndex] = actCommandInlisteCommandsAnz;

                cGarrorioCom.ListeCommands[CwComListIndex] = actCommandInlisteCommandsAnz;
                // Snapshot of the device list taken before the refresh, so UnsavedChange flags can
                // be restored after DoID in write-rule case 3.
                List<LiCommands> temp = new List<LiCommands>(cGarrorioCom.ListeCommands);
                // ACODE is re-read after every write because it decides which parameters are
                // shown. A non-numeric reply throws and ends in the catch block.
                _ActualAcode = int.Parse(cGarrorioCom.SendCommand("ACODE", ""));


                // Write rules are masked to two bits. For example, rules 6 give 6 & 3 = 2, which
                // re-queries all values and rebuilds the displayed list, while 0 skips any
                // rebuild.
                if ((WriteRules & 3) == 1)
                {
                    // to refresh you have to change the order
                    ChoseParametersAcordingtoACODE(_ActualAcode);
                }
                else if ((WriteRules & 3) == 2)
                {
                    // read all values and sort them in newly
                    cGarrorioCom.QueeryAllValues(true);
                    // The displayed list is emptied before ChoseParametersAcordingtoACODE refills
                    // it from the re-queried values.
                    listeCommandsAnz.Clear();
                    ChoseParametersAcordingtoACODE(_ActualAcode);
                }
                else if ((WriteRules & 3) == 3)
                {
                    // After DoID, flags are copied back by position from the snapshot, which
                    // assumes that DoID keeps the command order.
                    DoID();
                    int i = 0;
                    foreach (LiCommands item1 in temp)
                    {
                        if (item1.UnsavedChange)
                        {
                            cGarrorioCom.ListeCommands[i].UnsavedChange = true;
                        }
                        i++;
                    }


                }
                // Refreshing the default view makes bound rows re-read the changed objects, since
                // they were replaced in place.
                ICollectionView view = CollectionViewSource.GetDefaultView(listeCommandsAnz);
                view.Refresh();

                // Resumes polling for every write class, including number writes that never
                // stopped the timer.
                EnableMainTickTimer(true);

            }
            catch (Exception e)
            {
                // Exceptions whose message contains this fragment are not shown. Every other
                // exception is shown, and the timer is restarted in both cases.
                if (!e.Message.Contains("Eingabezeichenfolge")) MessageBox.Show(e.Message.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                EnableMainTickTimer(true);
            }

        }
        /// <summary>
        /// Offline variant of the write: it validates the value and updates only the in-memory
        /// command lists, without contacting the device, read-back or ACODE refresh. Every path
        /// that does not throw marks the command as unsaved.
        /// </summary>
        private void WritebackChangedParamOffline(string newvalue)
        {
            try
            {
                byte ParaWriteable;
                int WriteRules;

                int ListenCommandsAnzIndex;
                int CwComListIndex;


                // As in the online write, name and write rules come from the row's third and ninth
                // properties through reflection.
                Type myType = this.listViewPara.SelectedItem.GetType();
                PropertyInfo[] myPropInfo = myType.GetProperties();

                string comandName = myPropInfo[2].GetValue(listViewPara.SelectedItem).ToString();
                WriteRules = (int)myPropInfo[8].GetValue(listViewPara.SelectedItem);

                LiCommands actCommandInlisteCommandsAnz = listeCommandsAnz.FirstOrDefault(Command => Command.Name == comandName);




                // get LiCommand position in selected command list
                ListenCommandsAnzIndex = listeCommandsAnz.IndexOf(actCommandInlisteCommandsAnz);

                // get LiCommand position in alle commands list
                LiCommands actCommandInlisteCommands = cGarrorioCom.ListeCommands.FirstOrDefault(Command => Command.Name == comandName);
                CwComListIndex = cGarrorioCom.ListeCommands.IndexOf(actCommandInlisteCommands);

                ParaWriteable = byte.Parse(myPropInfo[1].GetValue(this.listViewPara.SelectedItem, null).ToString());
                // The range check is culture-independent: commas become dots and the text is
                // parsed invariantly, so "1,5" and "1.5" both compare as 1.5 against Min and Max.
                if (ParaWriteable == (byte)PWclass.Number)
                {
                    // check value in Range
                    if (actCommandInlisteCommandsAnz.Min > double.Parse(newvalue.Replace(",", "."), CultureInfo.InvariantCulture))
                    {
                        _Message = LanguageDictionary.Current.Translate<string>("MsgValueSmall", "Message");
                        _Title = LanguageDictionary.Current.Translate<string>("MsgMsgValueSmall", "Title");
                        MessageBox.Show(_Message.Replace(@"\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                        this.tbValue.Text = actCommandInlisteCommandsAnz.TextPara.Trim();

                    }
                    else if (actCommandInlisteCommandsAnz.Max < double.Parse(newvalue.Replace(",", "."), CultureInfo.InvariantCulture))
                    {
                        _Message = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Message");
                        _Title = LanguageDictionary.Current.Translate<string>("MsgValueBig", "Title");
                        MessageBox.Show(_Message.Replace(@"\n", "\n"), _Title, MessageBoxButton.OK, MessageBoxImage.Hand);
                        this.tbValue.Text = actCommandInlisteCommandsAnz.TextPara.Trim();
                    }
                    else
                    {
                        // The accepted text is stored exactly as typed; only NumPara is converted,
                        // using the current culture.
                        string item = newvalue;
                        actCommandInlisteCommandsAnz.TextPara = item;
                        if (System.Threading.Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".") actCommandInlisteCommandsAnz.NumPara = Convert.ToDouble(item);
                        else actCommandInlisteCommandsAnz.NumPara = Convert.ToDouble(item.Replace(".", ","));
                        this.tbValue.Text = item;
                    }

                }


                // Combobox values are stored and selected directly without being checked against
                // the options.
                if (ParaWriteable == (byte)PWclass.Combobox)
                {
                    string item = newvalue;
                    actCommandInlisteCommandsAnz.TextPara = item;
                    cbValue.SelectedItem = item;
                }
                // Parses the typed analog I/O text the same way the online path parses the device
                // reply: the first three fields go to AinPara and the fourth to AinMode.
                if (ParaWriteable == (byte)PWclass.ANIO)
                {
                    string item = newvalue;
                    if (item != "")
                    {
                        item = Regex.Replace(item, @"\s+", " ");
                        string[] values = item.Split(stringSeparators_space, StringSplitOptions.None);
                        int decValue;
                        if (int.TryParse(values[0], out decValue))
                        {
                            actCommandInlisteCommandsAnz.AinPara[0] = (short)decValue;
                        }

                        if (int.TryParse(values[1], out decValue))
                        {
                            actCommandInlisteCommandsAnz.AinPara[1] = (short)decValue;
                        }
                        if (int.TryParse(values[2], out decValue))
                        {
                            actCommandInlisteCommandsAnz.AinPara[2] = (short)decValue;
                        }
                        actCommandInlisteCommandsAnz.AinMode = values[3];
                    }
                    lbAinvalues.Content = item;

                }
                // Curve points are not sent offline; the loop body is empty.
                if (ParaWriteable == (byte)PWclass.PolyKennlinie)
                {
                    foreach (LiPoints point in cGarrorioCom.ListeCommands[CwComListIndex].Points)
                    {
                    }
                }
                // Unlike the online path, the unsaved flag is set unconditionally because nothing
                // can reject the value.
                actCommandInlisteCommandsAnz.UnsavedChange = true;
                listeCommandsAnz[ListenCommandsAnzIndex] = actCommandInlisteCommandsAnz;

                // No WriteRules-based rebuild follows offline, so the displayed list keeps its
                // current set of parameters.
                cGarrorioCom.ListeCommands[CwComListIndex] = actCommandInlisteCommandsAnz;


                // Forces the bound list view to redraw the replaced row.
                ICollectionView view = CollectionViewSource.GetDefaultView(listeCommandsAnz);
                view.Refresh();

            }
            catch (Exception e)
            {
                // Same message filter as the online write; there is no timer to restart here.
                if (!e.Message.Contains("Eingabezeichenfolge")) MessageBox.Show(e.Message.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }

        }


        /// <summary>
        /// Loads module number nodeNr from the file into the command lists and shows it. After a UI
        /// reset, ReadOffline returns the module ID, which becomes ModuleId before the object
        /// dictionary is displayed and the parameters are chosen by the current _ActualAcode. If a
        /// port is open, the device's own ID is also shown in the offline window for comparison.
        /// </summary>
        public void ReadParametersFromFile(string file, int nodeNr)
        {
            MyOfflinewindow.Filename = Path.GetFileName(file);

            ClearODandResetUI();

            string ID = cGarrorioCom.ReadOffline(file, nodeNr);
            ModuleId = ID;
            DisplayOD();
            listViewPara.ItemsSource = listeCommandsAnz;
            ChoseParametersAcordingtoACODE(_ActualAcode);
            // Only the text before the first "(" is kept, so an ID like "ABC(2)" is shown as
            // "ABC".
            if (_OfflinePara) MyOfflinewindow.Id = Regex.Match(ID, @"[^\(]*").Value;

            if (cGarrorioCom.IsOpen)
            {
                // The online ID is skipped when the reply is the error marker or contains the
                // loader text. Otherwise its line breaks are removed before it is shown.
                string onlineID = cGarrorioCom.SendCommand("ID", "");
                if (onlineID != "ERROR!!" && !onlineID.Contains("GARRORIO. Loader"))
                {
                    MyOfflinewindow.OnlineId = Regex.Replace(onlineID, @"\r\n?|\n", ""); ;
                }
            }
        }
        /// <summary>
        /// Brushes count as equal when both color and opacity match; the same color at a different
        /// opacity is unequal.
        /// </summary>
        private bool ColorEquals(SolidColorBrush x, SolidColorBrush y)
        {
            return x.Color == y.Color && x.Opacity == y.Opacity;
        }

        /// <summary>
        /// Handles loading a parameter file from the PC into the connected device. _OfflinePara is
        /// cleared first, so the file is downloaded rather than only opened for offline editing.
        /// Cancelling the password prompt or the file dialog returns without loading.
        /// </summary>
        private void Button_load_PC_Click(object sender, RoutedEventArgs e)
        {
            _OfflinePara = false;
            string password = string.Empty;
            // The password is asked for only once per session: after a match, _PasswordEntered
            // stays true. An empty or cancelled entry aborts, and a hash mismatch shows a message
            // and aborts.
            if (_PasswordConfigured && !_PasswordEntered)
            {
                AllowRemember = true;
                password = WindowPassword.EnsureExecute();

                if (password != null && password != string.Empty)
                {
                    password = hash(password);

                    if (password != _PasswordHash)
                    {
                        MessageBox.Show(LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                        return;
                    }
                    AllowRemember = false;
                    _PasswordEntered = true;
                }
                else return;
            }

            // The current grid width and status-row height are saved so they can be restored when
            // the offline view is left; the grid is then widened to 750.
            _WidhtOfParaGridBeforeOffline = GridPara.Width;
            _HeightOfStatusBeforeOffline = mainGrid.RowDefinitions[2].Height;
            GridPara.Width = 750;

            beforOnlineParaGuiStates = _StateofUI;
            MyOfflinewindow = new offlineParaWindow(_OfflinePara);
            // ACODE is set to this fixed value before the file's parameters are chosen in
            // ReadParametersFromFile.
            _ActualAcode = 2147483519;
            MyOfflinewindow.Id = ModuleId;

            // The filter is built from _FileExtension; for example, an extension "abc" gives "ABC
            // files (*.abc)|*.abc".
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Title = LanguageDictionary.Current.Translate<string>("OfflineWindowTLDialogOpen", "Content"),
                Filter = _FileExtension.ToUpper() + " files (*." + _FileExtension.ToLower() + ")|*." + _FileExtension.ToLower(),

            };

            openFileDialog.RestoreDirectory = true;
            if (!String.IsNullOrEmpty(InitialDirectory))
            {
                openFileDialog.InitialDirectory = InitialDirectory;
            }

            if (openFileDialog.ShowDialog() == true)
            {
                InitialDirectory = "";
                MyOfflinewindow.tbNotes.Clear();
                MyOfflinewindow._FilenameAndPath = openFileDialog.FileName;
                MyOfflinewindow.Get_modules_in_file(MyOfflinewindow._FilenameAndPath);
                MyOfflinewindow.Filename = Path.GetFileName(MyOfflinewindow._FilenameAndPath);
                // The first module in the file is always chosen. If the module list is empty,
                // SelectedIndex stays -1 and is clamped to 0 below.
                MyOfflinewindow.cbModules.SelectedIndex = 0;
                int i = MyOfflinewindow.cbModules.SelectedIndex;

                if (i < 0)
                {
                    i = 0;
                }
                // The option list of the MODE command is read from its sixteenth property through
                // reflection.
                Type myType = cGarrorioCom.ListeCommands.Where(x => x.Name == "MODE").ToList().First().GetType();
                PropertyInfo[] myPropInfo = myType.GetProperties();
                string[] modeOptions = (string[])myPropInfo[15].GetValue(cGarrorioCom.ListeCommands.Where(x => x.Name == "MODE").ToList().First(), null);

                // The first of "ALL" or "EXP", in option order, is written so that all parameters
                // become accessible before the file is loaded; all values are then re-queried.
                List<string> fullAccessModes = modeOptions.Where<string>(x => x.Equals("ALL") || x.Equals("EXP")).ToList();
                string fullAccessMode = string.Empty;
                if (fullAccessModes != null && fullAccessModes.Count > 0) fullAccessMode = fullAccessModes.First();

                if (fullAccessMode != "")
                {
                    WritebackChangedParamWhileConnect(fullAccessMode, cGarrorioCom.ListeCommands.Where(x => x.Name == "MODE").ToList().First());
                    cGarrorioCom.QueeryAllValues(true);
                }

                readedModeFromFile = string.Empty;
                XmlDocument xmlDoc = new XmlDocument();
                // With no resolver, XmlDocument does not fetch external DTDs or entities while
                // loading the file.
                xmlDoc.XmlResolver = null;

                xmlDoc.Load(openFileDialog.FileName);

                // A module node is expected to hold, in this order, its commands, process data,
                // status info, remote and RC I/O nodes; a missing sibling makes the later lookups
                // null.
                XmlNode Modul = xmlDoc.DocumentElement.ChildNodes[i];
                XmlNode CommandsNode = Modul.FirstChild;
                XmlNode ProzessDataNode = CommandsNode.NextSibling;
                XmlNode StatusInfoNode = ProzessDataNode.NextSibling;
                XmlNode RemoteNode = StatusInfoNode.NextSibling;
                XmlNode RCioNode = RemoteNode.NextSibling;

                string modulTyp = "";

                if (Modul != null)
                {
                    modulTyp = Modul.Attributes["ID"].Value;

                    //remove Node type of WaveGen with more than one node type and asks for one 
                    if (modulTyp.Reverse().FirstOrDefault() == ')')
                    {
                        int cut = modulTyp.LastIndexOf("(");
                        modulTyp = modulTyp.Substring(0, cut);
                    }
                }



                // Searches the module's commands for MODE and keeps the Txt attribute of its first
                // child; the loop stops at the first match.
                foreach (XmlNode item in CommandsNode.ChildNodes)
                {
                    if (item.Attributes.Count > 0)
                    {
                        if (item.Attributes["Name"]?.InnerText == "MODE")
                        {
                            readedModeFromFile = item.FirstChild.Attributes["Txt"]?.InnerText;
                            break;
                        }
                    }
                }

                // Index i is used both for the XML module node and for the offline read, so both
                // refer to the same module.
                ReadParametersFromFile(openFileDialog.FileName, i);

                MyOfflinewindow._enableBurnLocal = true;

                switchCategoryNeeded = true;
                MyOfflinewindow.tbfailure.Text = "";
                // In offline-edit mode the GUI switches to the offline parameter state; otherwise
                // the file is downloaded to the device.
                if (_OfflinePara)
                {
                    AppWindow.SwitchGuiState(GuiStates.OfflinePara);
                    MyOfflinewindow.Close();
                }
                else
                {
                    // The tick timer's running state is saved and the timer stopped before the
                    // download, then restored afterwards.
                    Boolean isEnabled = MainTickTimer.IsRunning;
                    MainTickTimer.Stop();
                    int factor = 0;
                    // Waits while isRunning is above 1, checking every 10 ms. After about 1 second
                    // (101 checks) it forces isRunning to 0 and stops waiting.
                    while (isRunning>1)
                    {
                        factor += 10;
                        Thread.Sleep(10);
                        if (factor > 1000)
                        {
                            isRunning = 0;
                            break;
                        }
                    }
                    if (isRunning == 1) isRunning = 0;

                    // The download is started by raising the offline window's download button
                    // Click event. The ID button follows so that the device is identified again
                    // after the download.
                    MyOfflinewindow.button_download.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    button_id.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    MyOfflinewindow.Close();
                    // The timer is restarted only if it had been running, with isRunning reset so
                    // the first tick is not treated as still busy.
                    if (isEnabled)
                    {
                        isRunning = 0;
                        MainTickTimer.Start();
                    }

                }
            }
            else MyOfflinewindow.Close();

        }
    }
}
