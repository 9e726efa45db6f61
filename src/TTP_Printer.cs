/*
 * Drives a serial label printer by building text command scripts and writing them to a serial
 * port. TTP_Printer is the entry point: PrinterSetting must run first, because it stores the
 * settings, creates the port wrapper, sends the label setup and, when the logo changed, uploads it
 * through a shell copy. Print then reopens that same wrapper and sends one label per item.
 * TSC_SerialBarCode owns the SerialPort, lays out each label from the shared PrinterSettings and
 * encodes commands with code page 949. Data coming back from the printer is gathered in bursts and
 * handed out through events.
 */
#region; using
using System;
using System.IO;
using System.IO.Ports;
using System.Diagnostics;
using System.Text;
using System.Threading;
#endregion

namespace Torbebex.Prinevik.AMS.Common.IPrinter
{
    /// <summary>
    /// TTP_Printer : IPrinter
    /// </summary>
    public class TTP_Printer : IPrinter
    {
        #region; field
        /// <summary>
        /// Created only by PrinterSetting and reused by Print, so Print on a fresh instance fails
        /// inside its try and returns false.
        /// </summary>
        private TSC_SerialBarCode _barcodePrint;
        /// <summary>
        /// Assigned by PrinterSetting before anything else reads it; Print and the private helpers
        /// all read the connection, work path and logo data from here.
        /// </summary>
        private PrinterSettings _settings;
        #endregion

        #region; Constructor
        public TTP_Printer()
        {

        }
        #endregion

        #region; override function
        /// <summary>
        /// Print
        /// </summary>
        /// <param name="items">items</param>
        /// <returns></returns>
        public bool Print(PrintItem[] items)
        {
            try
            {
                // Only serial connections print; any other network type skips the body and still
                // returns true.
                if (_settings.connect.netWorkType == NetworkType.Serial)
                {
                    if (_settings.connect.source.Length == 0)
                        return false;

                    // Open reports failure through the wrapper's Msg event instead of throwing, so
                    // a port that will not open surfaces as a Write exception inside the loop.
                    _barcodePrint.Open();

                    foreach( PrintItem printItem in items)
                    {
                        _barcodePrint.PrintBarcode(printItem.barcode, printItem.items);
                        // Adds a 100 ms gap between labels, on top of the 50 ms pause Write
                        // already takes after each send.
                        Thread.Sleep(100);
                    }
                    _barcodePrint.Close();
                }

            }
            catch (Exception ex)
            {
                Trace.TraceError("TTP_Printer.Print() : " + ex.Message);
                // Any exception, including a missing wrapper or mismatched item arrays, closes the
                // port so the next call can reopen it, then reports false.
                if (_barcodePrint != null)
                    _barcodePrint.Close();
                return false;
            }

            return true;
        }

        /// <summary>
        /// PrinterSetting
        /// </summary>
        /// <param name="settings">settings</param>
        /// <returns></returns>
        public bool PrinterSetting(PrinterSettings settings)
        {
            _settings = settings;

            try
            {
                // The settings are stored before this check, so even a rejected non-serial or
                // empty-source call replaces what Print will use next.
                if (_settings.connect.netWorkType == NetworkType.Serial)
                {
                    if (_settings.connect.source.Length == 0)
                        return false;

                    _barcodePrint = new TSC_SerialBarCode();
                    // The integers become 9600 baud, Parity.None (0), 8 data bits and StopBits.One
                    // (1); SettingPort also opens the port.
                    _barcodePrint.SettingPort(_settings.connect.source, 9600, 0, 8, 1);
                    _barcodePrint.PrintSetting(_settings);
                    // The port is closed before the shell copy below writes to the same device
                    // name.
                    _barcodePrint.Close();

                    // CmdFileSave runs first because ImgCopyToPrint sends the command file it
                    // writes; if CmdFileSave throws, the catch returns false and the copy never
                    // runs.
                    if (_settings.logoImage.IsChangeFile)
                    {
                        CmdFileSave();
                        ImgCopyToPrint();
                    }
                }



            }
            catch (Exception ex)
            {
                Trace.TraceError("TTP_Printer.Settings() : " + ex.Message);
                if (_barcodePrint != null)
                    _barcodePrint.Close();
                return false;
            }



            return true;
        }
        #endregion

