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
using C1.WPF.Documents;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using C1.WPF;
using System.Windows.Data;

namespace WPC40
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window

    {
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
        

        private void EditParameter()
        {
            byte CommandType;
            string ValueSel;

            WindowInputCC myWindowCC = null;

            string[] stringSeparators_space = new string[] { " ", "  " };

            try
            {
                Type selType = listViewPara.SelectedItem.GetType();

                PropertyInfo[] selProperties = selType.GetProperties();
                ValueSel = selProperties[2].GetValue(listViewPara.SelectedItem, null).ToString();

                if (selProperties[2].GetValue(listViewPara.SelectedItem, null).ToString() == "LG" || selProperties[2].GetValue(listViewPara.SelectedItem, null).ToString() == "MODE")
                {

                }
                else
                {
                    string strPass = string.Empty;

                    if (p3 && !labT)
                    {
                        AllowRemember = true;
                        strPass = WindowPassword.EnsureExecute();
                        AllowRemember = false;
                        if (strPass != null && strPass != string.Empty)
                        {
                            strPass = hash(strPass);
                            if (strPass != lab)
                            {
                                MessageBox.Show(Tomers.WPF.Localization.LanguageDictionary.Current.Translate<string>("PassWordFailed", "Content"), "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                                return;
                            }
                            AllowRemember = false;
                            labT = true;
                        }
                        else return;
                    }
                }

                lblHelptext.Content = selProperties[4].GetValue(listViewPara.SelectedItem, null).ToString();

                CommandType = byte.Parse(selProperties[1].GetValue(listViewPara.SelectedItem, null).ToString());                           

                LiCommands selEntry = listViewPara.Items[listViewPara.SelectedIndex] as LiCommands;

                if (CommandType == 2 || CommandType == 1)  // for text and num
                {
                    WindowInputTextNum myWindowTN = new WindowInputTextNum((LiCommands)listViewPara.SelectedItem)                    
                    {
                        Owner = this                        
                    };
                    var result = myWindowTN.ShowDialog();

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

                if (CommandType == 7)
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

                if (CommandType == 6)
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
                if (listItem != null)
                {
                    listItem.Focus();
                }

            }
            catch (Exception)
            {
                Cursor = System.Windows.Input.Cursors.Arrow;
            }
            Cursor = System.Windows.Input.Cursors.Arrow;
        }


        internal void refreshParamList(string comandName)        //for getting values via selected Param 
        {
            byte CommandType;
            int gCode;

            string myValue;
            int index, index2;

            string v = comandName;      //for value
            comandName = comandName.Split(' ')[0];

            LiCommands myCommand = listeCommandsAnz.FirstOrDefault(Command => Command.Name == comandName);           
            index = listeCommandsAnz.IndexOf(myCommand);  //at listeCommandsAnz
            LiCommands backupCommand = cGarrorioCom.ListeCommands.FirstOrDefault(Command => Command.Name == comandName);

            if (backupCommand == null) return;

            index2 = cGarrorioCom.ListeCommands.IndexOf(backupCommand);

            gCode = backupCommand.GCode;
            CommandType = byte.Parse(backupCommand.Type.ToString());

            if (CommandType == 2)  // for text and num
            {
                myValue = cGarrorioCom.SendCommand(v, "").Trim();
                if (v.Contains(" ") && v.Split(' ')[1] == "F") backupCommand.TextPara = float.Parse(myValue, CultureInfo.InvariantCulture).ToString();
                else backupCommand.TextPara = myValue;

                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                    backupCommand.NumPara = Convert.ToDouble(myValue);   
                else
                    backupCommand.NumPara = Convert.ToDouble(myValue.Replace(".", ","));   

                backupCommand.UnsavedChange = true;                
                if (myCommand != null) { listViewPara.ItemsSource = null; listViewPara.ItemsSource = listeCommandsAnz; }
            }

            if (CommandType == 1)  // for text and num
            {
                myValue = cGarrorioCom.SendCommand(comandName, "").Trim();
                backupCommand.TextPara = myValue;
                backupCommand.UnsavedChange = true;
                if (myCommand != null) { listViewPara.ItemsSource = null; listViewPara.ItemsSource = listeCommandsAnz; }
            }

            if (CommandType == 7)
            {
                myValue = cGarrorioCom.SendCommand(comandName, "");

                if (myValue != "")
                {

                    myValue = Regex.Replace(myValue, @"\s+", " ");
                    string[] arguments = myValue.Split(stringSeparators_space, StringSplitOptions.None); //oft string["","",""]                    

                    int decValue;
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
                string comandName1;
                gCode = (int)selProperties[8].GetValue(mode);

                LiCommands myCommand = listeCommandsAnz.FirstOrDefault(Command => Command.Name == comandName);   //at listeCommandsAnz
                if (myCommand != null && myCommand.VType == 25 && myCommand.Type != 1)
                    comandName1 = comandName + " F";
                else comandName1 = comandName;


                indexAnz = listeCommandsAnz.IndexOf(myCommand);                                                     //at listeCommandsAnz
                LiCommands backupCommand = cGarrorioCom.ListeCommands.FirstOrDefault(Command => Command.Name == comandName);   //for changed gcode
                indexBackup = cGarrorioCom.ListeCommands.IndexOf(backupCommand);

                //--------------

                ComType = byte.Parse(selProperties[1].GetValue(mode, null).ToString());

                if (ComType == 2) // num mit max min
                {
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
                        string resultat = cGarrorioCom.SendCommand(comandName1 + " " + newvalue.Replace(",", "."), "");

                        //--------------------     
                        myValue = cGarrorioCom.SendCommand(comandName1, "").Trim();

                        if (resultat.Contains("error"))
                        {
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

                                if (myCommand.VType == 25 && myCommand.Type != 1 && tbValue.Text == "0")
                                {
                                    if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                        tbValue.Text = "0";
                                    else
                                        tbValue.Text = "0";
                                }
                            }
                            else if (myCommand.VType == 25 && myCommand.Type != 1)
                            {
                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                    myCommand.TextPara = (myValue.Contains("E") || myValue.Contains("e") || myValue.Contains(".") || myValue.Contains(",")) ? (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(",", ".") : (float.Parse(myValue, CultureInfo.InvariantCulture).ToString("0.0")).Replace(",", "."); //for lists
                                else
                                    myCommand.TextPara = (myValue.Contains("E") || myValue.Contains("e") || myValue.Contains(".") || myValue.Contains(",")) ? (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(",", ".") : (float.Parse(myValue, CultureInfo.InvariantCulture).ToString("0.0")).Replace("." ,"," ); //for lists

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
                                    tbValue.Text = (myValue.Contains("E") || myValue.Contains("e") || myValue.Contains(".") || myValue.Contains(",")) ? (float.Parse(myValue, CultureInfo.InvariantCulture).ToString()).Replace(",", ".") : (float.Parse(myValue, CultureInfo.InvariantCulture).ToString("0.0")).Replace(".",","); //for lists

                                if (myCommand.VType == 25 && myCommand.Type != 1 && tbValue.Text == "0")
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
                            else if (myCommand.VType == 25 && myCommand.Type != 1)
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

                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == "." && tbValue.Text == "0")
                                    tbValue.Text = "0.0";
                                else if (tbValue.Text == "0")
                                    tbValue.Text = "0,0";
                            }
                        }

                        if (resultat.Contains("error"))
                        {
                            MessageBox.Show(resultat.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None)[1].Replace("\\n", "\n"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);

                            NoComSend = true;
                            EditParameter();
                            if (myCommand.UnsavedChange) NoComSend = false;
                        }
                    }
                }

                if (ComType == 1)  // for text 
                {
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
                                       
                    myValue = cGarrorioCom.SendCommand(comandName, "").Trim();
                    if (myCommand != null) myCommand.TextPara = myValue;
                    cbValue.SelectedItem = myValue; //setzen der Anzeige in der ComboBox
                    //--------------------
                }

                if (ComType == 7)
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

                if (ComType == 6)
                {
                    foreach (LiPoints p in cGarrorioCom.ListeCommands[indexBackup].Points)
                    {
                        cGarrorioCom.SendCommand(p.Name + " " + p.Xpoint.ToString() + " " + p.Ypoint.ToString(), "");                        
                    }
                }

                if (!NoComSend && myCommand != null)
                {
                    myCommand.UnsavedChange = true;
                    listeCommandsAnz[indexAnz] = myCommand;
                    cGarrorioCom.ListeCommands[indexBackup] = myCommand;
                }

                BackupList = new List<LiCommands>(cGarrorioCom.ListeCommands);
                _ActualAcode = int.Parse(cGarrorioCom.SendCommand("ACODE", ""));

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
                    foreach (LiCommands here in BackupList)
                    {
                        if (here.UnsavedChange) //changes by users sendCommand
                        {
                            cGarrorioCom.ListeCommands[i].UnsavedChange = true;
                        }
                        i++;
                    }
                }

                ICollectionView Itemlist = CollectionViewSource.GetDefaultView(listeCommandsAnz);
                Itemlist.Refresh();

                EnableMainTickTimer(true);                
            }

            catch (Exception ex)
            {
                if (!ex.Message.Contains("Eingabezeichenfolge")) MessageBox.Show(ex.Message.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
