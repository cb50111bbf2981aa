/*
 * Flashes a target board over one serial port, held in ser and passed to every loader object. The
 * constructor stores the file name and board, opens the port and settles Board.H8Controller. With
 * no file it asks the device; with a file it reads the file name. LoadLoaderInstance then picks
 * the matching programmer (Ldr_Pg) and flash loader (Ldr_Fl) pair. Programm runs the whole
 * sequence: reopen the port, pick the loaders again, parse the firmware file into Ldr_Pg.data,
 * start the flash loader, download, then restart the target's application and close the port. Each
 * device query saves the port's baud rate and parity, switches to board settings and restores them
 * afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Peldetix.Device.Driver.Flash
{
    //*********************************************************************************
    public class Loader
    {
        /// <summary>
        /// Static, so every Loader instance and any other caller of OnProgress raise progress
        /// through this one event, and subscribers see events from all of them.
        /// </summary>
        public static event EventHandler<ProgressEventArgs> EventProgress;

        /// <summary>
        /// When this is null or empty at construction, the controller type is detected by talking
        /// to the device; otherwise it is guessed from this file name.
        /// </summary>
        public string A20Filename;               // Name of A20 Programm
        public string A20Prog;

        /// <summary>
        /// The constructor's unknown-controller branch assigns both loaders, and LoadLoaderInstance
        /// reassigns them. For controller values it does not list, LoadLoaderInstance leaves
        /// whatever pair was set before.
        /// </summary>
        private ILoader Ldr_Pg;                         // Programmer RX660, RX210 Programmer
        private IBootloader Ldr_Fl;                     // Flashloader RX660, RX210 Bootloader

        /// <summary>
        /// The constructor and SetDevice write Board.H8Controller, and LoadLoaderInstance reads it
        /// to choose the loader pair. Its SP_Device, SP_PSOC and SP_Transfer settings drive the
        /// port in the different phases.
        /// </summary>
        public TargetController Board;                  // Current Selected target
        private readonly ShowData sd;

        public static void OnProgress(object sender, ProgressEventArgs args)
        {
            EventProgress?.Invoke(sender, args);
        }

        public string PortName { get; set; }

        /// <summary>
        /// A single port object is handed to every loader constructor, so changing BaudRate or
        /// Parity here also changes what the active loader talks through.
        /// </summary>
        private readonly SerialPort ser = new SerialPort();   // PC COMPORT

        //*****************************************************************
        public Loader(string _SerPort, TargetController Board, string a20FileName)
        {
            this.A20Filename = a20FileName;
            this.Board = Board;
            sd = new ShowData();
            // PortName and Board must both be set before OpenSerialPort, which reads PortName and
            // Board.SP_Device.
            PortName = _SerPort;
            OpenSerialPort();

            //--------------------------------------------------------
            // Controller aktivieren (DaughterBoard + Kunde)
            //--------------------------------------------------------

            if (string.IsNullOrEmpty(this.A20Filename))   // keine Datei aus der GUI
            {
                // GetRanFromDevice returns an empty FWInfo when the board has no version command
                // or no extractor. AutoDetectDevice maps the returned RAN to a controller.
                var cc = TargetController.AutoDetectDevice(GetRanFromDevice().RAN);

                switch (cc.Controller)
                {
                    // No known controller for this RAN. An RX660 pair is created first so that
                    // DetectRXCPU has a bootloader object to talk through, and its answer selects
                    // the RX210 or RX660 type. LoadLoaderInstance below then replaces the pair to
                    // match.
                    case TargetController.eH8Controller.unkn:

                        Ldr_Fl = new RXBootloader_RX660(ser, Board);
                        Ldr_Pg = new RXLoader_RX660(ser, Board);
                        switch (DetectRXCPU())
                        {
                            case RXBootloader_RX660.eBootloaderStart.RX210:     // Loader RX210 4kB Flashbereich
                                this.Board.H8Controller = TargetController.eH8Controller.RX210_F52106;
                                break;
                            case RXBootloader_RX660.eBootloaderStart.RX660:     // Loader RX660 12kB Flashbereich
                                this.Board.H8Controller = TargetController.eH8Controller.RX660_F56604;
                                break;
                            // If the CPU answer is neither type, the controller stays unknown, so
                            // LoadLoaderInstance keeps this temporary RX660 pair.
                            default:
                                this.Board.H8Controller = TargetController.eH8Controller.unkn;
                                break;
                        }

                        break;

                    // Detected H8 and RX210 types are copied directly. The switch has no default,
                    // so any other detected value leaves Board.H8Controller unchanged.
                    case TargetController.eH8Controller.H8_3687:
                        this.Board.H8Controller = cc.Controller;
                        break;

                    case TargetController.eH8Controller.RX210_F52106:
                        this.Board.H8Controller = cc.Controller;
                        break;
                }  // switch
            }
            else    // A20 Dateiname vorhanden
            {
                // erkenne Filename ob fremde Software oder unsere Software
                var cc = TargetController.AutoDetectDevice(Path.GetFileName(this.A20Filename));
                // The file-name guess is applied only when the board does not already name a
                // controller, so a preset type takes priority over the name.
                if (Board.H8Controller == TargetController.eH8Controller.unkn)
                    Board.H8Controller = cc.Controller;
            }

            //--------------------------------------------------------------

            LoadLoaderInstance();

        }

        //*****************************************************************
        public Loader(string _SerPort, TargetController Board) : this(_SerPort, Board, null)
        {

        }

      
        //************************************************************************************
        private void LoadLoaderInstance()
        {
            // Chooses the pair from Board.H8Controller. This runs again in Programm and SetDevice,
            // so a changed controller takes effect before the next programming run.
            switch (Board.H8Controller)
            {
                case TargetController.eH8Controller.H8_3687:           // Start H8/3687
                    Ldr_Pg = new TinyLoader(ser, Board);                         // Ramloader
                    Ldr_Fl = new TinyBootloader(ser, Board);                     // Gleitender Flashloader
                    break;
               
                case TargetController.eH8Controller.RX210_F52106:      // Start RX210 4kB Bootloader
                    Ldr_Pg = new RXLoader_RX210(ser, Board);                     // RX210 Ramloader
                    Ldr_Fl = new RXBootloader_RX210(ser, Board);                 // RX210 Flashloader
                    break;
               
                case TargetController.eH8Controller.RX660_F56604:      // Start RX660 12kB Bootloader
                    Ldr_Pg = new RXLoader_RX660(ser, Board);                     // RX660 Ramloader
                    Ldr_Fl = new RXBootloader_RX660(ser, Board);                 // RX660 Flashloader
                    break;
                
                // Unknown or unlisted controller: returns without touching Ldr_Pg or Ldr_Fl.
                default:
                    return;
            }
        }

        //************************************************************************************
        // Extract Version from File Name
        //************************************************************************************
        public static float GetA20Version(string strA20)    // e.g. 10009-TT1064–X-TFT-Display–E1.1003a.mot
        {
            // Parses the four characters from GetA20VersionShort as an invariant-culture float.
            // Any exception, such as no four characters or a non-numeric text, yields 0.
            try 
            { 
                return float.Parse(GetA20VersionShort(strA20), NumberStyles.Float, CultureInfo.InvariantCulture);
            }
            catch { return 0; }
        }
        //************************************************************************************
        public static string GetA20VersionShort(string strA20) // e.g. 10009-TT1064–X-TFT-Display–E1.1003a.mot
        {
            // Takes the four characters after the last ASCII '-'. For "12345-X-1003a.mot" that
            // gives "1003". With no '-' at all, LastIndexOf returns -1, so it starts at index 0.
            // Fewer than four remaining characters makes Substring throw.
            return strA20.Substring(strA20.LastIndexOf('-') + 1, 4);
        }

        //************************************************************************************
        // Com Port oeffnen
        //************************************************************************************
        public void OpenSerialPort()
        {
            // The port is closed first so that the new settings below apply to a fresh open.
            if (ser.IsOpen) ser.Close();

            try
            {
                ser.PortName = PortName;
                // Normal device settings. The boot phases switch to SP_PSOC and SP_Transfer
                // instead.
                ser.BaudRate = Board.SP_Device.Baudrate;
                ser.Parity = Board.SP_Device.Parity;
                ser.DataBits = 8;
                ser.StopBits = StopBits.One;
                ser.Encoding = Encoding.Default;
                ser.WriteBufferSize = 8192;
                ser.ReadBufferSize = 8192;
                ser.Open();
            }
            catch (Exception)
            {
                // An open failure is only reported to sd. The port stays closed and the caller
                // gets no exception.
                sd.Add($"Could not open Serport {ser.PortName}");
            }
        }
        //************************************************************************************
        // Com Port schliessen
        //************************************************************************************
        public void CloseSerialPort()
        {
            ser.Close();
        }
        //************************************************************************************
        // Programmiere das Motorolaformat in die Controller Software Ramloader
        //************************************************************************************
        public bool Programm()
        {
            if (sd == null)
                return false;

            try
            {
                sd.Add("Boot Loader starting..");

                // Reopened because earlier queries such as GetVersion close the port when they
                // finish.
                OpenSerialPort();           // open Serial Port

                // Picks the loaders again in case SetDevice or detection changed
                // Board.H8Controller since construction.
                LoadLoaderInstance();       // check Loader for Device

                Ldr_Fl.LoadBootLoaderFromResources(sd);             // Loader Info laden
                // Must run before ShowUsedBlocks and StartLoader. It fills Ldr_Pg.data from
                // A20Filename and passes the file's RAN to Board.ConfigRAN. A missing file or a
                // checksum error throws here and ends in the catch.
                Load_Files();               // MOT File pruefen und laden

                // Show which is used
                Ldr_Pg.data.ShowUsedBlocks(text => sd.Add(text), Board.GetFlashArea.Start, Board.FlashSize);

                // Hands the parsed image to the flash loader before the download step writes the
                // program.
                StartLoader(Ldr_Pg.data);    // Flashloader laden und starten
                Ldr_Pg.DownloadA20Prog();           // RamLoader starten und aktuelles Programm schreiben

                sd.Add("Programm written to Flash !!");

                return true;
            }
            catch (Exception ex)
            {
                // A failure is shown, held for three seconds, and reported as false. The finally
                // block still runs.
                sd.Add(ex.Message);
                Thread.Sleep(3000);
                return false;
            }
            finally
            {
                // Runs on success and on failure, so the target is always told to start its
                // application. Errors from that are only logged, and the port is closed last.
                try
                {
                    RunProgramm();          // DTG Software starten
                }
                catch (Exception ex)
                {
                    sd.Add(ex.Message);
                }
                CloseSerialPort();          // COM Schliessen
            }
        }
        //************************************************************************************
        // CPU erkennen RX210 4kB oder RX660 12kB Bootloader
        //************************************************************************************
        public RXBootloader_RX660.eBootloaderStart DetectRXCPU()
        {
            // Switches the shared port to the SP_PSOC settings after OpenCom, then starts the
            // bootloader and reads its start answer through the static BootLoaderStart.
            Ldr_Fl.OpenCom();
            ser.BaudRate = Board.SP_PSOC.Baudrate;
            ser.Parity   = Board.SP_PSOC.Parity;
            Thread.Sleep(50);

            Ldr_Fl.StartBootLoader();
            var ret = RXBootloader_RX660.BootLoaderStart(ser);
            // Detection ends by restarting the application, so the target is left running its
            // normal software rather than the bootloader.
            RunProgramm();
            Ldr_Fl.CloseCom();

            return ret;
        }
        //************************************************************************************
        // Loader starten
        //************************************************************************************
        public void StartLoader(IMotHex data)
        {
            Ldr_Fl.OpenCom();
            ser.BaudRate = Board.SP_PSOC.Baudrate;
            ser.Parity = Board.SP_PSOC.Parity;
            // The board name decides, after the loader has started, whether an info query follows.
            // Boards whose names start with CAPO, CTT1 or mATOS (case-insensitive) skip it; all
            // others call GetInfo.
            var st = Board.BoardName;

            // Bootloader start, parameter setup and flash loader download all run at the SP_PSOC
            // settings set just above.
            Ldr_Fl.StartBootLoader();
            Ldr_Fl.SetParameter();
            Ldr_Fl.LoadFlashLoader(sd, data);

            // From here on the port uses the transfer settings that the following download step
            // talks through.
            ser.BaudRate = Board.SP_Transfer.Baudrate;
            ser.Parity = Board.SP_Transfer.Parity;

            // eigenes Protokoll -> RS485
            if (!(st.StartsWith("CAPO", StringComparison.InvariantCultureIgnoreCase) ||
                  st.StartsWith("CTT1", StringComparison.InvariantCultureIgnoreCase) ||
                  st.StartsWith("mATOS", StringComparison.InvariantCultureIgnoreCase)))
            {
                if (Ldr_Fl.GetInfo())
                {
                    sd.Add("Flash Loader loaded and started");
                    sd.ShowFLParameter(Ldr_Fl.Info);
                }
                else
                    sd.Add("No Answer !!");
            }
            // Raised for every board, whether or not the info query ran or answered.
            OnProgress(this, new ProgressEventArgs(-1));
        }
        //************************************************************************************
        // Normale Software starten
        //************************************************************************************
        private void RunProgramm()
        {
            // Uses the SP_PSOC settings. The power-on command is sent before the reset command.
            Ldr_Fl.OpenCom();
            ser.BaudRate = Board.SP_PSOC.Baudrate;
            ser.Parity = Board.SP_PSOC.Parity;
            try
            {
                Ldr_Fl.SendPSOCCommand(Board.Cmd_IntPwrOn);   // power K82
                Ldr_Fl.SendPSOCCommand(Board.Cmd_ResetH8);    // start application
                sd.Add("Boot Loader stopped - Programm started");
            }
            catch (Exception ex)
            {
                // Command errors are logged, not thrown, so CloseCom below still runs.
                sd.Add(ex.ToString());
            }
            Ldr_Fl.CloseCom();                                // Programm starten
        }
        //************************************************************************************
        //************************************************************************************
        public void Load_FlashLoader_From_Resource()
        {
            try
            {
                // The same resource load as Programm's first step, but any exception is logged
                // instead of propagated.
                Ldr_Fl.LoadBootLoaderFromResources(sd);  // Loader-Info einlesen
            }
            catch (Exception ex)
            {
                sd.Add(ex.ToString());
            }
        }
        //************************************************************************************
        void Load_Files()                                    // .Mot, .Srec Datei laden      
        {
            sd.Add($"Load File {this.A20Filename}");
            Ldr_Pg.data.LoadFlashData(A20Filename);
            // Passes the RAN read from the file's version field to the board configuration. RAN is
            // 0 if the file has no version data there.
            Board.ConfigRAN.Invoke(Ldr_Pg.data.RXVersion.RAN);
        }

        //************************************************************************************
        // Get A20 Version out of A20 string
        //************************************************************************************
        public string GetVersion()
        {
            string sip = string.Empty;

            // Extrage RAN Nummer aus Filename
            if (Ldr_Pg.data.RXVersion.RAN == 0)
            {
                try
                {
                    // Reached only when the loaded data carries RAN 0, for example before any file
                    // is parsed. The RAN is then taken from the file name instead.
                    var tmp0 = Path.GetFileName(A20Filename);
                    if (!string.IsNullOrEmpty(tmp0))
                    {
                        // The first five characters of the name are read as the RAN:
                        // "12345-abc.mot" gives 12345. A shorter or non-numeric name throws and
                        // falls to ConfigRAN(0). An empty name calls nothing.
                        string ran = tmp0.Substring(0,5);
                        Board.ConfigRAN.Invoke(Convert.ToInt32(ran));
                    }
                }
                catch
                {
                    Board.ConfigRAN.Invoke(0);
                }

            }
            else
                Board.ConfigRAN.Invoke(Ldr_Pg.data.RXVersion.RAN);

                
            // Without a version command the device is not contacted at all.
            if (Board.Cmd_GetVersion == "")
                return "";

            // The current baud rate, parity and encoding are saved here and restored below,
            // whether the exchange succeeds or not.
            TargetController.SerParameter old;
            old.Parity = ser.Parity;
            old.Baudrate = ser.BaudRate;

            var oldEnc = ser.Encoding;

            try
            {
                if (ser.IsOpen) 
                    ser.Close();
                ser.Parity   = Board.SP_Device.Parity;
                ser.BaudRate = Board.SP_Device.Baudrate;
                ser.Encoding = Encoding.Default;
                                
                ser.Open();

                ser.DiscardInBuffer();
                Thread.Sleep(10);
                // The reply is whatever arrived within 500 ms after the command. Nothing marks its
                // end.
                ser.Write(Board.Cmd_GetVersion);
                Thread.Sleep(500);
                sip = ser.ReadExisting();
                ser.Close();
            }
            catch
            {
                // ignored
            }                      // Wichtig, sonst bleibt V24 fuer ewig belegt, wenn Modul dann abgezogen wird 
            // Runs after the swallowed catch as well, so an exception after Open cannot leave the
            // port open.
            if (ser.IsOpen) 
                ser.Close();
            ser.Parity = old.Parity;
            ser.BaudRate = old.Baudrate;
            ser.Encoding = oldEnc;

            return sip;
        }

        //************************************************************************************
        // Get RAN from device
        //************************************************************************************
        public FWInfo GetRanFromDevice()
        {
            // Without both a version command and an extractor, an empty FWInfo comes back without
            // touching the port.
            if (Board.Cmd_GetVersion == "" || Board.ExtractInfo == null)
                return new FWInfo();

            string sip = string.Empty;

            TargetController.SerParameter old;
            old.Parity = ser.Parity;
            old.Baudrate = ser.BaudRate;

            var oldEnc = ser.Encoding;

            try
            {
                if (ser.IsOpen) 
                    ser.Close();
                ser.Parity   = Board.SP_Device.Parity;
                ser.BaudRate = Board.SP_Device.Baudrate;
                ser.Encoding = Encoding.Default;
                                
                ser.Open();

                ser.DiscardInBuffer();
                Thread.Sleep(10);
                // The command is sent twice, 50 ms apart. The first reply is read and discarded,
                // and only the second is parsed.
                ser.Write(Board.Cmd_GetVersion);
                Thread.Sleep(50);
                ser.ReadExisting();
                ser.Write(Board.Cmd_GetVersion);
                Thread.Sleep(50);
                sip = ser.ReadExisting();
                ser.Close();
            }
            catch
            {
                // ignored
            }   // Wichtig, sonst bleibt V24 fuer ewig belegt, wenn Modul dann abgezogen wird 
            if (ser.IsOpen) 
                ser.Close();
            ser.Parity = old.Parity;
            ser.BaudRate = old.Baudrate;
            ser.Encoding = oldEnc;

            // If the exchange threw, sip is still empty and the extractor receives an empty
            // string.
            return Board.ExtractInfo(sip);
        }

        public FWInfo GetFWInfo()
        {
            // With an extractor, the raw GetVersion reply is parsed. Otherwise the result is built
            // from the board name and GetVersionShort, with an empty RAN.
            if (Board.ExtractInfo != null)
            {
                return Board.ExtractInfo(GetVersion());
            }
            
            return new FWInfo
            {
                Name = Board.BoardName, 
                RAN = "", 
                Vers = GetVersionShort()
            };
        }

        public string GetVersionShort()
        {
            // An empty reply is retried once. A second empty reply still flows on.
            var xxx = GetVersion();
            if (xxx == string.Empty)
            {
                xxx = GetVersion();				// retry one time
            }
            if(Board.ExtractInfo != null)
                return Board.ExtractInfo.Invoke(xxx).Vers;

            string VersShort = "0.0";
            try
            {
                // Without an extractor, the version is the second comma-separated field with
                // trailing 'À' and 'ð' removed: "ABC,1.23À" gives "1.23". A reply without a comma
                // gives "0.0".
                var name = xxx.Split(',');
                if( name.Length <= 1)
                    return VersShort;
                VersShort = name[1].TrimEnd('À', 'ð');

            }
            catch { VersShort = "0.0"; }

            return VersShort;
        }


        //************************************************************************************
        public string SendCmdTR(string Cmd)     //*** for Display offered in Parameter
        {
            // Unlike GetVersion, Encoding is not changed here. The ReadTimeout and NewLine set
            // below remain on the port after the call.
            string str;
            TargetController.SerParameter old;
            old.Parity = ser.Parity;
            old.Baudrate = ser.BaudRate;


            try
            {
                if (ser.IsOpen) 
                    ser.Close();

                ser.Parity = Board.SP_Device.Parity;
                ser.BaudRate = Board.SP_Device.Baudrate;
                // ReadLine waits up to 500 ms for a '\r'-terminated answer.
                ser.ReadTimeout = 500;
                ser.NewLine = "\r";
              
                ser.Open();
                ser.DiscardInBuffer();
                Thread.Sleep(10);

                ser.Write(Cmd);
                Thread.Sleep(100);
                str = ser.ReadLine();
                ser.Close();
            }
            catch
            {
                // A timeout and any other failure both return the text "Timeout", so callers
                // cannot tell them apart.
                str =  "Timeout";
            }          //* Wichtig, sonst bleibt V24 fuer ewig belegt, wenn Modul dann abgezogen wird 
            if (ser.IsOpen) ser.Close();
            ser.Parity = old.Parity;
            ser.BaudRate = old.Baudrate;

            return str;
        }

        //************************************************************************************
        public void SetDevice(TargetController.eTargetBoard tmpBoard, int ran)
        {
            // Reinitialising the board can change its controller, so the loader pair is chosen
            // again straight away.
            Board.ReInit(tmpBoard, ran);
            LoadLoaderInstance();
        }

    }
}
