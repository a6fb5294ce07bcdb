/*
 * Handles window-level commands for the main window: closing, logging off, saving parameters to a
 * file, restoring the window's size and position, Ctrl shortcuts, and resizing the splitter and
 * status row. Both the close and log-off paths first write the four scope channel settings to a
 * text file in the temp folder, then close the window. Log off also grants the current user full
 * control on the product's registry key under the current user hive and removes the stored "lab"
 * value. Saving to the PC prepares an XML file with a GARRORIO-ModulCmdList root and passes the
 * actual write to the shared cGarrorioCom, along with the module slot index to use.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Xml;
using System.Xml.Linq;
using Tomers.WPF.Localization;




namespace WPC40
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// One shared instance for the whole class. SaveChannelSettings reads its ListeRCio list, and
    /// the save-to-PC handler calls WriteOffline on it.
    /// </summary>
    public static GarrorioCom cGarrorioCom = new GarrorioCom();

    /// <summary>
    /// Values held in _StateofUI. MainGrid_SizeChanged acts only on IdMonitor, IdScope and
    /// IdTerminal.
    /// </summary>
    public enum GuiStates
    {
      start,
      connected,
      IdMonitor,
      IdScope,
      IdTerminal,
      OfflinePara,
      OfflineScope,
      OnlinePara,

      IdParam
    };


    private static readonly object __LockTimer = new object();

    #region Save current Channelsettings to local text
    /// <summary>
    /// Writes a header row "Pins;" followed by each ListeRCio name, then five rows (Name, Unit,
    /// Min, Max, Is on) with one value per scope channel. Every field ends with a semicolon, so two
    /// RCio entries A and B give the header "Pins;A;B;". Any exception is swallowed, so a failed
    /// save never blocks the close that follows.
    /// </summary>
    private void SaveChannelSettings()
    {
      try
      {
        // The file is named after ModulID, so each module keeps its own settings file in the temp
        // folder.
        string datei = System.IO.Path.GetTempPath() + ModulID + ".txt";

        List<Channelsettings> Mylist = new List<Channelsettings>();
        List<string> lines = new List<string>();
        string head = "Pins;";

        // With no RCio entries or no scope window, nothing is written and any earlier file stays
        // as it is.
        if (cGarrorioCom.ListeRCio.Count() == 0) return;
        if (Myscope == null) return;

        foreach (LiRCio Rcio in cGarrorioCom.ListeRCio)
        {
          head += Rcio.Name + ";";
        }

        lines.Add(head);

        Mylist.Add(new Channelsettings() { Cat = "Name", Ch1 = Myscope.cbSourceCh1.Text, Ch2 = Myscope.cbSourceCh2.Text, Ch3 = Myscope.cbSourceCh3.Text, Ch4 = Myscope.cbSourceCh4.Text });
        Mylist.Add(new Channelsettings() { Cat = "Unit", Ch1 = Myscope.lbPhysUnit1.Content.ToString(), Ch2 = Myscope.lbPhysUnit2.Content.ToString(), Ch3 = Myscope.lbPhysUnit3.Content.ToString(), Ch4 = Myscope.lbPhysUnit4.Content.ToString() });
        // A combo box with no selection makes ToString throw here, and the outer catch then drops
        // the whole save.
        Mylist.Add(new Channelsettings() { Cat = "Min", Ch1 = Myscope.cbMin1.SelectedValue.ToString(), Ch2 = Myscope.cbMin2.SelectedValue.ToString(), Ch3 = Myscope.cbMin3.SelectedValue.ToString(), Ch4 = Myscope.cbMin4.SelectedValue.ToString() });
        Mylist.Add(new Channelsettings() { Cat = "Max", Ch1 = Myscope.cbMax1.SelectedValue.ToString(), Ch2 = Myscope.cbMax2.SelectedValue.ToString(), Ch3 = Myscope.cbMax3.SelectedValue.ToString(), Ch4 = Myscope.cbMax4.SelectedValue.ToString() });
        // IsChecked is a nullable bool, so its text is "True", "False", or empty when the state is
        // indeterminate.
        Mylist.Add(new Channelsettings() { Cat = "Is on", Ch1 = Myscope.ckbCh1.IsChecked.ToString(), Ch2 = Myscope.ckbCh2.IsChecked.ToString(), Ch3 = Myscope.ckbCh3.IsChecked.ToString(), Ch4 = Myscope.ckbCh4.IsChecked.ToString() });

        foreach (var chs in Mylist)
        {
          lines.Add(chs.Cat + ";" + chs.Ch1 + ";" + chs.Ch2 + ";" + chs.Ch3 + ";" + chs.Ch4 + ";");
        }
        if (File.Exists(datei)) File.Delete(datei);
        File.WriteAllLines(datei, lines.ToArray(), Encoding.Default);
      }
      catch (Exception) { }
    }

    #endregion

    /// <summary>
    /// Aufgerufen bei fenster schließen (Kreuz) über die file/close .......
    /// 
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    /// 

    #region Close function
    private void Close_Click(object sender, RoutedEventArgs e)
    {
      //Saving last channels settings 27.08.2020
      SaveChannelSettings();
      // Goes through the normal Window close path, so the usual closing events still run.
      base.Close();
    }

    #endregion


    #region Log off function
    /// <summary>
    /// Before saving settings and closing like Close_Click, removes the remembered password from
    /// the registry.
    /// </summary>
    private void Logoff_Click(object sender, RoutedEventArgs e)
    {
      // Logoff user

      string key = @"SOFTWARE\" + _Manu + @"\" + _ProductName;

      //Allow user to open regsitry with full permissions
      string user = Environment.UserDomainName + "\\" + Environment.UserName;

      // Opens the key with read, write and change-permissions rights, because the access rule
      // added below can only be written with ChangePermissions.
      RegistryKey regKey = Registry.CurrentUser.OpenSubKey(key, RegistryKeyPermissionCheck.ReadWriteSubTree, System.Security.AccessControl.RegistryRights.ReadKey | System.Security.AccessControl.RegistryRights.WriteKey | System.Security.AccessControl.RegistryRights.ChangePermissions);
      System.Security.AccessControl.RegistrySecurity regSecurity = regKey.GetAccessControl();
      regSecurity.AddAccessRule(new System.Security.AccessControl.RegistryAccessRule(user,
                                                                                         System.Security.AccessControl.RegistryRights.FullControl,
                                                                                         System.Security.AccessControl.InheritanceFlags.None,
                                                                                         System.Security.AccessControl.PropagationFlags.None,
                                                                                         System.Security.AccessControl.AccessControlType.Allow));
      //Data create and retriority style

      regKey.SetAccessControl(regSecurity);

      // Passing false means a missing value is ignored instead of throwing.
      regKey.DeleteValue("lab", false); //(remembered password)
      regKey.Close();
      //Saving last channels settings 27.08.2020
      SaveChannelSettings();
      base.Close();
    }

    #endregion


    #region Save as button (saving to PC)
    private void Button_save_PC_Click(object sender, RoutedEventArgs e)
    {
      // These fields record the current layout and UI state before the dialog opens.
      _OfflinePara = false; //need to be false in all cases

      _WidhtOfParaGridBeforeOffline = GridPara.Width;
      _HeightOfStatusBeforeOffline = mainGrid.RowDefinitions[2].Height;
      beforOnlineParaGuiStates = _StateofUI;

      if (_PasswordEntered)
      {
        _ActualAcode = int.MaxValue; //Password
      }
      else
      {
        _ActualAcode = 2147483519; //Autorisation
      }

      bool newmodul = false;
      int ModuleNr = 0;
      bool newhead = false;
      string S_Note = "";
      // The filter is built from _FileExtension, so "abc" gives "ABC|*.abc". Newlines are stripped
      // from ModuleId so the proposed file name stays on one line.
      SaveFileDialog saveFileDialog = new SaveFileDialog()
      {
        Title = LanguageDictionary.Current.Translate<string>("OfflineWindowTLDialogSave", "Content"),
        Filter = _FileExtension.ToUpper() + "|*." + _FileExtension.ToLower(),
        FileName = ModuleId.Replace("\n", ""),
        OverwritePrompt = true
      };

      //Validate file name
      saveFileDialog.FileName = saveFileDialog.FileName.Replace("/", "-").Replace(@"\", "-").Replace(":", "-").Replace("*", "-").Replace("?", "-").Replace("\"", "-").Replace("<", "-").Replace(">", "-").Replace("|", "-");


      //If InitialDirectory is empty then the open parameters directory of wpc is selected
      //Set InitialDirectory to desired folder in order to test or to use the settings of the last Save or Load
      if (!string.IsNullOrEmpty(InitialDirectory))
        {
        //if not empty,then open in last folder
        saveFileDialog.InitialDirectory = InitialDirectory;
      }
      //else open in wpc Einstellungen folder  
      //--------------

      if (saveFileDialog.ShowDialog() == true)
      {
        // Cleared so later dialogs are not forced back to the preset folder.
        InitialDirectory = ""; //Set to empty, because user has defined now path

        XmlDocument doc = new XmlDocument();

        XmlNode docNode;
        // A new file first gets a root element with version 1.1 and is then reloaded as an
        // XmlDocument, so both cases below work on the same doc.
        if (!File.Exists(saveFileDialog.FileName))

        {
          XDocument BasicSettings =
                      new XDocument(
                          new XElement("GARRORIO-ModulCmdList",
                              new XAttribute("version", "1.1")
                              ));
          BasicSettings.Save(saveFileDialog.FileName);

          doc.Load(saveFileDialog.FileName);
          newhead = true;
        }
        else
        {
          // RemoveAll drops the root's child nodes and its attributes, so an existing file starts
          // again from an empty root.
          doc.Load(saveFileDialog.FileName);
          XmlElement RootCom = doc["GARRORIO-ModulCmdList"];
          if (RootCom != null)
            RootCom.RemoveAll();
        }

        // In both cases the root element is the document's last child.
        docNode = doc.LastChild;

        // Looks for a module whose ID, with line breaks removed, equals ModuleId and whose Note
        // equals S_Note. ModuleNr counts the children before the match, so a match on the third
        // child gives 2.
        foreach (XmlNode n in docNode)
        {
          var nodeId = Regex.Replace(n.Attributes["ID"].Value, @"\r\n?|\n", "");
          if (nodeId == ModuleId)
          {
            if (n.Attributes["Note"].Value == S_Note)
            {
              newmodul = true; //ModuleId found
              break;
            }
          }
          ModuleNr++; //Number, if modules are stored in file already
        }

        // WriteOffline gets either the matched slot or ChildNodes.Count, which is the position
        // after the last module.
        if (newmodul)
        {
          //Overwrite this ModulID
          cGarrorioCom.WriteOffline(saveFileDialog.FileName, ModuleNr, ModuleId, S_Note);
        }
        else
        {
          //Append to the end
          cGarrorioCom.WriteOffline(saveFileDialog.FileName, docNode.ChildNodes.Count, ModuleId, S_Note);
        }

        if (newhead)
        {
          newhead = false;
        }

      }


    }

    #endregion


    /// <summary>
    /// Restores the size, position and window state stored in userPrefs once the window is loaded.
    /// </summary>
    private void Root_Loaded(object sender, RoutedEventArgs e)
    {
      Height = userPrefs.WindowHeight;
      Width = userPrefs.WindowWidth;
      Top = userPrefs.WindowTop;
      Left = userPrefs.WindowLeft;
      WindowState = userPrefs.WindowState;
    }
    /// <summary>
    /// Uses the tunnelling preview event so shortcuts are seen before the focused control. The test
    /// is equality, so Ctrl combined with Shift or Alt matches nothing. Each shortcut marks the key
    /// as handled even when its button is skipped, which keeps for example Ctrl+A from reaching
    /// text boxes.
    /// </summary>
    private void Root_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
      {
        bool naviVisible = tbNavi.Visibility == Visibility.Visible;

        switch (e.Key)
        {
          case Key.A:

            // Ctrl+A calls ConDiscon with true.
            ConDiscon(true); //CTRL + A
            e.Handled = true;

            break;
          case Key.I:
            // Raising ClickEvent runs the button's Click handlers as if it had been clicked. This
            // happens only while the button is enabled.
            if (button_id.IsEnabled)
              button_id.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            e.Handled = true;
            break;
          case Key.M:
            // The navigation shortcuts M, Q, T, L and H act only while tbNavi is visible.
            if (naviVisible)
              button_monitor.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            e.Handled = true;
            break;
          case Key.Q:
            if (naviVisible)
              button_scope.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            e.Handled = true;
            break;
          case Key.T:
            if (naviVisible)
              button_shell.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            e.Handled = true;
            break;
          case Key.L:
            if (naviVisible)
              button_parameters.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            e.Handled = true;
            break;
          case Key.H:
            if (naviVisible)
              button_parameters_help.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            e.Handled = true;
            break;
          default:
            break;
        }
      }
    }

    private void Root_KeyDown(object sender, KeyEventArgs e)
    {
    }

    #region Load and save buttons

    #region Helpbuttons
    private void GridPara_SizeChanged(object sender, SizeChangedEventArgs e)
    {
    }


    #endregion



    #endregion

    #region Dobbelklich  - Doppelklick  DoUebertragungsmode(string Actualpara, int sl)


    #endregion


    #region Sizing the Splitter
    /// <summary>
    /// Moves the help boundary by the drag distance, with a floor of 400. The third parameter
    /// column gets the width minus 360, so a drag from 500 by -150 gives 350, clamped to 400, and a
    /// column width of 40. The new width is then animated on GridPara and also set directly on the
    /// first GridCenter column.
    /// </summary>
    private void ParameterSplitter_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e)
    {
      //Needed to get smaller thats why first the help,data is smaller then readjust help by simply moving
      GridParaHelpWidth = GridParaHelpWidth + e.HorizontalChange;
      if (GridParaHelpWidth < 400) GridParaHelpWidth = 400;

      gvParameters_GridViewColumn_3.Width = GridParaHelpWidth - 360;

      InitAnimation(GridParaHelpWidth);
      gridParaWidthStoryboard.Begin(GridPara);

      GridCenter.ColumnDefinitions[0].Width = new GridLength(GridParaHelpWidth);
    }

    #region Resize Grid Parameter and divide the communication tab (add on 26.07.2019)
    /// <summary>
    /// Only in the monitor, scope and terminal states, the status row is kept between 10% and 50%
    /// of the new grid height. A height of 800 gives limits of 80 and 400.
    /// </summary>
    private void MainGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
      //adding 2019-06-27 for resizing the WPC window normal mode to full size shows status at bottom
      //Window port was cut of previously
      //Changing portion of data and help for WCD 

      if (_StateofUI == GuiStates.IdMonitor || _StateofUI == GuiStates.IdScope || _StateofUI == GuiStates.IdTerminal)
      {
        StatusRow.MinHeight = e.NewSize.Height * 0.1;
        StatusRow.MaxHeight = e.NewSize.Height * 0.5;
      }
    }



    #endregion

    #endregion


    private void MenuItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
    }
  }











  /// <summary>
  /// Holds a culture with its flag and display name.
  /// </summary>
  public class Languages
  {
    public CultureInfo ID { get; set; }
    public string Flag { get; set; }
    public string Name { get; set; }
  }

  /// <summary>
  /// Holds an indexed port name with an ID string.
  /// </summary>
  public class Ports
  {
    public int Index { get; set; }
    public string Port { get; set; }
    public string ID { get; set; }
  }
  public class Pdf
  {
    public string Filename { get; set; }
  }
}
