/*
 * Supports flashing firmware to target boards over a serial port. TargetController maps a board
 * choice, and optionally a numeric RAN code, to a board name, crystal frequency, serial settings
 * and text commands for starting the boot loader, resetting and reading the version. It also gives
 * the flash layout of the selected controller, and AutoDetectDevice picks board and controller
 * from digit groups in a hex file name. RXLoader_RX660 holds a serial port and a TargetController
 * and offers raw serial helpers: open with DTR and RTS raised, send a string byte by byte, and
 * poll for a fixed number of reply bytes. Version replies are parsed into FWInfo through the
 * board's ExtractInfo delegate, and ShowData turns text lines into progress events through
 * Loader.OnProgress.
 */
using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Peldetix.Device.Driver.Flash
{
    /// <summary>
    /// Serial helper for the RX660 target. The port is not opened on construction, so OpenCom has
    /// to run before SendString or RecData, and CloseCom releases the port again.
    /// </summary>
    public class RXLoader_RX660 : ILoader
    {
        /// <summary>
        /// The port object comes from the caller, so opening or closing it here affects any other
        /// holder of the same instance.
        /// </summary>
        public SerialPort ser;

        /// <summary>
        /// Stored as given by the constructor, not copied, so a later ReInit on the same controller
        /// object is seen through this field.
        /// </summary>
        public TargetController H8Board;

        /// <summary>
        /// Raises a progress event with this loader as sender; Progress is passed through
        /// unchanged.
        /// </summary>
        public void OnEventProgress(int Progress)
        {
            Loader.OnProgress(this, new ProgressEventArgs(Progress));
        }

        public IMotHex data { get; set; }

        /// <summary>
        /// Keeps references to the caller's port and controller and creates a new image buffer for
        /// this loader only.
        /// </summary>
        public RXLoader_RX660(SerialPort _ser, TargetController _ctr)
        {
            ser = _ser;
            data = new MotHexRX(1024);
            // BlocksPerLine is set right after creation, so the buffer's line layout is fixed
            // before anything is loaded into it.
            data.BlocksPerLine = 16;
            this.H8Board = _ctr;
        }

        public void DownloadA20Prog()
        {
        }

        public strLoaderInfo Info { get; set; }

        public bool GetInfo()
        {
            return false;
        }

        public bool GetInfo(TinyBootloader ldr)
        {
            return false;
        }

        public void LoadInfo(byte[] Resp)
        {
            Info = new strLoaderInfo
            {
                Offset = 0,
                NoProg = 0,
                Vers = new Version(0, 0, 0, 0),
                QuartzFreq = 0,
                Baudrate = 0,
                cName = string.Empty,
                b1 = 0,
                b2 = 0,
                b3 = 0,
                b4 = 0
            };
        }

        /// <summary>
        /// Opens the port only when it is closed and raises DTR and RTS after opening. The 100 ms
        /// pause runs only on that path, so calling OpenCom on an open port returns at once and
        /// leaves the line states as they are.
        /// </summary>
        public void OpenCom()
        {
            if (!ser.IsOpen)
            {
                ser.Open();
                ser.DtrEnable = true;
                ser.RtsEnable = true;
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// A port that is already closed is skipped, so CloseCom can be called any number of times.
        /// </summary>
        public void CloseCom()
        {
            if (ser.IsOpen)
            {
                ser.Close();
            }
        }

        /// <summary>
        /// Sends each character through its own one-byte Write call. An empty string sends nothing
        /// and ends with Sleep(0).
        /// </summary>
        public void SendString(string str)
        {
            byte[] buf = new byte[str.Length];

            for (int i = 0; i < buf.Length; i++)
            {
                // Only the low 8 bits of each char are kept, so any character above U+00FF loses
                // its high byte.
                buf[0] = (byte)(str[i] & 0xFF);
                ser.Write(buf, 0, 1);
            }
            Thread.Sleep(str.Length);       // wait for 1 ms per char
        }

        /// <summary>
        /// Waits until Count bytes are buffered or about timeOut polls have passed, and returns
        /// true on timeout. Data always has length Count; on timeout only the bytes that had
        /// arrived are copied and the rest stay zero. Example: Count 4, timeOut 3, two bytes
        /// arrive: three polls run, timeout becomes true, Data is b0, b1, 0, 0.
        /// </summary>
        public bool RecData(out byte[] Data, int Count, int timeOut)
        {
            bool timeout = false;
            Data = new byte[Count];

            int cnt;
            do
            {
                // The sleep comes before the first check, so even data that is already waiting
                // costs at least one poll. A timeOut of zero or less still runs one poll and then
                // reports a timeout unless all requested bytes are already buffered.
                Thread.Sleep(1);
                // timeOut counts polls, not measured time; each Sleep(1) can last longer than a
                // millisecond depending on the system timer, so the real wait can exceed timeOut
                // ms.
                timeOut--;
                cnt = ser.BytesToRead;
                // The timeout only counts while bytes are still missing; if the last poll finds
                // all Count bytes, the call succeeds even with timeOut at zero.
                if ((timeOut <= 0) && (cnt < Count))
                {
                    timeout = true;
                }

            } while ((cnt < Count) && (! timeout));

            // At most Count bytes are read, so surplus bytes that were already waiting are not
            // returned.
            for (int i = 0; i < Math.Min(cnt, Count); i++)
            {
                Data[i] = (byte)ser.ReadByte();
            }
            // Drops whatever is still buffered, including surplus bytes and bytes that arrived
            // after the last BytesToRead check, so the next call starts from an empty input
            // buffer.
            ser.DiscardInBuffer();
            return timeout;
        }
    }

    /// <summary>
    /// Turns lines of text into progress events, one event for each non-empty line.
    /// </summary>
    public class ShowData
    {
        public void OnEventProgress(string progress)
        {
            // Uses the string form of ProgressEventArgs, so the same event path carries text
            // instead of a number.
            Loader.OnProgress(this, new ProgressEventArgs(progress));
        }


        public int BlocksPerLine = 32;

        public ShowData()
        {
        }

        /// <summary>
        /// Null or empty text raises no event, so callers can pass optional values without checking
        /// them first.
        /// </summary>
        public void Add(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            OnEventProgress(text);
        }


        public void ShowFLParameter(strLoaderInfo Info)
        {
            Add($"Name:     {Info.cName}");
            Add($"Version:  {Info.Vers.ToString(2)}");
            Add($"Baudrate: {Info.Baudrate} Baud");
            Add($"Quarz:    {Info.QuartzFreq / 1000000.0f:F3} MHz");
            Add($"Offset:   {Info.Offset:X4}");
            Add($"NoProg:   {Info.NoProg:X}");
        }
    }

    /// <summary>
    /// Firmware identity taken from a version reply by TargetController's ExtractInfo parsers; the
    /// text fields start empty, so ToString never sees null on a fresh instance.
    /// </summary>
    public class FWInfo
    {
        public string Name = string.Empty;
        public string RAN = string.Empty;
        public string Vers = string.Empty;
        /// <summary>
        /// Numeric form of Vers, set only by RXExtractFWInfo; it stays 0 when parsing fails or when
        /// the tiny parser is used.
        /// </summary>
        public float fVers;

        /// <summary>
        /// Joins the non-empty parts as Name,RAN-Vers. Example: Name A, RAN 80059, Vers 1.2 gives
        /// A,80059-1.2; with Name and RAN empty only 1.2 is returned. fVers is not part of the
        /// text.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(Name))
            {
                sb.Append(Name);
                sb.Append(',');
            }
            if (!string.IsNullOrEmpty(RAN))
            {
                sb.Append(RAN);
                sb.Append('-');
            }
            sb.Append(Vers);

            return sb.ToString();
        }
    }

    /// <summary>
    /// Describes one target board. ReInit fills the public fields from an eTargetBoard value and
    /// installs that board's ConfigRAN and ExtractInfo delegates; the flash properties then answer
    /// from H8Controller, which ConfigRAN may change afterwards.
    /// </summary>
    public class TargetController
    {
        public int QuartzFrequency;
        public string BoardName;
        public eH8Controller H8Controller;

        /// <summary>
        /// ReInit resets all seven commands to empty before the board case fills the ones it uses,
        /// so an empty string means the current board has no such command.
        /// </summary>
        public string Cmd_StartBoot0 = "";
        public string Cmd_StartBoot = "";
        public string Cmd_ResetH8 = "";
        public string Cmd_SwitchOn = "";
        public string Cmd_IntPwrOff = "";
        public string Cmd_IntPwrOn = "";
        public string Cmd_GetVersion = "";

        /// <summary>
        /// Hook for applying a RAN code; each ReInit replaces it, and the installed lambdas write
        /// fields of this instance through their closure.
        /// </summary>
        public delConfigRAN ConfigRAN;
        public delExtractInfo ExtractInfo;
        public eBootLoaderStart BootloaderStart;
        public SerParameter SP_PSOC;
        public SerParameter SP_Device;
        public SerParameter SP_Transfer;
        public eTargetBoard eBoard;

        /// <summary>
        /// H8_3687 blocks in ascending order; the sizes add up to 4 x 1024 + 28672 + 16384 + 8192 =
        /// 57344 = 0xE000, the same span that FlashSize and GetFlashArea give for that controller.
        /// </summary>
        private readonly sFlashBlock[] Blocks3687 = new sFlashBlock[]
        {
            new sFlashBlock(0x0000, 1024),
            new sFlashBlock(0x0400, 1024),
            new sFlashBlock(0x0800, 1024),
            new sFlashBlock(0x0C00, 1024),
            new sFlashBlock(0x1000, 28672),
            new sFlashBlock(0x8000, 16384),
            new sFlashBlock(0xC000, 8192),
        };
        /// <summary>
        /// Listed from the top of the address space downward, so index 0 is the highest block.
        /// Eight 8 KB blocks cover 0xFFFF0000 to 0xFFFFFFFF and fourteen 32 KB blocks reach down to
        /// 0xFFF80000: 64 KB + 448 KB = 512 KB = 0x80000, matching GetFlashArea for RX660.
        /// </summary>
        private readonly sFlashBlock[] BlocksRX660 = new sFlashBlock[]
        {
            new sFlashBlock(0xFFFFE000, 8192),      //0
            new sFlashBlock(0xFFFFC000, 8192),      //1
            new sFlashBlock(0xFFFFA000, 8192),      //2
            new sFlashBlock(0xFFFF8000, 8192),      //3
            new sFlashBlock(0xFFFF6000, 8192),      //4
            new sFlashBlock(0xFFFF4000, 8192),      //5
            new sFlashBlock(0xFFFF2000, 8192),      //6
            new sFlashBlock(0xFFFF0000, 8192),      //7
            new sFlashBlock(0xFFFE8000, 32768),     //8
            new sFlashBlock(0xFFFE0000, 32768),     //9
            new sFlashBlock(0xFFFD8000, 32768),     //10
            new sFlashBlock(0xFFFD0000, 32768),     //11
            new sFlashBlock(0xFFFC8000, 32768),     //12
            new sFlashBlock(0xFFFC0000, 32768),     //13
            new sFlashBlock(0xFFFB8000, 32768),     //14
            new sFlashBlock(0xFFFB0000, 32768),     //15
            new sFlashBlock(0xFFFA8000, 32768),     //16
            new sFlashBlock(0xFFFA0000, 32768),     //17
            new sFlashBlock(0xFFF98000, 32768),     //18
            new sFlashBlock(0xFFF90000, 32768),     //19
            new sFlashBlock(0xFFF88000, 32768),     //20
            new sFlashBlock(0xFFF80000, 32768),     //21
        };

        /// <summary>
        /// Baud rate and parity for one serial link. ReInit passes a literal 0 as parity in several
        /// places, which C# converts to Parity.None.
        /// </summary>
        public struct SerParameter
        {
            public int Baudrate;
            public Parity Parity;

            public SerParameter(int _baud, Parity _parity)
            {
                this.Baudrate = _baud;
                Parity = _parity;
            }
        }

        /// <summary>
        /// Number paired with a label; ToString returns only the label, so n does not appear when
        /// the value is shown as text.
        /// </summary>
        public struct NumString
        {
            public int n;
            public string name;


            public NumString(int n, string name)
            {
                this.n = n;
                this.name = name;
            }

            public override string ToString()
            {
                return this.name;
            }
        }


        /// <summary>
        /// A RAN of zero or more is applied through the board's ConfigRAN at the end of ReInit.
        /// </summary>
        public TargetController(eTargetBoard ctr, int RAN)
        {
            ReInit(ctr, RAN);
        }

        /// <summary>
        /// Passing -1 skips ConfigRAN, so H8Controller keeps the board default: H8_3687 for the H8
        /// boards, RX660_F56604 for TR4 and unkn for the other RX boards.
        /// </summary>
        public TargetController(eTargetBoard ctr)
        {
            ReInit(ctr, -1);
        }

        public struct sDetectDevice
        {
            public eTargetBoard Board;
            public eH8Controller Controller;

            public sDetectDevice(eTargetBoard board, eH8Controller controller)
            {
                Board = board;
                Controller = controller;
            }
        }


        /// <summary>
        /// Picks board and controller from the first known digit group found anywhere in
        /// HexFileName, including any directory part, checked in the order written; a name holding
        /// two groups takes the one listed first here. The RX groups are the codes the board's
        /// ConfigRAN accepts, e.g. 80059 gives CAPO25_Main with RX210, as ConfigRAN(80059) does. No
        /// match returns unkn for both, and a null name throws NullReferenceException.
        /// </summary>
        public static sDetectDevice AutoDetectDevice(string HexFileName)
        {
            if (HexFileName.Contains("10122"))
            {
                return new sDetectDevice(eTargetBoard.WR50_UU, eH8Controller.H8_3687);
            }
            else if (HexFileName.Contains("10123"))
            {
                return new sDetectDevice(eTargetBoard.WR50_PCU, eH8Controller.H8_3687);
            }
            else if (HexFileName.Contains("10156"))
            {
                return new sDetectDevice(eTargetBoard.TR1, eH8Controller.H8_3687);
            }
            else if (HexFileName.Contains("80040"))
            {
                return new sDetectDevice(eTargetBoard.WRMux, eH8Controller.H8_3687);
            }
            else if (HexFileName.Contains("80041"))
            {
                return new sDetectDevice(eTargetBoard.WR14, eH8Controller.H8_3687);
            }
            else if (HexFileName.Contains("80045"))
            {
                return new sDetectDevice(eTargetBoard.TRMarkIII, eH8Controller.H8_3687);
            }

            if (HexFileName.Contains("80059"))
            {
                return new sDetectDevice(eTargetBoard.CAPO25_Main, eH8Controller.RX210_F52106);
            }
            else if (HexFileName.Contains("80100"))
            {
                return new sDetectDevice(eTargetBoard.CAPO25_Main, eH8Controller.RX660_F56604);
            }
            else if (HexFileName.Contains("80061"))
            {
                return new sDetectDevice(eTargetBoard.CAPO25_OOC, eH8Controller.RX210_F52106);
            }
            else if (HexFileName.Contains("80101"))
            {
                return new sDetectDevice(eTargetBoard.CAPO25_OOC, eH8Controller.RX660_F56604);
            }
            else if (HexFileName.Contains("80066"))
            {
                return new sDetectDevice(eTargetBoard.CTT1, eH8Controller.RX210_F52106);
            }
            else if (HexFileName.Contains("80102"))
            {
                return new sDetectDevice(eTargetBoard.CTT1, eH8Controller.RX660_F56604);
            }
            else if (HexFileName.Contains("80072"))
            {
                return new sDetectDevice(eTargetBoard.mATOS_Main, eH8Controller.RX210_F52106);
            }
            else if (HexFileName.Contains("80097"))
            {
                return new sDetectDevice(eTargetBoard.mATOS_Main, eH8Controller.RX660_F56604);
            }
            else if (HexFileName.Contains("80073"))
            {
                return new sDetectDevice(eTargetBoard.mATOS_TR, eH8Controller.RX210_F52106);
            }
            else if (HexFileName.Contains("80098"))
            {
                return new sDetectDevice(eTargetBoard.mATOS_TR, eH8Controller.RX660_F56604);
            }
            else if (HexFileName.Contains("80099"))
            {
                return new sDetectDevice(eTargetBoard.TR4, eH8Controller.RX660_F56604);
            }

            return new sDetectDevice(eTargetBoard.unkn, eH8Controller.unkn);
        }



        /// <summary>
        /// WRMuxA has the same value as WRMux, so WRMuxB to WRMuxD follow it by one each and ReInit
        /// lists that value only once as WRMux; Enum.ToString on it may return either name.
        /// </summary>
        public enum eTargetBoard
        {
            unkn,
            WR14,           // H8/3687
            TRMarkIII,      // H8/3687
            WR50_UU,        // H8/3687
            WR50_PCU,       // H8/3687
            TR1,            // H8/3687
            WRMux,          // H8/3687
            WRMuxA = WRMux, // H8/3687
            WRMuxB,         // H8/3687
            WRMuxC,         // H8/3687
            WRMuxD,			// H8/3687
            CAPO25_Main,
            CAPO25_OOC,
            CTT1,
            mATOS_Main,
            mATOS_TR,
            TR4,
        }

        public enum eH8Controller
        {
            unkn,
            H8_3687,
            RX210_F52106,
            RX660_F56604,
        }

        public enum eBootLoaderStart
        {
            RxDCommand,
            OnChip,
            notdefined,
        }

        /// <summary>
        /// Reconfigures this instance for board ctr. Commands, H8Controller, ConfigRAN and
        /// ExtractInfo are reset first, but BoardName, QuartzFrequency, the three SerParameter
        /// fields and BootloaderStart are only written by the cases that set them, so a board that
        /// leaves one out keeps the value from an earlier ReInit. unkn matches no case and only
        /// gets the reset values.
        /// </summary>
        public void ReInit(eTargetBoard ctr, int RAN)
        {
            this.Cmd_StartBoot0 = "";
            this.Cmd_StartBoot = "";
            this.Cmd_ResetH8 = "";
            this.Cmd_SwitchOn = "";
            this.Cmd_IntPwrOff = "";
            this.Cmd_IntPwrOn = "";
            this.Cmd_GetVersion = "";

            this.eBoard = ctr;
            // Default for boards whose case does not set a controller, which here are the H8
            // boards.
            this.H8Controller = eH8Controller.H8_3687;
            // The default hook accepts any RAN and changes nothing; only the RX board cases
            // replace it.
            ConfigRAN = (int r) => { return; };
            ExtractInfo = this.TinyExtractFWInfo;

            switch (ctr)
            {
                case eTargetBoard.TR1:
                    {
                        BoardName = "TR1";
                        QuartzFrequency = 18432000;
                        SP_PSOC = new SerParameter(19200, 0);
                        SP_Device = new SerParameter(19200, 0);
                        SP_Transfer = new SerParameter(19200, 0);
                        BootloaderStart = eBootLoaderStart.RxDCommand;

                        Cmd_StartBoot0 = "ez1\r";
                        // The concatenation appends a NUL character after the carriage return of
                        // both TR1 boot and reset commands.
                        Cmd_StartBoot = "zzzzzzzzzzzzzzzzzzzzzzzzzzzStartFlashBootLoader\r" + '\0';
                        Cmd_ResetH8 = "zzzzzzzzzzzzzzzzzzzzzzzzzzzResetH8Controller\r" + '\0';
                        Cmd_GetVersion = "gvl\r";
                        break;
                    }
                case eTargetBoard.TRMarkIII:
                    {
                        QuartzFrequency = 16000000;
                        SP_PSOC = new SerParameter(19200, Parity.Even);
                        SP_Device = new SerParameter(19200, Parity.Even);
                        SP_Transfer = new SerParameter(38400, 0);
                        BoardName = "TRMk3";
                        BootloaderStart = eBootLoaderStart.RxDCommand;

                        Cmd_StartBoot = "\rStartFlashBootLoader\r";
                        Cmd_ResetH8 = "\rResetH8Controller\r";
                        Cmd_GetVersion = "?v1\r";
                        break;
                    }
                case eTargetBoard.WRMux:
                case eTargetBoard.WRMuxB:
                case eTargetBoard.WRMuxC:
                case eTargetBoard.WRMuxD:
                    {
                        QuartzFrequency = 16000000;
                        SP_PSOC = new SerParameter(19200, Parity.Even);
                        SP_Device = new SerParameter(19200, 0);
                        SP_Transfer = new SerParameter(38400, 0);
                        BoardName = "WRMux";
                        BootloaderStart = eBootLoaderStart.RxDCommand;
                        Cmd_StartBoot = "\rStartFlashBootLoader\r";
                        Cmd_ResetH8 = "\rResetH8Controller\r";

                        // The four variants share every other setting; only the version command
                        // differs, and only in its first character.
                        switch (ctr)
                        {
                            case eTargetBoard.WRMux:
                                Cmd_GetVersion = "ÀW\r";
                                break;
                            case eTargetBoard.WRMuxB:
                                Cmd_GetVersion = "ÁW\r";
                                break;
                            case eTargetBoard.WRMuxC:
                                Cmd_GetVersion = "ÂW\r";
                                break;
                            case eTargetBoard.WRMuxD:
                                Cmd_GetVersion = "ÃW\r";
                                break;
                        }
                        break;
                    }
                case eTargetBoard.WR14:
                    {
                        BoardName = "WR14";
                        QuartzFrequency = 19660800;
                        SP_PSOC = new SerParameter(19200, Parity.Even);
                        SP_Device = new SerParameter(19200, Parity.Even);
                        SP_Transfer = new SerParameter(38400, 0);
                        BootloaderStart = eBootLoaderStart.RxDCommand;

                        Cmd_StartBoot = "                                                  StartFlashBootLoader\r";
                        Cmd_ResetH8 = "                                                  ResetH8Controller\r";
                        Cmd_SwitchOn = "                                                  RaiseNMI\r";
                        Cmd_IntPwrOff = "                                                  IntPowerOff2\r";
                        Cmd_IntPwrOn = "                                                  IntPowerOn2\r";
                        Cmd_GetVersion = "Mv1\r";
                        break;
                    }
                // Only SP_Device is set among the serial links, and the version command carries
                // two command lines in one string.
                case eTargetBoard.WR50_PCU:
                    {
                        QuartzFrequency = 16000000;
                        this.BoardName = "WRPCU";
                        BootloaderStart = eBootLoaderStart.notdefined;
                        SP_Device = new SerParameter(19200, Parity.Even);
                        this.Cmd_GetVersion = "MUnlockAll\rMv1\r";
                        break;
                    }
                // SP_PSOC is not set for this board, and the version command again carries two
                // lines in one string.
                case eTargetBoard.WR50_UU:
                    {
                        QuartzFrequency = 4952000;
                        this.BoardName = "WRUU";
                        this.SP_Device = new SerParameter(19200, Parity.Even);
                        this.SP_Transfer = new SerParameter(19200, 0);
                        BootloaderStart = eBootLoaderStart.notdefined;
                        this.Cmd_GetVersion = "@UnlockAll\r@v1\r";
                        break;
                    }
                // H8Controller starts as unkn here, so FlashSize is 0 and GetFlashArea and
                // GetFlashBlocks fall back to the H8_3687 layout until ConfigRAN sets a
                // controller.
                case eTargetBoard.CAPO25_Main:
                    {
                        H8Controller = eH8Controller.unkn;
                        this.SP_PSOC = new SerParameter(38400, Parity.Even);
                        this.SP_Device = new SerParameter(19200, Parity.Even);
                        this.SP_Transfer = new SerParameter(38400, 0);
                        BootloaderStart = eBootLoaderStart.RxDCommand;
                        BoardName = "CapoMain";
                        Cmd_GetVersion = "Ggv\r";
                        Cmd_StartBoot = "\rStartFlashBootLoader1\r";
                        Cmd_ResetH8 = "\rResetRXController1\r";
                        // RAN 0 clears the version command, which works because ConfigRAN runs
                        // after this case; 80059 and 80100 pick the controller; any other value
                        // throws NotImplementedException out of ReInit after the other fields are
                        // already set.
                        ConfigRAN = (int r) => {
                            switch (r)
                            {
                                case 0:
                                    Cmd_GetVersion = "";
                                    break;
                                case 80059:
                                    H8Controller = eH8Controller.RX210_F52106;
                                    break;
                                case 80100:
                                    H8Controller = eH8Controller.RX660_F56604;
                                    break;
                                default:
                                    throw new NotImplementedException("not valid");
                            }
                        };
                        // Version replies for this board go through RXExtractFWInfo, which needs
                        // at least four comma-separated fields.
                        ExtractInfo = this.RXExtractFWInfo;
                        break; 
                    }
                // Same pattern as CAPO25_Main with its own commands, accepting RAN codes 80061 and
                // 80101.
                case eTargetBoard.CAPO25_OOC:
                    {
                        H8Controller = eH8Controller.unkn;
                        this.BoardName = "CapoOOC";
                        this.SP_PSOC = new SerParameter(38400, Parity.Even);
                        this.SP_Device = new SerParameter(19200, Parity.Even);
                        this.SP_Transfer = new SerParameter(38400, 0);
                        BootloaderStart = eBootLoaderStart.RxDCommand;
                        this.Cmd_GetVersion = "Ogv\r";
                        this.Cmd_StartBoot = "\rStartFlashBootLoader0\r";
                        this.Cmd_ResetH8 = "\rResetRXController0\r";
                        ConfigRAN = (int r) => {
                            switch (r)
                            {
                                case 0:
                                    Cmd_GetVersion = "";
                                    break;
                                case 80061:
                                    H8Controller = eH8Controller.RX210_F52106;
                                    break;
                                case 80101:
                                    H8Controller = eH8Controller.RX660_F56604;
                                    break;
                                default:
                                    throw new NotImplementedException("not valid");
                            }
                        };
                        ExtractInfo = this.RXExtractFWInfo;
                        break;
                    }
                // Same pattern again, with a 76800 baud transfer link and RAN codes 80066 and
                // 80102.
                case eTargetBoard.CTT1:
                    {
                        H8Controller = eH8Controller.unkn;
                        this.SP_PSOC = new SerParameter(38400, Parity.Even);
                        this.SP_Device = new SerParameter(19200, Parity.Even);
                        this.SP_Transfer = new SerParameter(76800, 0);
                        BootloaderStart = eBootLoaderStart.RxDCommand;
                        BoardName = "CTT1Main";
                        Cmd_GetVersion = "Ggv\r";
                        Cmd_StartBoot = "\rStartFlashBootLoader3\r";
                        Cmd_ResetH8 = "\rResetRXController3\r";
                        this.ConfigRAN = (int r) => {
                            switch (r)
                            {
                                case 0:
                                    Cmd_GetVersion = "";
                                    break;
                                case 80066:
                                    H8Controller = eH8Controller.RX210_F52106;
                                    break;
                                case 80102:
                                    H8Controller = eH8Controller.RX660_F56604;
                                    break;
                                default:
                                    throw new NotImplementedException("not valid");
                            }
                        };
                        this.ExtractInfo = this.RXExtractFWInfo;
                        break;
                    }
                // Same pattern with 500000 baud on the device and transfer links and RAN codes
                // 80072 and 80097.
                case eTargetBoard.mATOS_Main:
                    {
                        H8Controller = eH8Controller.unkn;
                        this.SP_PSOC = new SerParameter(38400, Parity.Even);
                        this.SP_Device = new SerParameter(500000, Parity.Even);
                        this.SP_Transfer = new SerParameter(500000, 0);
                        BootloaderStart = eBootLoaderStart.RxDCommand;
                        BoardName = "mAtosMain";
                        this.Cmd_GetVersion = "wgv\r";
                        Cmd_StartBoot = "\rStartFlashBootLoader80072\r";
                        Cmd_ResetH8 = "\rResetRXController80072\r";
                        this.ConfigRAN = (int r) => {
                            switch (r)
                            {
                                case 0:
                                    Cmd_GetVersion = "";
                                    break;
                                case 80072:
                                    H8Controller = eH8Controller.RX210_F52106;
                                    break;
                                case 80097:
                                    H8Controller = eH8Controller.RX660_F56604;
                                    break;
                                default:
                                    throw new NotImplementedException("RAN not valid");
                            }
                        };
                        this.ExtractInfo = this.RXExtractFWInfo;
                        break;
                    }
                // Same as mATOS_Main except for name, commands and RAN codes 80073 and 80098.
                case eTargetBoard.mATOS_TR:
                    {
                        H8Controller = eH8Controller.unkn;
                        this.SP_PSOC = new SerParameter(38400, Parity.Even);
                        this.SP_Device = new SerParameter(500000, Parity.Even);
                        this.SP_Transfer = new SerParameter(500000, 0);
                        BootloaderStart = eBootLoaderStart.RxDCommand;
                        BoardName = "mAtosTR";
                        this.Cmd_GetVersion = "tgv\r";
                        Cmd_StartBoot = "\rStartFlashBootLoader80073\r";
                        Cmd_ResetH8 = "\rResetRXController80073\r";
                        this.ConfigRAN = (int r) => {
                            switch (r)
                            {
                                case 0:
                                    Cmd_GetVersion = "";
                                    break;
                                case 80073:
                                    H8Controller = eH8Controller.RX210_F52106;
                                    break;
                                case 80098:
                                    H8Controller = eH8Controller.RX660_F56604;
                                    break;
                                default:
                                    throw new NotImplementedException("RAN not valid");
                            }
                        };
                        this.ExtractInfo = this.RXExtractFWInfo;
                        break;
                    }
                // TR4 starts with RX660 already set, so even with RAN -1 the flash properties
                // answer for a known controller; ConfigRAN accepts only 0 and 80099, and 80099
                // sets the same controller again.
                case eTargetBoard.TR4:
                    {
                        H8Controller = eH8Controller.RX660_F56604;
                        this.SP_PSOC = new SerParameter(38400, Parity.Even);
                        this.SP_Device = new SerParameter(500000, Parity.Even);
                        this.SP_Transfer = new SerParameter(500000, 0);
                        BootloaderStart = eBootLoaderStart.RxDCommand;
                        BoardName = "TR4Main";
                        this.Cmd_GetVersion = "tgv\r";
                        Cmd_StartBoot = "\rStartFlashBootLoader80099\r";
                        Cmd_ResetH8 = "\rResetRXController80099\r";
                        this.ConfigRAN = (int r) => {
                            switch (r)
                            {
                                case 0:
                                    Cmd_GetVersion = "";
                                    break;
                                case 80099:
                                    H8Controller = eH8Controller.RX660_F56604;
                                    break;
                                default:
                                    throw new NotImplementedException("RAN not valid");
                            }
                        };
                        this.ExtractInfo = this.RXExtractFWInfo;
                        break;
                    }
            }
            // A negative RAN skips the hook; it runs last so its changes override what the case
            // just set.
            if (RAN >= 0)
            { 
                ConfigRAN(RAN);
            }
        }

        /// <summary>
        /// Receives the RAN code passed to ReInit or the constructor.
        /// </summary>
        public delegate void delConfigRAN(int RAN);
        /// <summary>
        /// Receives the raw version reply text and returns the parsed firmware identity.
        /// </summary>
        public delegate FWInfo delExtractInfo(string Vers);

        /// <summary>
        /// Takes the second comma-separated field as Vers and strips trailing À and ð characters;
        /// Name and RAN stay empty. Example: x,1.05 gives Vers 1.05. With no comma Vers stays
        /// empty, and a null reply is caught and gives an empty FWInfo.
        /// </summary>
        FWInfo TinyExtractFWInfo(string s)
        {
            FWInfo Info = new FWInfo();

            try
            {
                string[] tmp = s.Split(',');
                if (tmp.Length > 1)
                {
                    Info.Vers = tmp[1].TrimEnd('À', 'ð');
                }
            }
            catch
            {
            }
            return Info;
        }

        /// <summary>
        /// Field 0 is skipped, field 1 is Name, 2 is RAN and 3 is Vers; extra fields are ignored
        /// and fewer than four give an empty FWInfo. Example: x,Board,80059,1.23 gives Name Board,
        /// RAN 80059, Vers 1.23 and fVers 1.23f.
        /// </summary>
        FWInfo RXExtractFWInfo(string s)
        {
            FWInfo Info = new FWInfo();

            try
            {
                string[] tmp = s.Split(',');
                if (tmp.Length < 4)
                {
                    return Info;
                }
                
                Info.Vers = tmp[3];
                Info.RAN = tmp[2];
                Info.Name = tmp[1];
                // The invariant culture makes a dot the decimal separator whatever the machine's
                // settings. The text fields are set before this parse, so a non-numeric version
                // keeps Name, RAN and Vers and leaves fVers at 0.
                Info.fVers = Single.Parse(Info.Vers, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch
            {
            }
            return Info;
        }

        /// <summary>
        /// Size in bytes per controller: 0xE000 is 56 KB, 0x40000 is 256 KB and 0x80000 is 512 KB;
        /// an unknown controller reports 0.
        /// </summary>
        public uint FlashSize
        {
            get
            {
                switch (this.H8Controller)
                {
                    case eH8Controller.H8_3687:
                        return 0xE000;
                    case eH8Controller.RX210_F52106:
                        return 0x40000;
                    case eH8Controller.RX660_F56604:
                        return 0x80000;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Whole flash span as start and size. Unlike FlashSize, an unknown controller falls back
        /// to the H8_3687 span 0x0000 to 0xDFFF. The RX areas end at the top of the 32-bit space,
        /// e.g. 0xFFFC0000 + 0x40000 - 1 = 0xFFFFFFFF.
        /// </summary>
        public sFlashBlock GetFlashArea
        {
            get
            {
                switch (this.H8Controller)
                {
                    case eH8Controller.H8_3687:
                        return new sFlashBlock(0x0000, 0xE000);
                    case eH8Controller.RX210_F52106:
                        return new sFlashBlock(0xFFFC0000, 0x40000);
                    case eH8Controller.RX660_F56604:
                        return new sFlashBlock(0xFFF80000, 0x80000);
                    default:
                        return new sFlashBlock(0x0000, 0xE000);
                }
            }
        }

        /// <summary>
        /// The H8 and RX660 tables are returned as this instance's own arrays, not copies, so
        /// writing into an element changes it for later calls; RX210 gets a new empty array on each
        /// call, and an unknown controller gets the H8 table.
        /// </summary>
        public sFlashBlock[] GetFlashBlocks
        {
            get
            {
                switch (this.H8Controller)
                {
                    case eH8Controller.H8_3687:
                        return this.Blocks3687;
                    case eH8Controller.RX210_F52106:
                        return new sFlashBlock[0];
                    case eH8Controller.RX660_F56604:
                        return this.BlocksRX660;
                    default:
                        return this.Blocks3687;
                }            
            }
        }

        /// <summary>
        /// Address range as start and byte count; uint lets addresses up to 0xFFFFFFFF fit.
        /// </summary>
        public struct sFlashBlock
        {
            public uint Start, Size;

            public sFlashBlock(uint start, uint size)
            {
                Start = start;
                Size = size;
            }

            /// <summary>
            /// Inclusive last address. Example: Start 0xFFFFE000 with Size 8192 gives 0xFFFFFFFF;
            /// Start 0 with Size 1024 gives 0x3FF, since 0 - 1 wraps and the addition wraps back in
            /// the default unchecked context. Size 0 gives Start - 1.
            /// </summary>
            public uint End { get { return (Start - 1) + Size; }}
        }
    }
}
