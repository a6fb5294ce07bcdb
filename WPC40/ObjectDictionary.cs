/*
 * Holds one module's object dictionary: lists of command, process-data, status, remote-control and
 * remote-control I/O entries, plus the module's ports and the name arrays and box counts for
 * analog and digital remote control. Each list is created once here and has only a getter, so
 * callers fill and clear the same list instances in place. The name arrays and box counts have
 * setters and can be swapped whole. The item classes below are plain property bags with no checks;
 * the input dialogs edit LiCommands entries directly.
 */
using System.Collections.Generic;

namespace WPC40
{
    /// <summary>
    /// Object dictionary of a module: the lists that READOUT (or a parameter file) fills
    /// </summary>
    public class ObjectDictionary
    {
        protected List<LiCommands> _listeCommands = new List<LiCommands>();
        protected List<LiProzessdaten> _listeProzessData = new List<LiProzessdaten>();
        protected List<LiStatusinfo> _listeStatusInfo = new List<LiStatusinfo>();
        protected List<LiRemotecontrol> _listeRemote = new List<LiRemotecontrol>();
        protected List<LiRCio> _listeRCio = new List<LiRCio>();
        /// <summary>
        /// Private, unlike the other lists, so a subclass can reach the ports only through
        /// ListePorts.
        /// </summary>
        private List<Ports> _listePorts = new List<Ports>();

        /// <summary>
        /// Starts with 3, 8 and 2 null slots; the setters accept an array of any length, so code
        /// that indexes these must not assume the starting sizes.
        /// </summary>
        protected string[] _AnalogRcNames = new string[3];
        protected string[] _DigitalRcNames = new string[8];
        protected string[] _DigitalRcHeaders = new string[2];
        /// <summary>
        /// Both box counts stay 0 until a setter is called.
        /// </summary>
        protected int _DigitalRcNoOfBoxes1;
        protected int _DigitalRcNoOfBoxes2;

        public List<LiCommands> ListeCommands { get { return _listeCommands; } }
        public List<LiProzessdaten> ListeProzessData { get { return _listeProzessData; } }
        public List<LiStatusinfo> ListeStatusInfo { get { return _listeStatusInfo; } }
        public List<LiRemotecontrol> ListeRemote { get { return _listeRemote; } }
        public List<LiRCio> ListeRCio { get { return _listeRCio; } }
        public List<Ports> ListePorts { get { return _listePorts; } }

        public string[] AnalogRcNames { get { return _AnalogRcNames; } set { _AnalogRcNames = value; } }
        public string[] DigitalRcNames { get { return _DigitalRcNames; } set { _DigitalRcNames = value; } }
        public string[] DigitalRcHeaders { get { return _DigitalRcHeaders; } set { _DigitalRcHeaders = value; } }
        public int DigitalRcNoOfBoxes1 { get { return _DigitalRcNoOfBoxes1; } set { _DigitalRcNoOfBoxes1 = value; } }
        public int DigitalRcNoOfBoxes2 { get { return _DigitalRcNoOfBoxes2; } set { _DigitalRcNoOfBoxes2 = value; } }
    }

    // MainWindow reads LiCommands by reflection index: keep the order of the properties
    public class LiCommands
    {
        public int AType { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string VList { get; set; }
        public string Help { get; set; }
        public int VType { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
        public int GCode { get; set; }
        public double NumPara { get; set; }
        public string TextPara { get; set; }
        /// <summary>
        /// Starts as three zeros; WindowInputAin reads and writes indexes 0 to 2, so an array
        /// shorter than 3 would make it throw.
        /// </summary>
        public short[] AinPara { get; set; } = new short[3];
        /// <summary>
        /// WindowInputAin shows any value other than "I", null included, as "U" and stores whatever
        /// mode the user picks.
        /// </summary>
        public string AinMode { get; set; }
        /// <summary>
        /// WindowInputCC copies this list and writes back by index, so it expects the same count
        /// and order on OK.
        /// </summary>
        public List<LiPoints> Points { get; set; } = new List<LiPoints>();
        /// <summary>
        /// Set on its own; nothing here keeps it equal to Options.Length, and Options stays null
        /// until assigned.
        /// </summary>
        public int NoOfOptions { get; set; }
        public string[] Options { get; set; }
        public bool IsComment { get; set; }
        public bool UnsavedChange { get; set; }
    }

    public class LiProzessdaten
    {
        public int AType { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string PhysUnit { get; set; }
        public string Help { get; set; }
        public int VType { get; set; }
        public int CompFactor { get; set; }
        public int GCode { get; set; }
        public double Value { get; set; }
    }

    public class LiStatusinfo
    {
        public int AType { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string Help { get; set; }
        /// <summary>
        /// A byte, so the index runs from 0 to 255.
        /// </summary>
        public byte BIndex { get; set; }
        public bool BActive { get; set; }
        public bool BInvers { get; set; }
        public byte BColor { get; set; }
        public int GCode { get; set; }
    }

    public class LiRemotecontrol
    {
        public int AType { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public string Help { get; set; }
        public int VType { get; set; }
        public int Min { get; set; }
        public int Max { get; set; }
        public int GCode { get; set; }
        public string AnzName { get; set; }
    }

    public class LiRCio
    {
        public int AType { get; set; }
        public int Type { get; set; }
        public string Name { get; set; }
        public int VType { get; set; }
        public string Help { get; set; }
        public bool State { get; set; }
        /// <summary>
        /// A byte, so the position runs from 0 to 255.
        /// </summary>
        public byte BitPosition { get; set; }
    }

    public class LiPoints
    {
        public string Name { get; set; }
        /// <summary>
        /// Short coordinates limit each point to -32768 through 32767.
        /// </summary>
        public short Xpoint { get; set; }
        public short Ypoint { get; set; }
    }

    // Command Type codes of LiCommands.Type
    public enum PWclass : byte
    {
        /// <summary>
        /// Stored as a byte; there are no names for 3, 4 and 5, so an int Type with one of those
        /// values still casts to PWclass but matches none of these members.
        /// </summary>
        Combobox = 1,
        Number = 2,
        PolyKennlinie = 6,
        ANIO = 7
    }
}