        #region; private fucntion
        private void CmdFileSave()
        {
            try
            {
                // Paths are joined with a literal backslash, so workPath is expected without a
                // trailing separator.
                string logoFile = string.Format(@"{0}\{1}", _settings.workPath, _settings.logoImage.logoFile);
                string cmdFile = string.Format(@"{0}\{1}", _settings.workPath, _settings.cmdFile);

                // The logo is opened only to read its byte length, which the printer's download
                // header needs.
                FileStream fileStream = new FileStream(logoFile, FileMode.Open, FileAccess.Read);
                int flength = Convert.ToInt32(fileStream.Length);
                fileStream.Close();

                // For a 1234-byte logo.bmp this writes DOWNLOAD F,"logo.bmp",1234, and the
                // trailing comma lets the raw logo bytes sent next follow the header directly.
                string command = string.Format("DOWNLOAD F,\"{0}\",{1},", 
                    _settings.logoImage.logoFile,
                    flength);

                File.WriteAllText(cmdFile, command);
            }
            catch (Exception ex)
            {
                Trace.TraceError("TTP_Printer.CmdFileSave() : " + ex.Message);
                // Rethrown after logging so PrinterSetting's catch turns it into a false result.
                throw;
            }


        }
        
        private void ImgCopyToPrint()
        {
            if (_settings.connect.source.Length == 0)
                return;

            try
            {
                // Each name is pasted into a shell command line, so values containing shell
                // control characters or quotes are refused and nothing is copied.
                if (!IsSafeCmdArg(_settings.cmdFile) ||
                    !IsSafeCmdArg(_settings.logoImage.logoFile) ||
                    !IsSafeCmdArg(_settings.connect.source))
                {
                    Trace.TraceError("TTP_Printer.ImgCopyToPrint() : invalid file or port name");
                    return;
                }

                Process Pro = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = "CMD.exe";
                                
                // The working directory lets the bare cmdFile and logoFile names resolve against
                // workPath.
                startInfo.WorkingDirectory = _settings.workPath;
                startInfo.UseShellExecute = false;
                // Commands are fed through standard input, so CMD runs them in order and exits
                // when input closes.
                startInfo.RedirectStandardInput = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.CreateNoWindow = true;
                Pro.EnableRaisingEvents = false;
                Pro.StartInfo = startInfo;
                Pro.Start();

                StreamWriter sIn = Pro.StandardInput;
                sIn.AutoFlush = true;

                // Send the command file to the printer
                sIn.WriteLine("COPY/Y {0} {1}", _settings.cmdFile, _settings.connect.source);

                // Send the logo file to the printer (after the command)
                sIn.WriteLine("COPY/Y {0}/B {1}", _settings.logoImage.logoFile, _settings.connect.source);
                // Closing input ends the shell's command stream; the method does not wait for the
                // copies to finish, and any error here is only traced, so PrinterSetting still
                // returns true.
                sIn.Close();
                Pro.Close();
            }
            catch (Exception ex)
            {
                Trace.TraceError("TTP_Printer.ImgCopyToPrint() : " + ex.Message);
            }
        }

        private static bool IsSafeCmdArg(string value)
        {
            // Null passes the check; any value containing one of the listed characters fails it.
            return value == null || value.IndexOfAny(new char[] { '&', '|', '<', '>', '^', '%', '"', '\r', '\n' }) < 0;
        }


        #endregion
     
    }


    /// <summary>
    /// TSC_SerialBarCode
    /// </summary>
    public class TSC_SerialBarCode
    {


        #region; Comunication Field
        /// <summary>
        /// Collects decoded text across DataReceived calls until a burst ends.
        /// </summary>
        private string ReceiveString;
        /// <summary>
        /// Both constructors create it and never replace it, so IS_OPENED, Close and Write can use
        /// it without a null check.
        /// </summary>
        private SerialPort serialPort = null;
        #endregion

