using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Xml;

namespace WPC40
{
    /// <summary>
    /// A parameter file: its modules, and the download of the loaded parameters to the module
    /// </summary>
    public partial class offlineParaWindow : Window
    {
        public string _FilenameAndPath;
        public bool _enableBurnLocal;
        private readonly bool _offline;
        /// <summary>
        /// Kept parallel to cbModules.Items by index, because SelectionChanged reads notes by
        /// SelectedIndex; both are cleared and filled together.
        /// </summary>
        private readonly List<string> _notes = new List<string>();

        public string Filename { get { return (string)lbFilename.Content; } set { lbFilename.Content = value; } }
        public string Id { get { return (string)lbId.Content; } set { lbId.Content = value; } }
        public string OnlineId { get { return (string)lbOnlineId.Content; } set { lbOnlineId.Content = value; } }

        public offlineParaWindow(bool offline)
        {
            InitializeComponent();
            System.Uri iconUri = new System.Uri(MainWindow.AppWindow.Iconpath);
            this.Icon = BitmapFrame.Create(iconUri);
            _offline = offline;
            button_download.IsEnabled = !offline;   // offline: no module to write to
        }

        public void Get_modules_in_file(string path)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, external DTDs and entities are not fetched while loading.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(path);

            cbModules.Items.Clear();
            _notes.Clear();
            foreach (XmlNode modul in xmlDoc.DocumentElement.ChildNodes)
            {
                // A module without ID or Note still adds a null item and a null note, so the
                // indexes stay aligned.
                cbModules.Items.Add(modul.Attributes?["ID"]?.Value);
                _notes.Add(modul.Attributes?["Note"]?.Value);
            }
        }

        private void CbModules_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 after Items.Clear; returning here avoids indexing _notes with
            // -1.
            if (cbModules.SelectedIndex < 0) return;
            tbNotes.Text = _notes[cbModules.SelectedIndex];
            // offline: show the parameters of the chosen module
            if (_offline && IsLoaded) MainWindow.AppWindow.ReadParametersFromFile(_FilenameAndPath, cbModules.SelectedIndex);
        }

        /// <summary>
        /// Write the loaded parameters to the module, by Type as WritebackChangedParam sends them
        /// </summary>
        private void Button_download_Click(object sender, RoutedEventArgs e)
        {
            // Returns silently when burning is disabled or the port is closed.
            if (!_enableBurnLocal || !MainWindow.cGarrorioCom.IsOpen) return;

            // Cleared so that the box lists only the failures of this run.
            tbfailure.Text = "";
            foreach (LiCommands command in MainWindow.cGarrorioCom.ListeCommands)
            {
                string answer = "";
                // VType 25 adds " F" after the name, and commas become dots, so 1,5 is sent as
                // 1.5. ANIO sends three AinPara values followed by the mode.
                if (command.Type == (int)PWclass.Combobox)
                    answer = MainWindow.cGarrorioCom.SendCommand(command.Name + " " + command.TextPara, "");
                else if (command.Type == (int)PWclass.Number)
                    answer = MainWindow.cGarrorioCom.SendCommand((command.VType == 25 ? command.Name + " F" : command.Name) + " " + command.TextPara.Replace(",", "."), "");
                else if (command.Type == (int)PWclass.ANIO)
                    answer = MainWindow.cGarrorioCom.SendCommand(command.Name + " " + command.AinPara[0] + " " + command.AinPara[1] + " " + command.AinPara[2] + " " + command.AinMode, "");
                else if (command.Type == (int)PWclass.PolyKennlinie)
                {
                    // All point answers are concatenated, so one failing point flags the whole
                    // command.
                    foreach (LiPoints point in command.Points)
                        answer += MainWindow.cGarrorioCom.SendCommand(point.Name + " " + point.Xpoint + " " + point.Ypoint, "");
                }

                // Commands of any other Type send nothing and leave answer empty, so they are
                // never listed.
                if (answer.Contains("error") || answer.Contains("ERROR!!"))
                    tbfailure.AppendText(command.Name + "\n");
            }

            // The mode is sent after all parameters. The flag is then cleared so the next download
            // does not resend it.
            if (MainWindow.AppWindow.switchCategoryNeeded && !string.IsNullOrEmpty(MainWindow.AppWindow.readedModeFromFile))
            {
                MainWindow.cGarrorioCom.SendCommand("MODE " + MainWindow.AppWindow.readedModeFromFile, "");
                MainWindow.AppWindow.switchCategoryNeeded = false;
            }
        }
    }
}
