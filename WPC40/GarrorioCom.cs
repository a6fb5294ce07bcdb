/*
 * Talks to a module over one serial port using a line-based text protocol and keeps the module's
 * parameter description in the lists inherited from ObjectDictionary. Senders such as SendCommand
 * set a mode flag, reset the tick counter, write the command and poll until DataReceivedHandler,
 * which runs on the port's event thread, publishes the answer in _returnbuf and clears
 * _waitingForAnswer. Comtimer, which ticks every 900 ms, ends the wait when the tick count passes
 * the limit for the current baud rate. A READOUT answer is stored in ReadOut, ReCreateCommands
 * parses it into the lists, and QueeryAllValues then asks the module for each parameter's current
 * value. WriteOffline and ReadOffline store the same lists in an XML file and load them back. In
 * half-duplex operation each command character must come back as an echo before the next one is
 * written.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml;
using System.Threading;
using System.Timers;
using System.Globalization;
using Tomers.WPF.Localization;
using System.Collections.Generic;

namespace WPC40
{
    /// <summary>
    /// Signature of ByteReceived and FwUByteReceived; the received text travels in
    /// ByteReceivedEventArgs.newByte.
    /// </summary>
    public delegate void ByteReceivedEventHandler(object sender, ByteReceivedEventArgs e);

    /// <summary>
    /// The lists _listeCommands, _listeProzessData, _listeStatusInfo, _listeRemote, _listeRCio,
    /// ListePorts and the remote-control name arrays are not declared here, so they come from
    /// ObjectDictionary; this class fills them, empties them and reads them.
    /// </summary>
    public class GarrorioCom : ObjectDictionary
    {
        /// <summary>
        /// Holds the rate recorded by the last successful Open; it stays 0 until then.
        /// </summary>
        public int Baud { get { return (_baud); } }

        /// <summary>
        /// Candidate rates for autobaud, tried in this order; the probe loop in Open reads only the
        /// first five entries.
        /// </summary>
        private readonly int[] _baudrates = new[] { 9600, 19200, 38400, 57600, 115200, 256000 };
        /// <summary>
        /// Line count of the last parsed READOUT text, set by ReCreateCommands; the handler resets
        /// it to 0 when a new readout completes.
        /// </summary>
        private int _NoOfObjects;

        private int _baud;

        /// <summary>
        /// "|" separates the options of a combobox parameter in VList.
        /// </summary>
        private readonly string[] stringSeparators = new string[] { "|" };
        /// <summary>
        /// A single space splits ANIO replies (after whitespace is collapsed) and the answer to
        /// "MODE ?".
        /// </summary>
        private readonly string[] stringSeparators_space = new string[] { " " };
        /// <summary>
        /// Used with RemoveEmptyEntries, so any run of spaces between curve-point fields counts as
        /// one separator.
        /// </summary>
        private readonly string[] stringSeparators_2space = new string[] { " ", "  " };

        #region private variables
        /// <summary>
        /// While true, the handler appends every raw byte to _inbuf without parsing it; this check
        /// comes first in the handler, so it overrides every other mode flag.
        /// </summary>
        private bool _flgAutobaud = false;
        /// <summary>
        /// Set by the autobaudtimer Elapsed event; Open spins on it as a short delay of about 20
        /// ms.
        /// </summary>
        private bool _flgTimeoutAutoB = false;

        /// <summary>
        /// Advanced by OnComTimeoutEvent every 900 ms and reset by each sender. A wait fails once
        /// the count exceeds _timeoutLimitAct; for example, a limit of 2 fails on the third tick,
        /// about 2.7 s after the reset.
        /// </summary>
        private int _comTimerTicks = 0;
        private int _comTimerTicksbusy = 0;

        /// <summary>
        /// Receive buffer that the handler thread fills; the sending thread clears it before each
        /// command so that leftovers don't get mixed into the next answer.
        /// </summary>
        private string _inbuf = "";
        /// <summary>
        /// Final answer text; the handler sets it before clearing _waitingForAnswer, so a sender
        /// that sees the flag drop reads the complete reply.
        /// </summary>
        private string _returnbuf = "";

        /// <summary>
        /// Set by a sender and cleared by the handler once the prompt arrives; PortIsBusy exposes
        /// it.
        /// </summary>
        private bool _waitingForAnswer = false;
        /// <summary>
        /// Text of the command being answered; in full duplex the handler strips this echo from the
        /// reply.
        /// </summary>
        private string _ActualCommand;

        /// <summary>
        /// The four mode flags choose how DataReceivedHandler treats incoming data. It tests
        /// autobaud, shell, command, readout and firmware update in that order, so only the first
        /// flag that is true takes effect.
        /// </summary>
        private bool _shellMode;
        private bool _commandMode;
        private bool _readoutMode;
        private bool _fwUpdateMode;

        /// <summary>
        /// Set by Open during autobaud, depending on which kind of reply the module gave; it can
        /// also be set through HalfDuplex.
        /// </summary>
        private bool _halfDuplex;
        /// <summary>
        /// Set by the handler when the echo of the last sent character or string has been accepted;
        /// send loops wait on it.
        /// </summary>
        private bool _HdRecieved;
        /// <summary>
        /// String last written in half-duplex shell mode, which the handler removes from what comes
        /// back.
        /// </summary>
        private string _HdOutString;

        /// <summary>
        /// True while a command is written character by character; the handler then checks echoes
        /// instead of collecting an answer.
        /// </summary>
        private bool _HdPreCommand;
        /// <summary>
        /// Character the handler expects to see echoed while _HdPreCommand is set.
        /// </summary>
        private char _HdOutChar;
        /// <summary>
        /// Raised when more than the expected echo arrives. It ends the per-character wait, and in
        /// command mode the handler resets the buffers on the next data event instead of parsing
        /// it.
        /// </summary>
        private bool HdGarbage;

        /// <summary>
        /// Number of 900 ms ticks allowed for one answer; CalcTimeoutLimit sets it after a port is
        /// opened.
        /// </summary>
        private int _timeoutLimit = 5;
        /// <summary>
        /// Limit in force for the current wait: _timeoutLimit for ordinary commands, twice that for
        /// READOUT and for half-duplex shell strings.
        /// </summary>
        private int _timeoutLimitAct = 1;

        /// <summary>
        /// Set when ReCreateCommands meets any line of type 11; cleared by FlushOD.
        /// </summary>
        private bool _RemoteControlCapable;
        /// <summary>
        /// While true in half-duplex firmware update mode, the handler discards received bytes and
        /// reports "." for each chunk.
        /// </summary>
        private bool _fwUflashing;
        #endregion

        #region System.Timers.Timer
        /// <summary>
        /// Fires every 20 ms once started; its only job is to set _flgTimeoutAutoB for the waits in
        /// Open.
        /// </summary>
        private System.Timers.Timer autobaudtimer;
        /// <summary>
        /// Tick source for command timeouts; SendCommand enables it only for the length of one
        /// exchange.
        /// </summary>
        private System.Timers.Timer Comtimer;
        #endregion

        /// <summary>
        /// The one port used by every method here; the port name and baud rate are set in Open.
        /// </summary>
        private SerialPort myserP;

        /// <summary>
        /// Raw READOUT reply stored by the handler; ReCreateCommands reads it.
        /// </summary>
        public string ReadOut = "";

        /// <summary>
        /// Raised in shell mode with the text received.
        /// </summary>
        public event ByteReceivedEventHandler ByteReceived;    // event name
        /// <summary>
        /// Raised in firmware update mode for each received chunk that is not echo checking.
        /// </summary>
        public event ByteReceivedEventHandler FwUByteReceived;    // event name

        #region properties
        public bool IsOpen
        {
            get
            {
                // Reads the port's own state, so it also reflects a close done through Close or
                // inside Open.
                return (myserP.IsOpen);
            }
        }

        public int NoOfObjects
        {
            get { return (_NoOfObjects); }
        }

        public bool HalfDuplex
        {
            // Also set by Open during autobaud; changing it chooses between a direct write and the
            // echo-checked path in the send methods.
            get { return _halfDuplex; }
            set { _halfDuplex = value; }
        }

        public bool ShellMode
        {
            get { return _shellMode; }
            set
            {
                // Setting true clears the command, readout, firmware and autobaud flags, so the
                // handler forwards data to ByteReceived; setting false changes only this flag.
                _shellMode = value;
                if (value)
                {
                    _fwUpdateMode = false;
                    _commandMode = false;
                    _flgAutobaud = false;
                    _readoutMode = false;
                }
            }
        }

        public bool FirmwareUpdateMode
        {
            get { return _fwUpdateMode; }
            set
            {
                // Setting true clears the other mode flags and autobaud, so the handler routes
                // data to FwUByteReceived; setting false changes only this flag.
                _fwUpdateMode = value;
                if (value)
                {
                    _shellMode = false;
                    _commandMode = false;
                    _flgAutobaud = false;
                    _readoutMode = false;
                }
            }
        }

        /// <summary>
        /// True after a parsed readout contained remote-control lines.
        /// </summary>
        public bool RemoteControlCapable { get { return _RemoteControlCapable; } }

        /// <summary>
        /// The firmware update routine toggles this to make the half-duplex handler discard
        /// incoming bytes.
        /// </summary>
        public bool Fwuflashing
        { get => _fwUflashing; set => _fwUflashing = value; }

        #endregion

        // constructor
        public GarrorioCom()
        {
            // The timer is created disabled and is started only around the waits in Open.
            autobaudtimer = new System.Timers.Timer(20);
            autobaudtimer.Elapsed += OnAutobaudTimeoutEvent;
            autobaudtimer.Enabled = false;

            // Every tick adds one to _comTimerTicks; all timeout limits are counts of these 900 ms
            // ticks.
            Comtimer = new System.Timers.Timer(900);
            Comtimer.Elapsed += OnComTimeoutEvent;
            Comtimer.Enabled = false;

            // 8 data bits, no parity and one stop bit. ISO-8859-1 maps every byte to exactly one
            // char, so single-byte echoes can be compared as characters.
            myserP = new SerialPort
            {
                StopBits = StopBits.One,
                Parity = Parity.None,
                DataBits = 8,
                Encoding = Encoding.GetEncoding("iso-8859-1")
            };

            // The port raises DataReceived on a thread-pool thread, so the fields the handler
            // writes are shared with the sending thread.
            myserP.DataReceived += new SerialDataReceivedEventHandler(DataReceivedHandler);
        }

        /// <summary>
        /// Empties every parameter list and remote-control array so that a new module description
        /// starts from nothing; ReadOffline calls it first, and it always returns 0.
        /// </summary>
        public int FlushOD()
        {
            _listeCommands.Clear();
            _listeProzessData.Clear();
            _listeStatusInfo.Clear();
            _listeRemote.Clear();
            _listeRCio.Clear();

            // Array.Clear keeps the array length and sets each name to null.
            Array.Clear(_AnalogRcNames, 0, _AnalogRcNames.Length);
            Array.Clear(_DigitalRcNames, 0, _DigitalRcNames.Length);

            Array.Clear(_DigitalRcHeaders, 0, _DigitalRcHeaders.Length);
            _DigitalRcNoOfBoxes1 = 0;
            _DigitalRcNoOfBoxes2 = 0;

            // Remote-control support is known again only after the next parsed readout.
            _RemoteControlCapable = false;

            return 0;
        }

        /// <summary>
        /// Saves the current lists, read through MainWindow.cGarrorioCom, into the XML file at path
        /// and writes the file back. An existing Modul at moduleIndex has its ID, Note and command
        /// values updated; otherwise a complete Modul element is appended. It always returns 0, and
        /// load or save errors propagate to the caller.
        /// </summary>
        public int WriteOffline(string path, int moduleIndex, string id, string comment)
        {
            XmlDocument xDocument = new XmlDocument();
            xDocument.Load(path);

            // If the document's root element is named GARRORIO-ModulCmdList, all of its children
            // are removed, so ChildNodes[moduleIndex] below is null and a fresh Modul is appended.
            XmlElement RootNode = xDocument["GARRORIO-ModulCmdList"];
            if (RootNode != null && RootNode.ChildNodes.Count > 0)
                while (RootNode.ChildNodes.Count > 0) RootNode.RemoveChild(RootNode.FirstChild);

            // MODUL ERKENNEN

            if (xDocument.DocumentElement.ChildNodes[moduleIndex] != null)
            {
                // The children of a Modul are found by position: Commands, ProzessData,
                // StatusInfo, RemoteCtrl, RCio. Only the CCmd entries under Commands are rewritten
                // in this branch.
                XmlNode MyElem = xDocument.DocumentElement.ChildNodes[moduleIndex];
                XmlNode MyCommands = MyElem.FirstChild;
                XmlNode MyProzessData = MyCommands.NextSibling;
                XmlNode MyStatusInfo = MyProzessData.NextSibling;
                XmlNode MyRemote = MyStatusInfo.NextSibling;
                XmlNode MyRCio = MyRemote.NextSibling;

                // ID is written as given here, while the new-module branch appends "(moduleIndex)"
                // to it.
                XmlElement newel = (XmlElement)MyElem;
                newel.SetAttribute("ID", id);
                newel.SetAttribute("Note", comment);

                foreach (LiCommands iitem in MainWindow.cGarrorioCom.ListeCommands)
                {
                    // Type 5 entries are comment lines (see ReCreateCommands) and have no CCmd
                    // element.
                    if (iitem.Type != 5)
                    {
                        // Each command's element is found by its Name attribute, anywhere below
                        // the module's first child.
                        string path4 = "descendant::CCmd[@Name='" + iitem.Name + "']";
                        XmlNode myNode = xDocument.DocumentElement.ChildNodes[moduleIndex].FirstChild.SelectSingleNode(path4);

                        newel = (XmlElement)myNode;
                        // The value of a command lives on its first child, the Para element.
                        XmlElement ParaNode = (XmlElement)(myNode.FirstChild);

                        // Number and combobox entries get all their describing attributes
                        // rewritten; the value goes to Val for a number and to Txt for a combobox.
                        if (iitem.Type == (int)PWclass.Number || iitem.Type == (int)PWclass.Combobox)
                        {
                            newel.SetAttribute("Name", iitem.Name);
                            newel.SetAttribute("AType", iitem.AType.ToString());
                            newel.SetAttribute("Type", iitem.Type.ToString());
                            newel.SetAttribute("Name", iitem.Name);
                            newel.SetAttribute("VList", iitem.VList);
                            newel.SetAttribute("Help", iitem.Help);
                            newel.SetAttribute("VType", iitem.VType.ToString());
                            newel.SetAttribute("Min", iitem.Min.ToString());
                            newel.SetAttribute("Max", iitem.Max.ToString());
                            newel.SetAttribute("GCode", iitem.GCode.ToString());
                            if (iitem.Type == (int)PWclass.Number)
                                ParaNode.SetAttribute("Val", iitem.TextPara);
                            if (iitem.Type == (int)PWclass.Combobox)
                                ParaNode.SetAttribute("Txt", iitem.TextPara);
                        }

                        else if (iitem.Type == (int)PWclass.ANIO)
                        {
                            // ANIO stores its three integers as A, B and C and the mode letter as
                            // X.
                            ParaNode.SetAttribute("A", iitem.AinPara[0].ToString());
                            ParaNode.SetAttribute("B", iitem.AinPara[1].ToString());
                            ParaNode.SetAttribute("C", iitem.AinPara[2].ToString());
                            ParaNode.SetAttribute("X", iitem.AinMode);
                        }

                        else if (iitem.Type == (int)PWclass.PolyKennlinie)
                        {
                            // A curve always has 21 slots, X0/Y0 to X20/Y20, for i from -10 to 10,
                            // while Points holds only the entries from Min/1000 upward. Index
                            // k-10-from equals i-from; for example, Min -5000 gives from -5, so
                            // slot k 5 takes Points[0]. Integer division truncates, so -5500 also
                            // gives -5.
                            int from = iitem.Min / 1000;
                            int k = 0;
                            for (int i = -10; i <= 10; i++)
                            {
                                int x, y;
                                if (i >= from)
                                {
                                    x = iitem.Points[k - 10 - from].Xpoint;
                                    y = iitem.Points[k - 10 - from].Ypoint;
                                }
                                else
                                {
                                    // Slots below the first real point get X = i*1000 and Y =
                                    // i*1000 in this branch.
                                    x = i * 1000;
                                    y = i * 1000;
                                }

                                ParaNode.SetAttribute("X" + k, x.ToString());
                                ParaNode.SetAttribute("Y" + k, y.ToString());
                                k++;
                            }
                        }
                    }
                }
            }


            //New Modul
            else
            {
                // A new module carries ID "id(moduleIndex)", for example "ABC(2)"; ReadOffline
                // strips the bracketed suffix again.
                XmlElement Modul = xDocument.CreateElement("Modul");
                XmlAttribute atr = xDocument.CreateAttribute("Note");
                atr.Value = comment;
                Modul.Attributes.Append(atr);
                atr = xDocument.CreateAttribute("ID");
                atr.Value = id + "(" + moduleIndex + ")";
                Modul.Attributes.Append(atr);

                //Commands
                XmlElement commandsElement = xDocument.CreateElement("Commands");
                // Comment lines of type 5 are skipped, as in the update branch.
                foreach (LiCommands iitem in MainWindow.cGarrorioCom.ListeCommands)
                {
                    if (iitem.Type != 5)
                    {
                        // Every CCmd gets the same attribute set, whatever its type, so
                        // ReadOffline can parse all of them with int.Parse.
                        XmlElement CCmd = xDocument.CreateElement("CCmd");
                        atr = xDocument.CreateAttribute("Name");
                        atr.Value = iitem.Name;
                        CCmd.Attributes.Append(atr);
                        atr = xDocument.CreateAttribute("Type");
                        atr.Value = iitem.Type.ToString();
                        CCmd.Attributes.Append(atr);

                        atr = xDocument.CreateAttribute("AType");
                        atr.Value = iitem.AType.ToString();
                        CCmd.Attributes.Append(atr);

                        atr = xDocument.CreateAttribute("VList");
                        atr.Value = iitem.VList;
                        CCmd.Attributes.Append(atr);
                        atr = xDocument.CreateAttribute("VType");
                        atr.Value = iitem.VType.ToString();
                        CCmd.Attributes.Append(atr);
                        atr = xDocument.CreateAttribute("GCode");
                        atr.Value = iitem.GCode.ToString();
                        CCmd.Attributes.Append(atr);
                        atr = xDocument.CreateAttribute("Min");
                        atr.Value = iitem.Min.ToString();
                        CCmd.Attributes.Append(atr);
                        atr = xDocument.CreateAttribute("Max");
                        atr.Value = iitem.Max.ToString();
                        CCmd.Attributes.Append(atr);
                        atr = xDocument.CreateAttribute("Help");
                        atr.Value = iitem.Help;
                        CCmd.Attributes.Append(atr);

                        // Para is appended for every command, even when no value attribute applies
                        // to its type.
                        XmlElement Para = xDocument.CreateElement("Para");
                        if (iitem.Type == (int)PWclass.Number)
                        {
                            atr = xDocument.CreateAttribute("Val");
                            atr.Value = iitem.TextPara;
                            Para.Attributes.Append(atr);
                        }
                        else if (iitem.Type == (int)PWclass.Combobox)
                        {
                            atr = xDocument.CreateAttribute("Txt");
                            atr.Value = iitem.TextPara;
                            Para.Attributes.Append(atr);
                        }

                        else if (iitem.Type == (int)PWclass.ANIO)
                        {
                            atr = xDocument.CreateAttribute("A");
                            atr.Value = iitem.AinPara[0].ToString();
                            Para.Attributes.Append(atr);
                            atr = xDocument.CreateAttribute("B");
                            atr.Value = iitem.AinPara[1].ToString();
                            Para.Attributes.Append(atr);
                            atr = xDocument.CreateAttribute("C");
                            atr.Value = iitem.AinPara[2].ToString();
                            Para.Attributes.Append(atr);
                            atr = xDocument.CreateAttribute("X");
                            atr.Value = iitem.AinMode;
                            Para.Attributes.Append(atr);
                        }
                        else if (iitem.Type == (int)PWclass.PolyKennlinie)
                        {
                            // Same slot mapping as in the update branch, except that unused slots
                            // get Y = 0.
                            int from = iitem.Min / 1000;
                            int k = 0;
                            for (int i = -10; i <= 10; i++)
                            {
                                int x, y;
                                if (i >= from)
                                {
                                    x = iitem.Points[k - 10 - from].Xpoint;
                                    y = iitem.Points[k - 10 - from].Ypoint;
                                }
                                else
                                {
                                    x = i * 1000;
                                    y = 0;
                                }

                                atr = xDocument.CreateAttribute("X" + k);
                                atr.Value = x.ToString();
                                Para.Attributes.Append(atr);
                                atr = xDocument.CreateAttribute("Y" + k);
                                atr.Value = y.ToString();
                                Para.Attributes.Append(atr);
                                k++;
                            }
                        }

                        // Para becomes the CCmd's first child, which is where ReadOffline and the
                        // update branch look for it.
                        CCmd.AppendChild(Para);
                        commandsElement.AppendChild(CCmd);
                    }
                }
                // Order of appends is Commands, ProzessData, StatusInfo, RemoteCtrl; ReadOffline
                // relies on this order.
                Modul.AppendChild(commandsElement);


                // ProzessData
                XmlElement ProzessDataElement = xDocument.CreateElement("ProzessData");
                // The process value itself is not saved; ReadOffline restores it as 0.
                foreach (LiProzessdaten iitem in MainWindow.cGarrorioCom.ListeProzessData)
                {
                    XmlElement PCmd = xDocument.CreateElement("PCmd");
                    atr = xDocument.CreateAttribute("Name");
                    atr.Value = iitem.Name;
                    PCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("Type");
                    atr.Value = iitem.Type.ToString();
                    PCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("AType");
                    atr.Value = iitem.AType.ToString();
                    PCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("PhysUnit");
                    atr.Value = iitem.PhysUnit;
                    PCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("VType");
                    atr.Value = iitem.VType.ToString();
                    PCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("GCode");
                    atr.Value = iitem.GCode.ToString();
                    PCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("CompFactor");
                    atr.Value = iitem.CompFactor.ToString();
                    PCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("Help");
                    atr.Value = iitem.Help;
                    PCmd.Attributes.Append(atr);
                    ProzessDataElement.AppendChild(PCmd);
                }
                Modul.AppendChild(ProzessDataElement);

                // StatusInfo
                XmlElement StatusinfoElement = xDocument.CreateElement("StatusInfo");
                // Booleans are saved through ToString as "True" or "False", which bool.Parse in
                // ReadOffline accepts.
                foreach (LiStatusinfo iitem in MainWindow.cGarrorioCom.ListeStatusInfo)
                {
                    XmlElement SCmd = xDocument.CreateElement("SCmd");
                    atr = xDocument.CreateAttribute("Name");
                    atr.Value = iitem.Name;
                    SCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("Type");
                    atr.Value = iitem.Type.ToString();
                    SCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("AType");
                    atr.Value = iitem.AType.ToString();
                    SCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("GCode");
                    atr.Value = iitem.GCode.ToString();
                    SCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("BIndex");
                    atr.Value = iitem.BIndex.ToString();
                    SCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("BActive");
                    atr.Value = iitem.BActive.ToString();
                    SCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("BInvers");
                    atr.Value = iitem.BInvers.ToString();
                    SCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("BColor");
                    atr.Value = iitem.BColor.ToString();
                    SCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("Help");
                    atr.Value = iitem.Help;
                    SCmd.Attributes.Append(atr);
                    StatusinfoElement.AppendChild(SCmd);
                }
                Modul.AppendChild(StatusinfoElement);


                // RemoteControl
                XmlElement RemoteElement = xDocument.CreateElement("RemoteCtrl");
                // No RCio element is written, and ReadOffline treats a missing RCio element as an
                // empty list.
                foreach (LiRemotecontrol iitem in MainWindow.cGarrorioCom.ListeRemote)
                {
                    XmlElement RCmd = xDocument.CreateElement("RCmd");
                    atr = xDocument.CreateAttribute("Name");
                    atr.Value = iitem.Name;
                    RCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("Type");
                    atr.Value = iitem.Type.ToString();
                    RCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("AType");
                    atr.Value = iitem.AType.ToString();
                    RCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("VType");
                    atr.Value = iitem.VType.ToString();
                    RCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("GCode");
                    atr.Value = iitem.GCode.ToString();
                    RCmd.Attributes.Append(atr);
                    atr = xDocument.CreateAttribute("Help");
                    atr.Value = iitem.Help;
                    RCmd.Attributes.Append(atr);
                    RemoteElement.AppendChild(RCmd);
                }
                Modul.AppendChild(RemoteElement);

                // The new module goes after any existing ones, so its index equals the previous
                // child count.
                xDocument.DocumentElement.AppendChild(Modul);
            }
            // The file at path is overwritten with the whole modified document.
            xDocument.Save(path);
            return 0;
        }

        /// <summary>
        /// Replaces the lists with the module stored at ModuleIndex in the XML file and returns its
        /// ID without any "(n)" suffix. Siblings are taken by position in the order WriteOffline
        /// writes them. A missing numeric attribute makes int.Parse throw, which propagates to the
        /// caller after the lists have been partly filled.
        /// </summary>
        public string ReadOffline(string path, int ModuleIndex)
        {
            // The lists are emptied before anything is read, so a failed load leaves them empty or
            // partly filled, never mixed with the previous module.
            FlushOD();

            XmlDocument xDocument = new XmlDocument();
            xDocument.Load(path);

            XmlNode ModulNode = xDocument.DocumentElement.ChildNodes[ModuleIndex];
            XmlNode CommandsNode = ModulNode.FirstChild;
            XmlNode ProzessDataNode = CommandsNode.NextSibling;
            XmlNode StatusInfoNode = ProzessDataNode.NextSibling;
            XmlNode RemoteNode = StatusInfoNode.NextSibling;
            XmlNode RCioNode = RemoteNode.NextSibling;

            String id = "";
            if (ModulNode != null)
            {
                id = ModulNode.Attributes["ID"].Value;
                // Checks the last character; "ABC(2)" loses "(2)" at the last "(" and becomes
                // "ABC".
                if (id.Reverse().FirstOrDefault() == ')')
                {
                    int lidx = id.LastIndexOf("(");
                    id = id.Substring(0, lidx);
                }
            }

            // Read Commands
            foreach (XmlNode node in CommandsNode.ChildNodes)
            {
                // Child nodes without attributes are not command entries and are skipped.
                if (node.Attributes.Count > 0)
                {
                    // Commands
                    _listeCommands.Add(new LiCommands
                    {
                        AType = int.Parse(node.Attributes["AType"]?.InnerText),
                        Type = int.Parse(node.Attributes["Type"]?.InnerText),
                        Name = node.Attributes["Name"]?.InnerText,
                        VList = node.Attributes["VList"]?.InnerText,
                        Help = node.Attributes["Help"]?.InnerText,
                        VType = int.Parse(node.Attributes["VType"]?.InnerText),
                        Min = int.Parse(node.Attributes["Min"]?.InnerText),
                        Max = int.Parse(node.Attributes["Max"]?.InnerText),
                        GCode = int.Parse(node.Attributes["GCode"]?.InnerText)
                    });

                    // The entry just added is filled in further according to its type.
                    LiCommands liCommands = _listeCommands[_listeCommands.Count - 1];

                    if (liCommands.Type == (int)PWclass.Number)
                    {
                        // Parsed with the current culture; if parsing fails, NumPara becomes 0
                        // while TextPara keeps the raw text.
                        double.TryParse(node.FirstChild.Attributes["Val"]?.InnerText, out double NumPara);
                        liCommands.NumPara = NumPara;
                        liCommands.TextPara = node.FirstChild.Attributes["Val"]?.InnerText;
                    }

                    // Options come from VList split on "|". If the options contain "EXP" or "ALL",
                    // that word replaces the stored text; "ALL" is checked last, so it wins when
                    // both are present.
                    if (liCommands.Type == (int)PWclass.Combobox)
                    {
                        liCommands.TextPara = node.FirstChild.Attributes["Txt"]?.InnerText;

                        liCommands.Options = liCommands.VList.Split(
                        stringSeparators, StringSplitOptions.None);

                        liCommands.NoOfOptions = liCommands.Options.Length;

                        if (liCommands.Options.Any(x => x.Equals("EXP")))
                        {
                            liCommands.TextPara = "EXP";
                        }
                        if (liCommands.Options.Any(x => x.Equals("ALL")))
                        {
                            liCommands.TextPara = "ALL";
                        }
                    }

                    // X values "0", "V" and "U" map to mode "U", and any other value, including a
                    // missing one, maps to "I". The display text joins A, B, C and X with two
                    // spaces, for example "10  20  30  U".
                    if (liCommands.Type == (int)PWclass.ANIO)
                    {
                        liCommands.AinPara[0] = short.Parse(node.FirstChild.Attributes["A"]?.InnerText);
                        liCommands.AinPara[1] = short.Parse(node.FirstChild.Attributes["B"]?.InnerText);
                        liCommands.AinPara[2] = short.Parse(node.FirstChild.Attributes["C"]?.InnerText);
                        if (node.FirstChild.Attributes["X"]?.InnerText == "0" ||
                            node.FirstChild.Attributes["X"]?.InnerText == "V" ||
                            node.FirstChild.Attributes["X"]?.InnerText == "U") liCommands.AinMode = "U";
                        else liCommands.AinMode = "I";
                        liCommands.TextPara = node.FirstChild.Attributes["A"]?.InnerText + "  " + 
                            node.FirstChild.Attributes["B"]?.InnerText + "  " + 
                            node.FirstChild.Attributes["C"]?.InnerText + "  " +
                            node.FirstChild.Attributes["X"]?.InnerText;
                    }

                    // Only slots from Min/1000 to 10 become points. For example, Min -3000 gives
                    // from -3, so attributes X7/Y7 to X20/Y20 make 14 points.
                    if (liCommands.Type == (int)PWclass.PolyKennlinie)
                    {
                        int from = liCommands.Min / 1000;
                        for (int i = -10; i <= 10; i++)
                        {
                            if (i >= from)
                            {
                                liCommands.Points.Add(new LiPoints
                                {
                                    Name = liCommands.Name + ":" + i,
                                    Xpoint = short.Parse(node.FirstChild.Attributes["X" + (i + 10)]?.InnerText),
                                    Ypoint = short.Parse(node.FirstChild.Attributes["Y" + (i + 10)]?.InnerText)
                                });
                            }
                        }
                        // Curves show a fixed caption instead of a value.
                        liCommands.TextPara = "characteristic curve";

                    }
                }
            }

            //Read ProzessData
            foreach (XmlNode node in ProzessDataNode.ChildNodes)
            {
                // The stored GCode is ignored: every process entry gets GCode 0xFFBC and Value 0.
                _listeProzessData.Add(new LiProzessdaten
                {
                    AType = int.Parse(node.Attributes["AType"]?.InnerText),
                    Type = int.Parse(node.Attributes["Type"]?.InnerText),
                    Name = node.Attributes["Name"]?.InnerText,
                    PhysUnit = node.Attributes["PhysUnit"]?.InnerText,
                    Help = node.Attributes["Help"]?.InnerText,
                    VType = int.Parse(node.Attributes["VType"]?.InnerText),
                    CompFactor = int.Parse(node.Attributes["CompFactor"]?.InnerText),
                    GCode = 0xFFBC,
                    Value = 0
                });
            }


            //Read StatusInfo
            foreach (XmlNode node in StatusInfoNode.ChildNodes)
            {
                // BIndex and BColor must fit in a byte, or byte.Parse throws.
                _listeStatusInfo.Add(new LiStatusinfo
                {
                    AType = int.Parse(node.Attributes["AType"]?.InnerText),
                    Type = int.Parse(node.Attributes["Type"]?.InnerText),
                    Name = node.Attributes["Name"]?.InnerText,
                    BIndex = byte.Parse(node.Attributes["BIndex"]?.InnerText),
                    BActive = bool.Parse(node.Attributes["BActive"]?.InnerText),
                    BInvers = bool.Parse(node.Attributes["BInvers"]?.InnerText),
                    BColor = byte.Parse(node.Attributes["BColor"]?.InnerText),
                    Help = node.Attributes["Help"]?.InnerText
                });
            }

            //Read Remote
            foreach (XmlNode node in RemoteNode.ChildNodes)
            {
                // Remote entries keep only the fields listed here; Min, Max and AnzName keep their
                // defaults.
                _listeRemote.Add(new LiRemotecontrol
                {
                    AType = int.Parse(node.Attributes["AType"]?.InnerText),
                    Type = int.Parse(node.Attributes["Type"]?.InnerText),
                    Name = node.Attributes["Name"]?.InnerText,
                    VType = int.Parse(node.Attributes["VType"]?.InnerText),
                    Help = node.Attributes["Help"]?.InnerText
                });
            }

            //Read RCio
            if (RCioNode != null)
                foreach (XmlNode node in RCioNode.ChildNodes)
                {
                    // RCio entries are read only when the Modul has a sixth child.
                    _listeRCio.Add(new LiRCio
                    {
                        AType = int.Parse(node.Attributes["AType"]?.InnerText),
                        Type = int.Parse(node.Attributes["Type"]?.InnerText),
                        Name = node.Attributes["Name"]?.InnerText,
                        VType = int.Parse(node.Attributes["VType"]?.InnerText),
                        Help = node.Attributes["Help"]?.InnerText
                    });
                }

            // Returns "" only when ModulNode is null.
            return id;
        }

        /// <summary>
        /// Return availible Serial Ports
        /// </summary>
        public string[] GetPorts()
        {
            // The names the operating system reports at this moment; the array can be empty.
            return SerialPort.GetPortNames();
        }

        public string GetPort()
        {
            // The name set by the last Open, or the SerialPort default before that.
            return myserP.PortName;
        }

        /// <summary>
        /// Open Serial Port
        /// </summary>
        /// <returns>Returns Baudrate after Autobaud, negative return if error
        /// -1) no connection to module, -2) Port in use, -3) Port init or open fail</returns>
        public int Open(string port, int ChosenBaudRate, bool autoBaud, bool autoID)
        {
            // SerialPort refuses a change of PortName while the port is open, so it is closed
            // first.
            if (myserP.IsOpen)
                myserP.Close();

            myserP.PortName = port;

            if (autoBaud)
            {
                // From here the handler only collects raw bytes into _inbuf, which the probe below
                // inspects.
                _flgAutobaud = true;
                try
                {
                    myserP.Open();
                    int i;
                    // For each rate a CR is written, then the code waits 150 ms and inspects what
                    // the handler collected. Changing BaudRate on an open port is allowed.
                    for (i = 0; i < 5; i++)
                    {
                        _inbuf = "";
                        myserP.DiscardInBuffer();
                        myserP.BaudRate = _baudrates[i];
                        myserP.Write("\r");
                        Thread.Sleep(150);
                        // A '>' at 19200 is taken as a half-duplex module; at any other rate a
                        // reply containing "\r\n" means full duplex. At 19200 the half-duplex test
                        // runs first, so a reply containing both markers takes this path.
                        if (myserP.BaudRate == 19200 && _inbuf.Contains(">"))
                        {
                            myserP.DiscardInBuffer();
                            _baud = myserP.BaudRate;
                            _flgAutobaud = false;
                            _inbuf = "";

                            // At 19200 this yields 7 ticks.
                            CalcTimeoutLimit(_baud);
                            _halfDuplex = true;

                            // With _halfDuplex already true, SendCommand uses the echo-checked
                            // path, and the answer arrives in _returnbuf.
                            if (autoID)
                            {
                                _returnbuf = "";
                                SendCommand("ID");

                                // Spins until the 20 ms timer first elapses, then resets the flag
                                // for the next wait.
                                autobaudtimer.Start();
                                while (!_flgTimeoutAutoB) ;
                                _flgTimeoutAutoB = false;
                                autobaudtimer.Stop();

                                // The port name is padded to five characters ("COM3" becomes "COM3
                                // "). The ID has CR, LF, the echoed "ID " and the prompt removed,
                                // and anything longer than 30 characters is replaced by "No ID".
                                Ports item = new Ports { Port = string.Format("{0,-5}", port), ID = _returnbuf.Replace("\n", "") };
                                item.ID = item.ID.Replace("\r", "");
                                item.ID = item.ID.Replace("ID ", "");
                                item.ID = item.ID.Replace(">", "");
                                if (item.ID.Length > 30)
                                {
                                    item.ID = "No ID";
                                }
                                ListePorts.Add(item);
                            }
                            else
                            {
                                Ports item = new Ports { Port = string.Format("{0,-5}", port) };
                                ListePorts.Add(item);
                            }
                            // The half-duplex path returns 19200 and never switches to
                            // ChosenBaudRate.
                            return _baud;
                        }
                        else if (_inbuf.Contains("\r\n"))
                        {
                            // A full-duplex module answered at the current probe rate.
                            _halfDuplex = false;

                            if (autoID)
                            {
                                // _flgAutobaud is still true, so the reply to "ID" collects in
                                // _inbuf instead of going through command parsing.
                                _inbuf = "";
                                myserP.Write("ID\r");

                                autobaudtimer.Start();
                                while (!_flgTimeoutAutoB) ;
                                _flgTimeoutAutoB = false;
                                autobaudtimer.Stop();

                                // Same cleanup and 30-character limit as in the half-duplex
                                // branch.
                                Ports item = new Ports { Port = string.Format("{0,-5}", port), ID = _inbuf.Replace("\n", "") };
                                item.ID = item.ID.Replace("\r", "");
                                item.ID = item.ID.Replace("ID ", "");
                                item.ID = item.ID.Replace(">", "");
                                if (item.ID.Length > 30)
                                {
                                    item.ID = "No ID";
                                }
                                ListePorts.Add(item);
                            }
                            else
                            {
                                Ports item = new Ports { Port = string.Format("{0,-5}", port) };
                                ListePorts.Add(item);
                            }

                            // A positive ChosenBaudRate that differs from the detected rate makes
                            // the module switch rates first.
                            if (myserP.BaudRate != ChosenBaudRate && ChosenBaudRate > 0)
                            {
                                // Port schliessen und wieder öffnen mit Start Baudrate
                                myserP.Close();
                                // Reopened at the detected rate so that the BR command is
                                // understood.
                                myserP.Open();
                                _inbuf = "";
                                myserP.DiscardInBuffer();

                                // Moduleneustart
                                int tempBaud = ChosenBaudRate / 9600;
                                // The argument is a multiple of 9600: 57600 sends "BR 6" and
                                // 115200 sends "BR 12"; rates that are not multiples are
                                // truncated.
                                myserP.Write("BR " + tempBaud.ToString() + "\r");
                                // Gives the module about 20 ms to act on the rate change.
                                autobaudtimer.Start();
                                while (!_flgTimeoutAutoB);
                                _flgTimeoutAutoB = false;
                                autobaudtimer.Stop();

                                // Port schliessen und wieder öffnen mit neuer Baudrate
                                myserP.BaudRate = ChosenBaudRate;

                                while (myserP.BaudRate != ChosenBaudRate) ;

                                // Reopened and set to the new rate before probing.
                                myserP.Close();
                                myserP.Open();
                                myserP.BaudRate = ChosenBaudRate;
                                myserP.DiscardInBuffer();
                                _inbuf = "";
                                // A CR at the new rate must produce "\r\n" before the 20 ms timer
                                // elapses.
                                myserP.Write("\r");
                                autobaudtimer.Start();
                                while (!_inbuf.Contains("\r\n") && !_flgTimeoutAutoB);
                                autobaudtimer.Stop();
                                // No reply at the new rate: the port is closed and -5 is returned,
                                // a code the summary above does not list.
                                if (_flgTimeoutAutoB)
                                {
                                    myserP.Close();
                                    _flgAutobaud = false;
                                    _inbuf = "";
                                    return -5;
                                }
                                // Reopened once more at ChosenBaudRate with the timeout flag
                                // cleared.
                                myserP.Close();
                                myserP.Open();
                                myserP.BaudRate = ChosenBaudRate;
                                _flgTimeoutAutoB = false;
                            }
                            // Common exit: clearing _flgAutobaud hands incoming data to the
                            // mode-specific parsing, and the timeout limit follows the final rate.
                            myserP.DiscardInBuffer();
                            _baud = myserP.BaudRate;
                            _flgAutobaud = false;
                            _inbuf = "";

                            CalcTimeoutLimit(_baud);
                            return _baud;
                        }
                    }
                    // None of the five probed rates answered, so the port is listed unpadded, with
                    // "No ID" when IDs were requested, and the method goes on to close the port
                    // and return -1.
                    if (i == 5)
                    {
                        Ports item = new Ports { Port = port };
                        if (autoID)
                        {
                            item.ID = "No ID";
                        }
                        ListePorts.Add(item);
                    }
                }
                catch (Exception)
                {
                    // Any exception in the probe, such as a port in use, ends here with -2.
                    return -2;
                }
                // Reached only after all probes failed.
                myserP.Close();
                _flgAutobaud = false;
                _inbuf = "";
                return -1;
            }
            else
            {
                try
                {
                    // Without autobaud the rate is trusted as given, and no probe or ID query is
                    // sent.
                    myserP.BaudRate = ChosenBaudRate;
                    myserP.Open();
                    _baud = myserP.BaudRate;
                }
                catch (Exception)
                {
                    _inbuf = "";
                    // Invalid rates and open failures both end in -3.
                    return -3;
                }
                _inbuf = "";

                CalcTimeoutLimit(_baud);
                return _baud;
            }
        }

        /// <summary>
        /// Maps a rate to a tick limit; each tick is 900 ms and a wait fails once the limit is
        /// exceeded. 9600 and 19200 give 7 (failure at the eighth tick, about 7.2 s), 115200 gives
        /// 2 (about 2.7 s), and any rate not listed, such as 256000, gives 6.
        /// </summary>
        private void CalcTimeoutLimit(int baud)
        {
            switch (baud)
            {
                case 9600:
                    _timeoutLimit = 7;
                    break;
                case 19200:
                    _timeoutLimit = 7;
                    break;
                case 38400:
                    _timeoutLimit = 4;
                    break;
                case 57600:
                    _timeoutLimit = 3;
                    break;
                case 115200:
                    _timeoutLimit = 2;
                    break;
                default:
                    _timeoutLimit = 6;
                    break;
            }
        }

        /// <summary>
        /// Close serial port
        /// </summary>
        /// <returns>Status</returns>
        public int Close()
        {
            // Returns 1 when an open port was closed, and -1 when it was already closed or Close
            // threw.
            try
            {
                if (myserP.IsOpen)
                {
                    myserP.Close();
                    return (1);
                }
                else
                    return (-1);
            }
            catch
            {
                return (-1);
            }
        }

        /// <summary>
        /// Clear serial port buffer
        /// </summary>
        /// <return> Returns immeadiately </return>
        public void DiscardInBuffer()
        {
            // Drops bytes not yet read from the port; text already moved into _inbuf is kept.
            myserP.DiscardInBuffer();
        }

        /// <summary>
        /// Send a command asynchron 
        /// </summary>
        public string SendCommandAsync(string befehl)
        {
            // Same exchange as SendCommand, but Comtimer is not enabled here; unless startComtimer
            // was called, _comTimerTicks never advances and the wait ends only when an answer
            // arrives.
            _returnbuf = "";
            _waitingForAnswer = true;

            try
            {
                _comTimerTicks = 0;

                // Readout mode makes the handler store the reply in ReadOut. Here READOUT is sent
                // without the " 1" argument that SendCommand adds.
                if (befehl.ToUpper() == "READOUT")
                {
                    _shellMode = false;
                    _commandMode = false;
                    _fwUpdateMode = false;
                    _readoutMode = true;

                    _inbuf = "";
                    // A readout is long, so twice the normal number of ticks is allowed.
                    _timeoutLimitAct = _timeoutLimit * 2;

                    if (!_halfDuplex)
                    {
                        myserP.Write(befehl + "\r");
                    }
                    else
                    {
                        SendHdCommand(befehl);
                    }
                } // if readout
                else
                {
                    _shellMode = false;
                    _commandMode = true;
                    _fwUpdateMode = false;
                    _readoutMode = false;

                    // Remembered so the handler can strip the echoed command from the reply.
                    _ActualCommand = befehl;
                    _timeoutLimitAct = _timeoutLimit;

                    if (!_halfDuplex)
                    {
                        _inbuf = "";
                        myserP.Write(befehl + "\r");
                    }
                    else
                    {
                        _inbuf = "";
                        // A half-duplex echo timeout aborts before the CR is sent.
                        if (SendHdCommand(befehl) < 0) { return "ERROR!!"; }
                    }
                } //else readout


                // Polls every 5 ms until the handler clears the flag or the tick count passes the
                // limit.
                while (_waitingForAnswer)
                {
                    if (_comTimerTicks > _timeoutLimitAct)
                    {
                        // time out error
                        return "ERROR!!";
                    }
                    Thread.Sleep(5);
                }

                return _returnbuf;
            }
            catch (Exception)
            {
                // Exceptions from writing, such as on a closed port, are reported as the same
                // error text.
                return "ERROR!!";
            }
        }


        /// <summary>
        /// Reads a reply synchronously. The handler is detached so it cannot consume the bytes,
        /// befehl is written exactly as given with no CR added, and single characters are read
        /// until a '&gt;' arrives. ReadChar blocks according to the port's ReadTimeout. The handler
        /// is attached again before returning.
        /// </summary>
        public string SendCommandAndWaitForResult(string befehl)
        {
            myserP.DataReceived -= DataReceivedHandler;

            myserP.Write(befehl);
            string returnStr = "";
            while (true)
            {
                // ReadChar decodes one character with the port's ISO-8859-1 encoding, so each byte
                // becomes one char.
                char Zeichen = (char)myserP.ReadChar();
                returnStr += Zeichen.ToString();
                if (Zeichen == '>')
                    break;
            }

            myserP.DataReceived += DataReceivedHandler;

            return returnStr;
        }

        /// <summary>
        /// Start command timer
        /// </summary>
        public void startComtimer()
        {
            // Needed before SendCommandAsync or SendString if their timeouts are to fire.
            Comtimer.Enabled = true;
        }

        /// <summary>
        /// Stop command timer
        /// </summary>
        public void stopComtimer()
        {
            Comtimer.Enabled = false;
        }

        /// <summary>
        /// True from the start of a command until the handler has delivered its answer; a timed-out
        /// command leaves it true.
        /// </summary>
        public bool PortIsBusy()
        {
            return _waitingForAnswer;
        }

        /// <summary>
        /// Send a command and wait for answer
        /// </summary>
        /// <returns>Answer of the module</returns>
        public string SendCommand(string befehl, string modulid = "")
        {
            // Order matters: the timer is enabled and the counters and _returnbuf are reset before
            // the mode flag and the write, so no answer from the handler is lost or counted
            // against a stale timeout. The finally block disables the timer on every exit,
            // including the early "ERROR!!" returns.
            try
            {
                Comtimer.Enabled = true;

                _returnbuf = "";
                _comTimerTicksbusy = 0;
                _comTimerTicks = 0;
                _waitingForAnswer = true;

                if (befehl.ToUpper() == "READOUT")
                {
                    // Cleared so that a readout which times out leaves nothing stale for
                    // ReCreateCommands to parse.
                    ReadOut = "";

                    _shellMode = false;
                    _commandMode = false;
                    _fwUpdateMode = false;
                    _readoutMode = true;

                    _inbuf = "";
                    // A readout gets twice the normal number of ticks.
                    _timeoutLimitAct = _timeoutLimit * 2;

                    if (!_halfDuplex)
                    {
                        // In full duplex the " 1" argument is left out only when modulid has
                        // exactly six characters; half duplex always sends it.
                        if ((modulid != "") && (modulid.Length == 6))
                            myserP.Write(befehl + "\r");
                        else myserP.Write(befehl + " 1\r");
                    }
                    else
                    {
                        SendHdCommand(befehl + " 1");
                    }
                } // if readout
                else
                {
                    _shellMode = false;
                    _commandMode = true;
                    _fwUpdateMode = false;
                    _readoutMode = false;

                    // The handler strips "command " from the full-duplex reply using this text.
                    _ActualCommand = befehl;
                    _timeoutLimitAct = _timeoutLimit;

                    if (!_halfDuplex)
                    {
                        _inbuf = "";
                        myserP.Write(befehl + "\r");
                    }
                    else
                    {
                        _inbuf = "";
                        // The echo loop in SendHdCommand needs the timer started above, since it
                        // measures its timeout in the same ticks.
                        if (SendHdCommand(befehl) < 0) { return "ERROR!!"; }
                    }
                } //else readout


                // Readouts poll every 10 ms and other commands every 5 ms; either way the wait
                // ends on the handler's flag or when the tick count passes the limit.
                while (_waitingForAnswer)
                {
                    if (_comTimerTicks > _timeoutLimitAct)
                    {
                        // time out error
                        return "ERROR!!";
                    }
                    if (befehl.ToUpper() == "READOUT")
                        Thread.Sleep(10);
                    else
                        Thread.Sleep(5);
                }

                return _returnbuf;
            }
            catch (Exception)
            {
                Comtimer.Enabled = false;
                return "ERROR!!";
            }
            finally
            {
                // Runs after the return value has been chosen, so the timer is off whenever this
                // method is not waiting.
                Comtimer.Enabled = false;
            }
        }

        /// <summary>
        /// Writes a command one byte at a time for a half-duplex module. After each byte it waits
        /// until the handler accepts the echo, reports garbage, or the tick count reaches
        /// _timeoutLimitAct, and a timeout returns -1. After the last byte the echo state is
        /// cleared and the closing CR is sent, so the handler starts collecting the answer. The
        /// ticks advance only while Comtimer is running.
        /// </summary>
        public int SendHdCommand(string befehl)
        {
            // ASCII gives exactly one byte per character, turning non-ASCII characters into '?',
            // so index i matches befehl.Length.
            byte[] sendBytes = Encoding.ASCII.GetBytes(befehl);

            _HdPreCommand = true;

            HdGarbage = false;

            for (int i = 0; i < befehl.Length; i++)
            {
                _HdRecieved = false;
                _HdOutChar = (char)sendBytes[i];
                myserP.Write(sendBytes, i, 1);
                // Garbage ends the wait early, but the loop still goes on to the next character;
                // only a timeout aborts it.
                while (!_HdRecieved && _comTimerTicks < _timeoutLimitAct)
                {
                    if (HdGarbage)
                    {
                        break;
                    }
                    Thread.Sleep(5);
                }

                // A timeout returns -1 without sending the CR, so the module is left with a
                // partial command.
                if (_comTimerTicks >= _timeoutLimitAct) { return -1; }
                _HdRecieved = false;
            }
            // Drops echo leftovers before the answer starts arriving.
            _inbuf = "";

            // This must come before the CR, or the handler would treat the answer as more echo.
            _HdPreCommand = false;

            myserP.Write("\r");

            return 0;
        }

        /// <summary>
        /// Sends text typed in the terminal-style shell, with the answer arriving through
        /// ByteReceived. Only the shell and command flags change here, unlike the ShellMode setter,
        /// which also clears the readout and firmware flags. In full duplex the text is simply
        /// written. In half duplex the code waits until the handler reports the echo and throws a
        /// translated error after twice the normal tick limit, counting ticks only while Comtimer
        /// runs.
        /// </summary>
        public void SendString(string c)
        {
            _shellMode = true;
            _commandMode = false;

            if (!_halfDuplex)
            {
                try
                {
                    myserP.Write(c);
                }
                catch (Exception)
                {
                    throw;
                }
            }
            else
            {
                // The tick counter is reset so the doubled limit measures from this write.
                _timeoutLimitAct = _timeoutLimit * 2;
                _comTimerTicks = 0;
                _HdRecieved = false;

                // The handler removes this string from the echoed text and treats a single
                // returned character as an echo.
                _HdOutString = c;

                // The whole string is written at once; per-character echo checking is done only by
                // SendHdCommand and SendFwString.
                myserP.Write(c);

                while (!_HdRecieved)
                {
                    Thread.Sleep(5);
                    if (_comTimerTicks >= _timeoutLimitAct)
                    {
                        // The message text is looked up in the current LanguageDictionary under
                        // "SbiConStatusDisconnectedError".
                        throw new Exception(LanguageDictionary.Current.Translate<string>("SbiConStatusDisconnectedError", "Content"));
                    }
                }

                _HdRecieved = false;
            }
        }

        /// <summary>
        /// Firmware-update counterpart of SendHdCommand. In half duplex each byte waits for the
        /// handler's echo report, with no timeout and no closing CR; in full duplex the string is
        /// written in one call. In firmware update mode the handler also reports garbage or a lone
        /// "\r" as received, which lets this loop move on.
        /// </summary>
        public void SendFwString(string c)
        {
            if (_halfDuplex)
            {
                HdGarbage = false;
                byte[] sendBytes = Encoding.ASCII.GetBytes(c);

                _HdPreCommand = true;
                for (int i = 0; i < c.Length; i++)
                {
                    _HdRecieved = false;
                    _HdOutChar = (char)sendBytes[i];
                    myserP.Write(sendBytes, i, 1);
                    // There is no tick check, so this returns only once the handler sets
                    // _HdRecieved.
                    while (!_HdRecieved)
                    {
                        Thread.Sleep(5);
                    }

                    _HdRecieved = false;
                }
                // Clears echo leftovers so that later binary data is reported on its own.
                _inbuf = "";

                // Hands incoming data back to the binary branch of the firmware handler.
                _HdPreCommand = false;
            }
            else
            {
                myserP.Write(c);
            }
        }

        /// <summary>
        /// Writes without any echo check; clearing HdGarbage only resets the garbage flag.
        /// </summary>
        public void SendFwSingleChar(string c)
        {
            HdGarbage = false;
            myserP.Write(c);
        }

        /// <summary>
        /// Writes s bytes of c starting at offset i, with no echo check.
        /// </summary>
        public void SendFwArray(byte[] c, int i, int s)
        {
            HdGarbage = false;
            myserP.Write(c, i, s);
        }

        /// <summary>
        /// Refreshes the value of every command in _listeCommands by querying the module with each
        /// name. When at least one non-combobox entry has VType 25 it uses the " F" float form
        /// handled here; otherwise it delegates to QueeryAllValuesOld. Unless DontLookForMode is
        /// true or a MODE entry was seen, a MODE entry built from "MODE ?" is appended. It returns
        /// 1 on success and -1 on any exception, which leaves earlier items updated.
        /// </summary>
        public int QueeryAllValues(bool DontLookForMode)
        {
            string returnbuf;
            bool ModeInList = DontLookForMode;
            try
            {
                if (_listeCommands.Any(x => x.VType == 25 && x.Type != (int)PWclass.Combobox))
                {
                    foreach (LiCommands iitem in _listeCommands)
                    {
                        // Comment lines of type 5 have no value to query.
                        if (iitem.Type == 5)
                            continue;

                        string returnStr = string.Empty;
                        // A 30 ms pause comes before every query.
                        Thread.Sleep(30);

                        // The " F" suffix asks for a float value of a VType 25 parameter.
                        if (iitem.VType == 25 && iitem.Type != (int)PWclass.Combobox)
                            returnStr = iitem.Name + " F";
                        else
                            returnStr = iitem.Name;

                        returnbuf = SendCommand(returnStr);
                        // In full duplex the handler has already removed "name F ", so these
                        // replacements usually find nothing; they clear any echo that remains.
                        returnbuf = returnbuf.Replace(iitem.Name, "").Replace(returnStr, "");

                        // Float replies are reformatted in the current culture. For example, "1.5"
                        // contains '.' and is passed through float.Parse and ToString, giving
                        // "1.5" or "1,5", while "2" has no '.', ',' or 'E' and becomes "2.0" or
                        // "2,0". A reply that is not a number, such as "ERROR!!", throws here and
                        // ends the whole query with -1.
                        if (returnStr.Contains(" ") && returnStr.Split(' ')[1] == "F")
                            iitem.TextPara = returnbuf.Contains("E") || returnbuf.Contains("e") || returnbuf.Contains(".") || returnbuf.Contains(",") ? float.Parse(returnbuf, CultureInfo.InvariantCulture).ToString() : float.Parse(returnbuf, CultureInfo.InvariantCulture).ToString("0.0");
                        else
                            iitem.TextPara = returnbuf.Trim();

                        // A reply such as "0.000" comes out of ToString as "0" and is shown as
                        // "0.0" or "0,0" to match the other floats.
                        if (iitem.VType == 25 && iitem.Type != (int)PWclass.Combobox && iitem.TextPara == "0")
                        {
                            if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                iitem.TextPara = "0.0";
                            else
                                iitem.TextPara = "0,0";
                        }

                        // NumPara is set only when parsing succeeds, so a failed parse keeps the
                        // previous number.
                        if (iitem.Type == (int)PWclass.Number)
                        {
                            if (iitem.VType == 25 && iitem.Type != (int)PWclass.Combobox)
                            {
                                // For VType 25 in a comma culture, '.' in the reply is replaced by
                                // ',' before parsing with the current culture.
                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                {
                                    if (double.TryParse(returnbuf, out double NumPara))
                                    {
                                        iitem.NumPara = NumPara;
                                    }
                                }
                                else if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
                                {
                                    if (double.TryParse(returnbuf.Replace(".", ","), out double NumPara))
                                    {
                                        iitem.NumPara = NumPara;
                                    }
                                }
                            }
                            else
                            {
                                // Number parameters of other VTypes must be integers; a decimal
                                // reply leaves NumPara unchanged.
                                if (int.TryParse(returnbuf, out int NumPara))
                                {
                                    iitem.NumPara = NumPara;
                                }
                            }
                        }

                        if (iitem.Type == (int)PWclass.ANIO)
                        {
                            if (returnbuf != "")
                            {
                                returnbuf = Regex.Replace(returnbuf, @"\s+", " ");
                                string[] res = returnbuf.Split(stringSeparators_space, StringSplitOptions.None);
                                if (int.TryParse(res[0], out int NumPara))
                                {
                                    iitem.AinPara[0] = (short)NumPara;
                                }
                                if (int.TryParse(res[1], out NumPara))
                                {
                                    iitem.AinPara[1] = (short)NumPara;
                                }
                                if (int.TryParse(res[2], out NumPara))
                                {
                                    iitem.AinPara[2] = (short)NumPara;
                                }
                                if (res[3] == "U")
                                    iitem.AinMode = "U";
                                else if (res[3] == "I")
                                    iitem.AinMode = "I";
                                else
                                    iitem.AinMode = res[3];
                                iitem.TextPara = returnbuf.Replace("U", "V").Replace("I", "C");
                            }
                        }

                        // Curve points are fetched with one extra command per point.
                        if (iitem.Type == (int)PWclass.PolyKennlinie)
                        {
                            QueeryCCValues(iitem);
                        }

                        // A MODE entry already in the list prevents the synthetic one from being
                        // added below.
                        if (iitem.Name == "MODE")
                        {
                            ModeInList = true;
                        }
                    }

                    // Check for MODE manually
                    if (!ModeInList)
                    {
                        // Appended only after the loop, so the list is not modified while being
                        // enumerated; the mode names are the space-separated words of the reply to
                        // "MODE ?".
                        string Modes = SendCommand("MODE ?");
                        _listeCommands.Add(new LiCommands
                        {
                            AType = 3,
                            Type = 1,
                            Name = "MODE",
                            VList = Modes,
                            Help = "",
                            VType = 8,
                            Min = 128,
                            Max = 0,
                            GCode = int.MaxValue
                        });

                        // The options are split on single spaces, so double spaces in the reply
                        // produce empty options.
                        LiCommands mode = _listeCommands[_listeCommands.Count - 1];
                        mode.Options = mode.VList.Split(
                        stringSeparators_space, StringSplitOptions.None);
                        mode.NoOfOptions = mode.Options.Length;
                    }

                    return 1;
                }
                else
                {
                    // Without any VType 25 entries the older protocol form is used for the whole
                    // list.
                    return QueeryAllValuesOld(DontLookForMode);
                }
            }
            catch (Exception)
            {
                // Any failure, including a parse exception on an error reply, ends with -1 and
                // leaves earlier items updated.
                return -1;
            }
        }

        /// <summary>
        /// Older form of the value query: each name is sent without " F" and with no pause.
        /// TextPara changes only when the reply is not empty, Number parameters are parsed as
        /// double whatever their VType, and ANIO keeps the raw mode letter and raw text without U/I
        /// replacement. MODE handling and return codes match QueeryAllValues.
        /// </summary>
        public int QueeryAllValuesOld(bool DontLookForMode)
        {
            string returnbuf;
            bool ModeInList = DontLookForMode;

            try
            {
                foreach (LiCommands iitem in _listeCommands)
                {
                    if (iitem.Type == 5)
                        continue;

                    // The full-duplex handler has already stripped "name "; the Replace below
                    // removes any echo that remains.
                    returnbuf = SendCommand(iitem.Name);

                    returnbuf = returnbuf.Replace(iitem.Name, "");
                    if (returnbuf != "") iitem.TextPara = returnbuf.Trim();

                    // Culture handling matches QueeryAllValues: in a comma culture '.' is replaced
                    // before parsing, and a failed parse keeps NumPara.
                    if (iitem.Type == (int)PWclass.Number)
                    {
                        if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                        {
                            if (double.TryParse(returnbuf, out double NumPara))
                            {
                                iitem.NumPara = NumPara;
                            }
                        }
                        else if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
                        {
                            if (double.TryParse(returnbuf.Replace(".", ","), out double NumPara))
                            {
                                iitem.NumPara = NumPara;
                            }
                        }
                    }


                    // Needs four space-separated fields after whitespace is collapsed; fewer throw
                    // and end the query with -1.
                    if (iitem.Type == (int)PWclass.ANIO)
                    {
                        if (returnbuf != "")
                        {
                            returnbuf = Regex.Replace(returnbuf, @"\s+", " ");
                            String[] res = returnbuf.Split(stringSeparators_space, StringSplitOptions.None);
                            if (int.TryParse(res[0], out int NumPara))
                            {
                                iitem.AinPara[0] = (short)NumPara;
                            }
                            if (int.TryParse(res[1], out NumPara))
                            {
                                iitem.AinPara[1] = (short)NumPara;
                            }
                            if (int.TryParse(res[2], out NumPara))
                            {
                                iitem.AinPara[2] = (short)NumPara;
                            }
                            // The mode is stored exactly as the module sent it.
                            iitem.AinMode = res[3];
                            iitem.TextPara = returnbuf;
                        }
                    }

                    if (iitem.Type == (int)PWclass.PolyKennlinie)
                    {
                        QueeryCCValues(iitem);
                    }

                    if (iitem.Name == "MODE")
                    {
                        ModeInList = true;
                    }
                }

                // Check for MODE manually
                if (!ModeInList)
                {
                    // Same synthetic MODE entry as in QueeryAllValues.
                    string Modes = SendCommand("MODE ?");
                    _listeCommands.Add(new LiCommands
                    {
                        AType = 3,
                        Type = 1,
                        Name = "MODE",
                        VList = Modes,
                        Help = "",
                        VType = 8,
                        Min = 128,
                        Max = 0,
                        GCode = int.MaxValue
                    });

                    LiCommands mode = _listeCommands[_listeCommands.Count - 1];
                    mode.Options = mode.VList.Split(
                    stringSeparators_space, StringSplitOptions.None);
                    mode.NoOfOptions = mode.Options.Length;
                }

                return 1;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Like QueeryAllValues, but only for commands whose GCode matches the category mask acode.
        /// If no selected entry has VType 25, it falls back to QueeryAllValuesOld, which queries
        /// the whole _listeCommands rather than just the selection. The MODE entry, when needed, is
        /// appended to _listeCommands itself.
        /// </summary>
        public int QueeryAllValuesCategorySwitch(bool DontLookForMode, int acode)
        {
            string returnbuf;
            bool ModeInList = DontLookForMode;


            List<LiCommands> categoryliste = new List<LiCommands>();
            foreach (LiCommands iitem in _listeCommands)
            {
                // The low 24 bits of GCode must share a bit with acode. The high 8 bits must
                // either share a bit with acode or be zero. For example, GCode 0x5 with acode 0x4
                // is selected, while GCode 0x01000002 with acode 0x2 is skipped because its high
                // byte is set but not in acode.
                if ((iitem.GCode & 0xFFFFFF & acode) > 0)
                {
                    if (((iitem.GCode & 0xFF000000) & acode) > 0 || (iitem.GCode & 0xFF000000) == 0)
                    {
                        categoryliste.Add(iitem);
                    }
                }
            }

            try
            {
                // The selection is made before the try, so the filter itself never leads to -1.
                if (categoryliste.Any(x => x.VType == 25 && x.Type != (int)PWclass.Combobox))
                {
                    foreach (LiCommands iitem in categoryliste)
                    {
                        if (iitem.Type == 5)
                            continue;

                        string returnStr = string.Empty;
                        // The same 30 ms pause as the full-list query, before every command in the
                        // category.
                        Thread.Sleep(30);

                        if (iitem.VType == 25 && iitem.Type != (int)PWclass.Combobox)
                            returnStr = iitem.Name + " F";
                        else
                            returnStr = iitem.Name;

                        // Replies go through the same stripping, float formatting and parsing as
                        // in QueeryAllValues.
                        returnbuf = SendCommand(returnStr);
                        returnbuf = returnbuf.Replace(iitem.Name, "").Replace(returnStr, "");

                        if (returnStr.Contains(" ") && returnStr.Split(' ')[1] == "F")
                            iitem.TextPara = returnbuf.Contains("E") || returnbuf.Contains("e") || returnbuf.Contains(".") || returnbuf.Contains(",") ? float.Parse(returnbuf, CultureInfo.InvariantCulture).ToString() : float.Parse(returnbuf, CultureInfo.InvariantCulture).ToString("0.0");
                        else
                            iitem.TextPara = returnbuf.Trim();

                        if (iitem.VType == 25 && iitem.Type != (int)PWclass.Combobox && iitem.TextPara == "0")
                        {
                            if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                iitem.TextPara = "0.0";
                            else
                                iitem.TextPara = "0,0";
                        }

                        // Numeric parsing follows the same culture rules as QueeryAllValues, and a
                        // failed parse keeps NumPara.
                        if (iitem.Type == (int)PWclass.Number)
                        {
                            if (iitem.VType == 25 && iitem.Type != (int)PWclass.Combobox)
                            {
                                if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ".")
                                {
                                    if (double.TryParse(returnbuf, out double NumPara))
                                    {
                                        iitem.NumPara = NumPara;
                                    }
                                }
                                else if (Thread.CurrentThread.CurrentCulture.NumberFormat.NumberDecimalSeparator == ",")
                                {
                                    if (double.TryParse(returnbuf.Replace(".", ","), out double NumPara))
                                    {
                                        iitem.NumPara = NumPara;
                                    }
                                }
                            }
                            else
                            {
                                if (int.TryParse(returnbuf, out int NumPara))
                                {
                                    iitem.NumPara = NumPara;
                                }
                            }
                        }

                        // Same four-field ANIO parsing and U→V, I→C display replacement as in
                        // QueeryAllValues.
                        if (iitem.Type == (int)PWclass.ANIO)
                        {
                            if (returnbuf != "")
                            {
                                returnbuf = Regex.Replace(returnbuf, @"\s+", " ");
                                string[] res = returnbuf.Split(stringSeparators_space, StringSplitOptions.None);
                                if (int.TryParse(res[0], out int NumPara))
                                {
                                    iitem.AinPara[0] = (short)NumPara;
                                }
                                if (int.TryParse(res[1], out NumPara))
                                {
                                    iitem.AinPara[1] = (short)NumPara;
                                }
                                if (int.TryParse(res[2], out NumPara))
                                {
                                    iitem.AinPara[2] = (short)NumPara;
                                }
                                if (res[3] == "U")
                                    iitem.AinMode = "U";
                                else if (res[3] == "I")
                                    iitem.AinMode = "I";
                                else
                                    iitem.AinMode = res[3];
                                iitem.TextPara = returnbuf.Replace("U", "V").Replace("I", "C");
                            }
                        }

                        if (iitem.Type == (int)PWclass.PolyKennlinie)
                        {
                            QueeryCCValues(iitem);
                        }

                        if (iitem.Name == "MODE")
                        {
                            ModeInList = true;
                        }
                    }

                    // Check for MODE manually
                    if (!ModeInList)
                    {
                        // MODE is looked for only inside the selected category, so a MODE outside
                        // it still counts as missing unless DontLookForMode is set.
                        string Modes = SendCommand("MODE ?");
                        _listeCommands.Add(new LiCommands
                        {
                            AType = 3,
                            Type = 1,
                            Name = "MODE",
                            VList = Modes,
                            Help = "",
                            VType = 8,
                            Min = 128,
                            Max = 0,
                            GCode = int.MaxValue
                        });

                        LiCommands mode = _listeCommands[_listeCommands.Count - 1];
                        mode.Options = mode.VList.Split(
                        stringSeparators_space, StringSplitOptions.None);
                        mode.NoOfOptions = mode.Options.Length;
                    }

                    return 1;
                }
                else
                {
                    // Older modules get the unfiltered query.
                    return QueeryAllValuesOld(DontLookForMode);
                }
            }
            catch (Exception)
            {
                return -1;
            }
        }

        #region private functions

        /// <summary>
        /// Parses the READOUT text into the inherited lists, adding entries without clearing
        /// anything first. Each line holds backslash-separated fields: AType, Type, Name, VList or
        /// unit, Help, VType, Min or bit index, Max or flags, GCode. Type 0 becomes process data,
        /// the command types (including comment type 5) become commands, 10 becomes status info and
        /// 11 becomes remote control. Any exception shows a translated message box and leaves the
        /// lists partly filled.
        /// </summary>
        internal void ReCreateCommands(string lang=null)
        {
            string rOut = "", parsT = "";
            int Pos, Len;
            string[] parsA;
            int parsType;
            bool AnalogRCNameFlag = false;
            bool DigitalRcNameFlag = false;
            char delim = ' ';
            char delimter = '\\';

            try
            {
                // With no stored readout, rOut stays "" and no line is parsed.
                if (!string.IsNullOrEmpty(ReadOut)) rOut = ReadOut;

                _NoOfObjects = rOut.Length - rOut.Replace("\n", "").Length; // hat doch glich jede Zeile ein \r (außer letztes wegen READOUT)

                for (int i = 0; i < _NoOfObjects; i++)
                {
                    // A 5 ms pause comes before each line.
                    Thread.Sleep(5);

                    // Every line but the last is cut at '\n'; the last is cut at the first '\r'.
                    if ((_NoOfObjects - i) > 1)
                    {
                        Pos = rOut.IndexOf("\n", StringComparison.Ordinal);
                    }
                    else
                    {
                        Pos = rOut.IndexOf("\r", StringComparison.Ordinal);
                    }

                    // A line that starts with its terminator, or has none, is not parsed, and rOut
                    // is not advanced.
                    if (Pos > 0)
                    {
                        parsT = rOut.Substring(0, Pos);
                        Len = parsT.Length - parsT.Replace("\\", "").Length;
                        parsA = parsT.Split(delimter);
                        // An empty Type field counts as 0, which makes the line process data.
                        parsType = string.IsNullOrEmpty(parsA[1]) ? 0 : int.Parse(parsA[1]);

                        // Prozessdaten
                        if (parsType == 0)
                        {
                            // Field 6 is not used for process data; field 7 supplies CompFactor.
                            _listeProzessData.Add(new LiProzessdaten
                            {
                                AType = string.IsNullOrEmpty(parsA[0]) ? 0 : int.Parse(parsA[0]),
                                Type = parsType,
                                Name = parsA[2],
                                PhysUnit = parsA[3],
                                Help = parsA[4],
                                VType = string.IsNullOrEmpty(parsA[5]) ? 0 : int.Parse(parsA[5]),
                                CompFactor = string.IsNullOrEmpty(parsA[7]) ? 0 : int.Parse(parsA[7]),
                                GCode = string.IsNullOrEmpty(parsA[8]) ? 0 : int.Parse(parsA[8])
                            });
                        }

                        // Commands
                        if (parsType == (int)PWclass.Combobox || parsType == (int)PWclass.Number || parsType == (int)PWclass.PolyKennlinie || parsType == (int)PWclass.ANIO || parsType == 5)
                        {
                            // Comment lines of type 5 also go into the command list so they can be
                            // shown among the parameters.
                            _listeCommands.Add(new LiCommands
                            {
                                AType = string.IsNullOrEmpty(parsA[0]) ? 0 : int.Parse(parsA[0]),
                                Type = parsType,
                                Name = parsA[2],
                                VList = parsA[3],
                                Help = parsA[4],
                                VType = string.IsNullOrEmpty(parsA[5]) ? 0 : int.Parse(parsA[5]),
                                Min = string.IsNullOrEmpty(parsA[6]) ? 0 : int.Parse(parsA[6]),
                                Max = string.IsNullOrEmpty(parsA[7]) ? 0 : int.Parse(parsA[7]),
                                GCode = string.IsNullOrEmpty(parsA[8]) ? 0 : int.Parse(parsA[8])
                            });

                            LiCommands liCommands = _listeCommands[_listeCommands.Count - 1];

                            // For comment lines the Help text becomes the displayed Name; queries
                            // and offline saving skip these entries by their type.
                            if (liCommands.Type == 5)
                            {
                                liCommands.Name = liCommands.Help;
                                liCommands.Help = "";
                                liCommands.IsComment = true;
                            }
                            // Option Parameter

                            if (liCommands.Type == (int)PWclass.Combobox)
                            {
                                // Each "|"-separated part of VList becomes one choice.
                                liCommands.Options = liCommands.VList.Split(
                                stringSeparators, StringSplitOptions.None);

                                liCommands.NoOfOptions = liCommands.Options.Length;
                            }

                            // Negative codes keep only their low 16 bits, so -1 becomes 0xFFFF
                            // (65535).
                            if (liCommands.GCode < 0)
                            {
                                liCommands.GCode &= 0xFFFF;
                            }
                        }

                        // Statusinfo
                        if (parsType == 10)
                        {
                            // The flags field packs bit 0 as active, bit 1 as inverted and bits
                            // 2–3 as colour. For example, 13 (binary 1101) gives active, not
                            // inverted, colour 3.
                            byte Item = (byte)(string.IsNullOrEmpty(parsA[7]) ? 0 : int.Parse(parsA[7]));
                            _listeStatusInfo.Add(new LiStatusinfo
                            {
                                AType = string.IsNullOrEmpty(parsA[0]) ? 0 : int.Parse(parsA[0]),
                                Type = parsType,
                                Name = parsA[2],
                                Help = parsA[4],
                                BIndex = (byte)(string.IsNullOrEmpty(parsA[6]) ? 0 : int.Parse(parsA[6])),
                                BActive = Convert.ToBoolean(Item & 0x01),
                                BInvers = Convert.ToBoolean((Item & 0x02) >> 1),
                                BColor = (byte)((Item & 0x0C) >> 2)
                            });
                        }

                        // RemoteControl
                        if (parsType == 11)
                        {
                            // Any type 11 line marks the module as remote-control capable,
                            // whichever sub-type it is.
                            _RemoteControlCapable = true;
                            // "RC:M" lists the analog channel names in Help, separated by spaces;
                            // empty names are dropped.
                            if (parsA[2] == "RC:M")
                            {
                                if (parsA[4] != "")
                                {
                                    AnalogRcNames = parsA[4].Split(delim);
                                    AnalogRcNames = AnalogRcNames.Where(x => !string.IsNullOrEmpty(x)).ToArray();
                                    if (AnalogRcNames.Count() > 0) AnalogRCNameFlag = true;
                                }
                            } 
                            else if (parsA[2] == "RC:S")
                            {
                                // "RC:S" lists the digital channel names. The name at position k
                                // gets bit 2^k, and empty names still use up their position, so "A
                                // B" gives A bit 1 and B bit 4.
                                if (parsA[4] != "")
                                {
                                    DigitalRcNames = parsA[4].Split(delim);
                                    for (int k = 0; k < DigitalRcNames.Length; k++)
                                    {
                                        if (DigitalRcNames[k] != "")
                                        {
                                            _listeRCio.Add(new LiRCio
                                            {
                                                AType = 3,
                                                Type = 11,
                                                Name = DigitalRcNames[k],
                                                State = false,
                                                BitPosition = (byte)Math.Pow(2, k)
                                            });
                                        }
                                    }
                                    DigitalRcNameFlag = true;
                                }
                            } else if (parsA[2] == "RC:K")
                            {
                                // "RC:K" describes two groups of boxes as runs of '#'. u is the
                                // first '#', g the first non-'#' after it, and k the next '#'. For
                                // "In##Out###" this gives u 2, g 4 and k 7, so the headers are
                                // "In" and "Out" and the box counts are 2 and 3.
                                int u = 0;
                                int g = 0;
                                int k = 0;

                                for (int i1 = 0; i1 < parsA[4].Length; i1++)
                                {
                                    if (parsA[4][i1] == '#' && u == 0)
                                    {
                                        u = i1;
                                    }
                                    if (parsA[4][i1] != '#' && u > 0 && g == 0)
                                    {
                                        g = i1;
                                    }
                                    if (parsA[4][i1] == '#' && u > 0 && g > 0)
                                    {
                                        k = i1;
                                        break;
                                    }
                                }

                                // Digital Remote
                                DigitalRcHeaders[0] = parsA[4].Substring(0, u);
                                // The second header is the text between the two runs of '#'.
                                DigitalRcHeaders[1] = parsA[4].Substring(g, k - g);

                                DigitalRcNoOfBoxes1 = g - u;
                                // The second run is taken to extend to the end of the string.
                                DigitalRcNoOfBoxes2 = parsA[4].Length - k;
                            }    
                            else
                            {
                                // Any other type 11 line is a remote control value.
                                _listeRemote.Add(new LiRemotecontrol
                                {
                                    AType = string.IsNullOrEmpty(parsA[0]) ? 0 : int.Parse(parsA[0]),           //AType
                                    Type = parsType,
                                    Name = parsA[2],
                                    Help = string.IsNullOrEmpty(parsA[4]) ? "" : parsA[4],                      //Help Zahlenwerte
                                    VType = string.IsNullOrEmpty(parsA[5]) ? 0 : int.Parse(parsA[5]),           //Vtype
                                    Min = string.IsNullOrEmpty(parsA[6]) ? 0 : int.Parse(parsA[6]),             //Position in Bit
                                    Max = string.IsNullOrEmpty(parsA[7]) ? 0 : int.Parse(parsA[7])              //Position in byte
                                });
                            }
                        }

                        // Drops the parsed line and the two characters at Pos, which are "\n" and
                        // the following character, usually '\r'.
                        rOut = rOut.Substring(Pos + 2, rOut.Length - (Pos + 2));
                    }
                }

                // Verify RemoteNames            
                if (_RemoteControlCapable)
                {
                    // Analog names given by the module take precedence; otherwise three fixed pin
                    // labels are used.
                    if (!AnalogRCNameFlag) // not defined in module
                    {
                        string[] s2 = { "PIN 9/10", "PIN 14", "PIN 15" };
                        AnalogRcNames = s2;
                    }

                    if (!DigitalRcNameFlag) // not defined in module
                    {
                        // Without module-given digital names, eight fixed labels are added with
                        // bits 1, 2, 4 up to 128.
                        string[] s2 = { "Pin 8", "Pin 7", "Pin 5", "Pin 6", "Pin 13", "Pin 14", "Pin 15", "free" };

                        for (int k = 0; k < 8; k++)
                        {
                            _listeRCio.Add(new LiRCio
                            {
                                AType = 3,
                                Type = 11,
                                Name = s2[k],
                                State = false,
                                BitPosition = (byte)Math.Pow(2, k)
                            });
                        }
                    }

                    // Analog names are assigned in list order, and remote entries beyond the
                    // available names keep their AnzName.
                    int i2 = 0;
                    foreach (LiRemotecontrol iitem in _listeRemote)
                    {
                        if (AnalogRcNames.Count() > i2) iitem.AnzName = AnalogRcNames[i2++];
                    }
                }

            }
            catch (Exception e)
            {
                // The translated message may contain a literal "\n", which is turned into a line
                // break before the exception text is appended.
                string Message = LanguageDictionary.Current.Translate<string>("GarrorioComMsgerrorreadout", "Message");
                string Titel = LanguageDictionary.Current.Translate<string>("GarrorioComMsgerrorreadout", "Title");

                MessageBox.Show(Message.Replace("\\n", "\n") + e.Message, Titel, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Reloads the points of one characteristic-curve parameter by sending "Name:i" for each i
        /// from Min/1000 to 10. For example, Min -2000 gives 13 queries, from ":-2" to ":10". The
        /// second and third fields of each reply become X and Y. A reply with too few fields or a
        /// non-number throws to the caller, and the points already read stay in Points.
        /// </summary>
        public void QueeryCCValues(LiCommands ccParameter)
        {
            string returnbuf;

            ccParameter.TextPara = "characteristic curve";
            // The points are rebuilt from scratch, so a failure leaves only the points read so
            // far.
            ccParameter.Points.Clear();

            int from = ccParameter.Min / 1000;
            for (int i = from; i <= 10; i++)
            {
                returnbuf = SendCommand(ccParameter.Name + ":" + i);
                // Any run of spaces separates fields; field 0 is skipped.
                String[] res = returnbuf.Split(stringSeparators_2space, StringSplitOptions.RemoveEmptyEntries);
                ccParameter.Points.Add(new LiPoints
                {
                    Name = ccParameter.Name + ":" + i,
                    Xpoint = short.Parse(res[1]),
                    Ypoint = short.Parse(res[2])
                });
            }
        }

        /// <summary>
        /// Runs on the port's event thread for every chunk of received data and routes it according
        /// to the first mode flag that is set. Full answers are published by setting _returnbuf (or
        /// ReadOut) before clearing _waitingForAnswer; echo checks set _HdRecieved or HdGarbage for
        /// the send loops. Shell and firmware data are passed on through events.
        /// </summary>
        private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
        {
            SerialPort serialPort = (SerialPort)sender;

            string returnStr = "";

            // During autobaud probing everything accumulates unparsed for Open to inspect.
            if (_flgAutobaud)
            {
                _inbuf += serialPort.ReadExisting();
            }
            else if (_shellMode)
            {
                // Full-duplex shell output has "\n\n\r" and then every remaining "\n" removed
                // before being passed on.
                if (!_halfDuplex)
                {
                    returnStr = serialPort.ReadExisting();
                    returnStr = returnStr.Replace("\n\n\r", "");
                    returnStr = returnStr.Replace("\n", "");
                    ByteReceived(this, new ByteReceivedEventArgs(returnStr));
                }
                else
                {
                    // Each chunk replaces _inbuf. A one-character chunk while a sent string is
                    // pending is taken as its echo and not passed on; otherwise the first copy of
                    // the sent string is removed and the rest is passed on. Once _HdOutString is
                    // "", IndexOf finds it at 0 and Remove of length 0 changes nothing.
                    _inbuf = serialPort.ReadExisting();
                    if ((_inbuf.Length == 1) && (!string.IsNullOrEmpty(_HdOutString)))
                    {
                        _HdOutString = "";
                        _HdRecieved = true;
                    }
                    else
                    {
                        int Pos = _inbuf.IndexOf(_HdOutString);
                        _inbuf = Pos < 0 ? _inbuf : _inbuf.Remove(Pos, _HdOutString.Length);

                        ByteReceived(this, new ByteReceivedEventArgs(_inbuf));
                        _HdRecieved = true;
                    }
                }

            }
            else if (_commandMode)
            {
                // An echo is accepted only when exactly two copies of the expected character have
                // arrived; one character means keep waiting, and more than two marks garbage.
                if (_HdPreCommand)
                {
                    _inbuf += serialPort.ReadExisting();
                    if (_inbuf.Length == 2)
                    {
                        if ((_inbuf[0] == _HdOutChar) && (_inbuf[1] == _HdOutChar))
                        {
                            _HdRecieved = true;
                            _inbuf = "";
                        }
                    }
                    else if (_inbuf.Length > 2)
                    {
                        HdGarbage = true;
                    }
                }
                else
                {
                    // The answer is complete once "\r\n>" or "CMD>" has arrived; until then chunks
                    // keep accumulating.
                    if (!HdGarbage)
                    {
                        
                        _inbuf += serialPort.ReadExisting();
                        if ((_inbuf.Contains("\r\n>")) || (_inbuf.Contains("CMD>")))
                        {
                            _inbuf = _inbuf.Replace("CMD>", "");
                            // In full duplex the echoed "command " prefix is removed; an "ACODE"
                            // answer of "command error!" is replaced by the text of int.MaxValue,
                            // 2147483647.
                            if (_inbuf.Contains(_ActualCommand) && !_halfDuplex)
                            {
                                returnStr = _inbuf.Replace(_ActualCommand + " ", "");
                                if ((_ActualCommand == "ACODE") && (returnStr.Trim().StartsWith("command error!")))
                                {
                                    returnStr = int.MaxValue.ToString();
                                }
                                returnStr = returnStr.Replace("\r\n>", "");
                            }
                            else
                            {
                                // In half duplex the echo was consumed character by character, so
                                // only the prompt is removed.
                                returnStr = _inbuf.Replace("\r\n>", "");
                            }
                            _inbuf = "";

                            // The answer is published before the flag drops, so the waiting sender
                            // sees the complete text.
                            _returnbuf = string.Copy(returnStr.Trim());
                            _waitingForAnswer = false;
                        }
                    }
                    else
                    {
                        // After garbage, nothing is read from the port here, so the bytes stay in
                        // the port buffer for the next event, with the buffers and flag reset.
                        _returnbuf = "";
                        _inbuf = "";
                        HdGarbage = false;
                    }
                }
            }
            else if (_readoutMode)
            {
                // During half-duplex readout echoes, each chunk counts as an echo once the first
                // copy of the expected character is removed.
                if (_HdPreCommand)
                {
                    _inbuf = serialPort.ReadExisting();
                    int Pos = _inbuf.IndexOf(_HdOutChar);
                    _inbuf = Pos < 0 ? _inbuf : _inbuf.Remove(Pos, 1);
                    _HdRecieved = true;
                }
                else
                {
                    try
                    {
                        // Readout text keeps accumulating until the prompt arrives.
                        _inbuf += serialPort.ReadExisting();
                        if ((_inbuf.Contains("\r\n>")) || (_inbuf.Contains("CMD>")))
                        {
                            _inbuf = _inbuf.Replace("CMD>", "");

                            // Counters from the previous readout are reset before the new text
                            // replaces it.
                            _NoOfObjects = 0;
                            returnStr = "";

                            DigitalRcNoOfBoxes1 = 0;

                            // In half duplex every "\r\n\r" sequence is removed.
                            if (_halfDuplex)
                            {
                                returnStr = _inbuf.Replace("\r\n\r", "");
                            }
                            else
                            {
                                if (_inbuf.IndexOf("\n\r\r") >= 0) _inbuf = _inbuf.Replace("\n\r\r", "\n\r"); // Bug in CoOS bi 4.55
                                if (_inbuf.IndexOf("\r\n\r") >= 0) _inbuf = _inbuf.Replace("\r\n\r", "\r\n"); // Bug in CoOS bi 4.55

                                // The reply text starts after the echoed command: 9 characters are
                                // skipped from where "READOUT\n\r" was found when
                                // MainWindow.ModulID has six characters, and 11 otherwise,
                                // matching the two forms SendCommand writes.
                                int Pos = _inbuf.IndexOf("READOUT\n\r");
                                if ((MainWindow.ModulID != "") && (MainWindow.ModulID.Length == 6))
                                    returnStr = _inbuf.Substring(9 + Pos, _inbuf.Length - 9 - Pos);
                                else returnStr = _inbuf.Substring(11 + Pos, _inbuf.Length - 11 - Pos);
                            }

                            // ReadCommands parsing reads this later through ReCreateCommands; the
                            // sender's reply is the fixed text "READOUT DONE!".
                            ReadOut = returnStr;
                            _returnbuf = string.Copy("READOUT DONE!");
                            _inbuf = "";
                            _waitingForAnswer = false;
                        }
                    }
                    catch (Exception exception)
                    {
                        // On an exception _waitingForAnswer stays true and ReadOut keeps its old
                        // value, so the waiting SendCommand ends by timeout.
                        string Message = LanguageDictionary.Current.Translate<string>("GarrorioComMsgerrorreadout", "Message");
                        string Titel = LanguageDictionary.Current.Translate<string>("GarrorioComMsgerrorreadout", "Title");

                        MessageBox.Show(Message.Replace("\\n", "\n") + exception.Message, Titel, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            else if (_fwUpdateMode)
            {
                // Echo checking as in command mode, but garbage, and a lone "\r", also set
                // _HdRecieved so that SendFwString, which has no timeout, can continue.
                if (_HdPreCommand)
                {
                    _inbuf += serialPort.ReadExisting();
                    if (_inbuf.Length == 2)
                    {
                        if ((_inbuf[0] == _HdOutChar) && (_inbuf[1] == _HdOutChar))
                        {
                            _HdRecieved = true;
                            _inbuf = "";
                        }
                    }
                    else if (_inbuf.Length > 2)
                    {
                        HdGarbage = true;
                        _HdRecieved = true;
                    }
                    else if (_inbuf == "\r")
                    {
                        HdGarbage = true;
                        _HdRecieved = true;
                    }
                }
                else // Binary Data
                {
                    // During half-duplex flashing the received bytes are discarded and "." is
                    // reported for each chunk.
                    if (_fwUflashing && _halfDuplex)
                    {
                        serialPort.ReadExisting(); // Just Eat it
                        _inbuf = ".";
                    }
                    else
                    {
                        _inbuf = serialPort.ReadExisting();
                    }
                    
                    FwUByteReceived(this, new ByteReceivedEventArgs(_inbuf));
                }
            }

        }

        /// <summary>
        /// The timer repeats every 20 ms until Stop, so the flag is set again on each tick until
        /// Open resets it.
        /// </summary>
        private void OnAutobaudTimeoutEvent(Object source, ElapsedEventArgs e)
        {
            _flgTimeoutAutoB = true;
        }

        /// <summary>
        /// Called while waiting for serial port response (every 900ms)
        /// </summary>
        private void OnComTimeoutEvent(Object source, ElapsedEventArgs e)
        {
            // The busy counter advances with the timeout counter on every tick.
            _comTimerTicks++;
            _comTimerTicksbusy++;
        }

        #endregion

    }
    #region event interface
    #region Event structure
    /// <summary>
    /// Carries one received chunk of text; despite its name, newByte can hold several characters.
    /// </summary>
    public class ByteReceivedEventArgs : EventArgs
    {
        public ByteReceivedEventArgs(string newByte)
        {
            // The chunk is passed on unchanged from DataReceivedHandler.
            this.newByte = newByte;
        }

        public string newByte { get; set; }
    }
    #endregion
    #endregion
}