        #region; reference field
        /// <summary>
        /// Set by PrintSetting; PrintBarcode and GetRatio read it, so PrintSetting must run on this
        /// instance before any label is printed.
        /// </summary>
        private PrinterSettings _settings;
        #endregion

        #region; handler
        public delegate void MsgHandler(string message);
        public delegate void ReceiveHandler(string ReceiveString);

        public event MsgHandler Msg;
        public event ReceiveHandler ReceiveData;

        // The Method to Fire handler
        private void FireMsgHandler(string msg)
        {
            if (Msg != null)
                Msg(msg);
        }

        // The Method to Fire handler
        private void FireReceiveHandler(string msg)
        {
            if (ReceiveData != null)
                ReceiveData(msg);
        }
        #endregion

        #region; Property
        public bool IS_OPENED
        {
            get
            {
                return ( serialPort.IsOpen );
            }
        }
        #endregion

        #region; Constructor

        /// <summary>
        /// Unlike the parameterless constructor, this one opens the port immediately, and a failure
        /// is only raised through Msg.
        /// </summary>
        public TSC_SerialBarCode( string portName, int baudRate, int nparity, int dataBits, int nstopBits )
        {

            Parity parity = (Parity)nparity;
            StopBits stopBits = (StopBits)nstopBits;

            serialPort = new SerialPort( portName, 
                                         baudRate , 
                                         parity , 
                                         dataBits , 
                                         stopBits ) ;

            serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);
            Open();
        }

        /// <summary>
        /// Leaves the port closed with default settings; SettingPort is expected to configure and
        /// open it.
        /// </summary>
        public TSC_SerialBarCode()
        {

            serialPort = new SerialPort();
            serialPort.DataReceived += new SerialDataReceivedEventHandler(serialPort_DataReceived);

        }
        #endregion


        #region; Port Fucntion
        public void SettingPort(string portName, int baudRate, int nparity, int dataBits, int nstopBits)
        {
            // The port name and other settings are changed only while the port is closed, then it
            // is reopened.
            if( serialPort.IsOpen == true )
            {
                Close();
            }
            Parity parity = (Parity)nparity;
            StopBits stopBits = (StopBits)nstopBits;

            serialPort.PortName = portName;
            serialPort.BaudRate = baudRate;
            serialPort.DataBits = dataBits;
            serialPort.StopBits = stopBits;
            serialPort.Parity = parity;
            Open();            
        }
        public void Open()
        {
            try
            {
                // A failed open is reported through Msg rather than thrown, so callers carry on
                // and the next Write throws.
                serialPort.Open();
            }
            catch(Exception ex)
            {
                FireMsgHandler(ex.ToString());
            }
        }
        public void Close()
        {
            serialPort.Close();
        }
        public void Write(byte[] sendBuffer)
        {
            // Locks the same object as serialPort_DataReceived, so sends and reception handling
            // never overlap; the 50 ms pause is taken while the lock is held.
            lock (this)
            {
                serialPort.Write(sendBuffer, 0, sendBuffer.Length);
                Thread.Sleep(50);
            }
        }
        #endregion


        #region; Printer setting
        /// <summary>
        /// Sends the label setup once per configuration: size and gap come from settings, while
        /// speed, density, direction, offset, reference and shift are fixed, for example SIZE 60
        /// mm, 40 mm followed by GAP 3 mm, 0 mm.
        /// </summary>
        public void PrintSetting(PrinterSettings settings)
        {
            _settings = settings;

            StringBuilder pSG = new StringBuilder();
            pSG.AppendFormat("SIZE {0} mm, {1} mm\r\n", _settings.LabelWidth, _settings.LabelHeight);
            pSG.AppendFormat("GAP {0} mm, {1} mm\r\n", _settings.LabelGap, 0);
            pSG.AppendFormat("SPEED {0}\r\n", 3 ); // 3ips
            pSG.AppendFormat("DENSITY {0}\r\n", 10); // 5-10-15
            pSG.AppendFormat("DIRECTION {0}\r\n", 1);
            pSG.AppendFormat("OFFSET {0}\r\n", 0);
            pSG.AppendFormat("REFERENCE {0},{1}\r\n", 0, 0);
            pSG.AppendFormat("SHIFT {0}\r\n", 0);

            Encoding encoding = Encoding.GetEncoding(949);
            byte[] setbyteData = encoding.GetBytes(pSG.ToString());
            Write(setbyteData);
        }

        /// <summary>
        /// Builds a whole label in one script and sends it as a single write. The label is split
        /// into up to ViewCount item rows above a barcode band, with an optional logo and frame
        /// lines on the left. items is indexed in step with _settings.ItemList, so it must be at
        /// least as long as the ItemList entries that are used.
        /// </summary>
        public void PrintBarcode(string barcode, string[] items)
        {
            StringBuilder pBG = new StringBuilder();
            
            int figuresXPos = 8;
            int figuresYPos = 16;

            // Label millimetres are scaled by 8 into layout units, minus margins; a 60 x 40 label
            // gives 480 - 16 = 464 wide and 320 - 8 = 312 high.
            int figuresXlength = _settings.LabelWidth * 8  - figuresXPos * 2 ;
            int figuresYlength = _settings.LabelHeight * 8 - 8;

            int logoX = 0;
            int logoY = 0;

            int baseCharXW = 24;
            int barXLength = 112; 


            int ty = 0;
            
            int barcodeYlength = 0;
            int lineFigures = 0;

            int charXpos = figuresXPos;

            int lineW = 2;
            int txS = 1;

            // barcode height + text
            barcodeYlength = _settings.barcode.BarHeight * 8 + 32;
            // ty is where the item area ends and the barcode band begins; with BarHeight 10 the
            // band is 80 + 32 = 112, so ty = 312 - 112 = 200, and ViewCount 4 gives rows of (200 -
            // 16) / 4 = 46.
            ty = figuresYlength - barcodeYlength;
            if ( _settings.ViewCount > 0 )
                lineFigures = ( ty - figuresYPos ) /  _settings.ViewCount;

            pBG.AppendFormat("CLS\r\n");

            int YStart = figuresYPos;

            // When ViewCount is 0 or the barcode band leaves no room, no logo or item rows are
            // drawn and the barcode starts at the top margin.
            if( lineFigures > 0 )
            {
                if (_settings.logoImage.IsImgView == true)
                {
                    logoX = _settings.logoImage.ImgWidth;
                    logoY = _settings.logoImage.ImgHeight;
                    charXpos = figuresXPos + logoX;

                    // Centres the logo vertically in the item area when it fits, for example
                    // ImgHeight 100 gives (184 - 100) / 2 + 16 = 58; otherwise it sits at the top
                    // margin.
                    int logoYpos = (ty - figuresYPos) > logoY ? ((ty - figuresYPos - logoY) / 2) + figuresYPos : figuresYPos;
                    pBG.AppendFormat("PUTBMP {0},{1},{2}\r\n",
                        figuresXPos, logoYpos, Q34(_settings.logoImage.logoFile));

                    if (_settings.IsLines == true)// left line
                    {
                        pBG.AppendFormat("BOX {0},{1},{2},{3},{4}\r\n",
                            figuresXPos, figuresYPos,
                            charXpos, ty,
                            lineW);
                    }
                }
                // Item Print 
                int sltX = (lineFigures - baseCharXW) / 2;
                int sstX = 8;
                for (int i = 0; i < _settings.ItemList.Length; i++)
                {
                    // Only used entries take a row, so the rows stay packed even when earlier
                    // items are skipped.
                    if (_settings.ItemList[i].used == true)
                    {
                        // line
                        if(_settings.IsLines == true )// left line
                        {
                            // Two cells per row: a 112-wide name cell, then a value cell out to
                            // the right margin.
                            pBG.AppendFormat("BOX {0},{1},{2},{3},{4}\r\n",
                                                    charXpos, YStart,
                                                    charXpos + barXLength, YStart + lineFigures,
                                                    lineW);

                            pBG.AppendFormat("BOX {0},{1},{2},{3},{4}\r\n",
                                charXpos + barXLength, YStart,
                                figuresXlength, YStart + lineFigures,
                                lineW);
                        }
                        pBG.AppendFormat("TEXT {0}, {1}, {2},0,{3},{4},{5}\r\n",
                                    charXpos + sstX,  
                                    YStart + sltX,
                                    Q34("K"), 
                                    txS, txS, 
                                    Q34(_settings.ItemList[i].name));

                        pBG.AppendFormat("TEXT {0}, {1}, {2},0,{3},{4},{5}\r\n",
                                    charXpos + barXLength + sstX,  
                                    YStart + sltX,
                                    Q34("K"), 
                                    txS, txS, 
                                    Q34(items[i]));

                        YStart = YStart + lineFigures;
                    }
                }
            }

            // Closes the frame from the bottom of the last row to the bottom margin.
            if (_settings.IsLines == true)// bottom line
            {
                pBG.AppendFormat("BOX {0},{1},{2},{3},{4}\r\n",
                    figuresXPos, YStart,
                    figuresXlength, figuresYlength,
                    lineW);
            }

            // Barcode and Text Conver
            string strBar = GetCodeType(_settings.barcode.CodeType);
            // BarXpoint is scaled the same way as the label size, so BarXpoint 5 places the
            // barcode at 8 + 40 = 48.
            int xPos = figuresXPos + (_settings.barcode.BarXpoint * 8);

            // With readable text the bar uses only BarHeight * 8 (80 for BarHeight 10); without it
            // the bar takes the whole 112 band, including the 32 that would hold the text.
            if (_settings.barcode.IsBarTextView == true)
            {
                pBG.AppendFormat("BARCODE {0},{1},{2},{3},2,0,{4},{5}\r\n",
                xPos, YStart + 4, 
                Q34(strBar), 
                _settings.barcode.BarHeight * 8, 
                GetRatio(strBar), 
                Q34(barcode));
            }
            else
            {
                pBG.AppendFormat("BARCODE {0},{1},{2},{3},0,0,{4},{5}\r\n",
                xPos, YStart + 4, 
                Q34(strBar), 
                barcodeYlength, 
                GetRatio(strBar), 
                Q34(barcode));
            }

            // print
            pBG.AppendFormat("PRINT 1,1\r\n");

            Encoding encoding = Encoding.GetEncoding(949);
            byte[] byteData = encoding.GetBytes(pBG.ToString());
            Write(byteData);
        }

        /// <summary>
        /// Maps the printer code name and BarWidthLevel "1" to "3" to the narrow,wide element pair
        /// sent in the barcode command; for example "39" at level "2" gives "2,4". Any other level
        /// leaves the result empty for listed types, and unlisted types such as "CODA" or "POST"
        /// get "1,1".
        /// </summary>
        private string GetRatio( string codeType )
        {
            string ret = string.Empty;
            switch (codeType)
            {
                case "128":
                case "EAN13":
                case "EAN8":
                case "UPCA":
                    switch (_settings.barcode.BarWidthLevel)
                    {
                        case "1":
                            ret = "2,2";
                            break;
                        case "2":
                            ret = "3,3";
                            break;
                        case "3":
                            ret = "4,4";
                            break;
                    }
                    break;

                case "128M":
                    switch (_settings.barcode.BarWidthLevel)
                    {
                        case "1":
                            ret = "1,1";
                            break;
                        case "2":
                            ret = "2,2";
                            break;
                        case "3":
                            ret = "3,3";
                            break;
                    }
                    break;

                case "39":
                case "39C":

                    switch (_settings.barcode.BarWidthLevel)
                    {
                        case "1":
                            ret = "1,3";
                            break;
                        case "2":
                            ret = "2,4";
                            break;
                        case "3":
                            ret = "2,6";
                            break;
                    }
                    break;

                case "25":
                case "25C":
                    switch (_settings.barcode.BarWidthLevel)
                    {
                        case "1":
                            ret = "2,5";
                            break;
                        case "2":
                            ret = "3,6";
                            break;
                        case "3":
                            ret = "3,9";
                            break;
                    }
                    break;

                case "93":
                case "MSI":
                    switch (_settings.barcode.BarWidthLevel)
                    {
                        case "1":
                            ret = "1,3";
                            break;
                        case "2":
                            ret = "2,6";
                            break;
                        case "3":
                            ret = "3,9";
                            break;
                    }
                    break;
                default:
                    ret = "1,1";
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Returns a fixed width for each code name and 0 for any name not listed.
        /// </summary>
        private int GetBarWidth(string codeType)
        {
            int ret = 0;
            switch( codeType )
            { 
                case "128":
                    ret = 304; 
                    break;
                case "128M":
                    ret = 336;
                    break;

                case "EAN13":
                case "UPCA":
                    ret = 320;
                    break;
                case "EAN8":
                    ret = 216;
                    break;
                case "EAN8+2":
                case "EAN8+5":
                case "POST":
                case "93":
                    ret = 300;
                    break;

                case "25":
                case "39C":
                    ret = 240;
                    break;
                case "25C":
                    ret = 288;
                    break;
                case "39":
                    ret = 360;
                    break;
                case "MSI":
                    ret = 216; 
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Wraps the value in double quotes as the printer commands require; embedded quotes are
        /// passed through unchanged.
        /// </summary>
        private string Q34(string str)
        {
            return Convert.ToString('"') + str + Convert.ToString('"');
        }

        /// <summary>
        /// Turns a display name into the printer's code name; the three Code 128 variants all map
        /// to "128M", and an unknown name gives an empty string.
        /// </summary>
        private string GetCodeType(string type)
        {
            string ret = string.Empty;
            switch (type)
            {
                case "UPC-A":
                    ret = "UPCA";
                    break;
                case "EAN-13":
                    ret = "EAN13";
                    break;
                case "EAN-8":
                    ret = "EAN8";
                    break;

                case "Codabar":
                    ret = "CODA";
                    break;
                case "PostNet":
                    ret = "POST";
                    break;

                case "Code 39":
                    ret = "39";
                    break;
                case "Code 39 Extended":
                    ret = "39C";
                    break;
                case "Code 93":
                    ret = "93";
                    break;
                case "MSI":
                    ret = "MSI";
                    break;

                case "Interleaved 2 of 5":
                    ret = "25";
                    break;
                case "Standard 2 of 5":
                    ret = "25C";
                    break;

                case "Code 128":
                    ret = "128";
                    break;
                case "Code 128-A":
                    ret = "128M";
                    break;
                case "Code 128-B":
                    ret = "128M";
                    break;
                case "Code 128-C":
                    ret = "128M";
                    break;
            }
            return ret;
        }
        #endregion
        #region; receive test
        /// <summary>
        /// Runs on the SerialPort's event thread. It reads whatever bytes are waiting, decodes them
        /// and appends them to ReceiveString.
        /// </summary>
        private void serialPort_DataReceived(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            SerialPort sp = (SerialPort)sender;
            lock (this)
            {
                try
                {
                    // Byte 로 받기 때문에 Encoding으로 변환해 주어야 한다. 
                    int countByte = sp.BytesToRead;
                    byte[] receiveCharTemp = new byte[countByte];
                    sp.Read(receiveCharTemp, 0, receiveCharTemp.Length);

                    Encoding encoding = Encoding.GetEncoding(949);
                    // Received text is appended until the burst ends, then passed on and cleared.
                    ReceiveString = ReceiveString + encoding.GetString(receiveCharTemp);

                    // Waits 50 ms so the rest of a reply can arrive; the text is passed on only if
                    // nothing more is pending, otherwise the next event keeps appending.
                    System.Threading.Thread.Sleep(50);

                    // ReceiveDataEvent Fire
                    if (sp.BytesToRead == 0)
                    {
                        FireReceiveHandler(ReceiveString);
                        ReceiveString = string.Empty;
                    }
                }
                catch(Exception ex)
                {
                    // Errors are reported through Msg and not rethrown, so they never escape the
                    // port's event thread.
                    FireMsgHandler(ex.ToString());
                }
            }
        }
        #endregion
    }

}
