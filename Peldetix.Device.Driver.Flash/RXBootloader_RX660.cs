/*
 * Drives a serial flash-programming session with a microcontroller's boot firmware.
 * LoadFlashLoader wakes the firmware at 9600 bit/s and identifies the CPU from its reply byte. It
 * then runs the device-type query, endian notification, clock setting and bit-rate change, and
 * reopens the port at the transfer rate. After synchronising, it erases non-blank blocks, requires
 * every block to be blank, programs each block the hex image marks as used, and finally writes the
 * OFS bytes and the endian setting. Commands are framed by BuildCommandPacket or BuildDataPacket
 * and sent through SendCmd. ReadData frames and checksum-checks each reply, and most command
 * methods accept a reply only when its byte 3 echoes their command code; otherwise they return
 * byte 4 as the CheckCode.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Globalization;

namespace Peldetix.Device.Driver.Flash
{
    public class RXBootloader_RX660 : RXLoader_RX660, IBootloader
    {
        /// <summary>
        /// Result of ReadData: Status is the framing or timeout verdict and DataIn the bytes
        /// received. On ok, DataIn is the whole frame: start byte, two length bytes, command byte,
        /// payload, checksum and terminator. Callers therefore index byte 3 for the echoed command
        /// and byte 4 for a device error code.
        /// </summary>
        private struct sReadData
            {
                public CheckCode Status;
                public byte[] DataIn;

                public sReadData(CheckCode status, byte[] dataIn)
                    {
                        Status = status;
                        DataIn = dataIn;
                    }
            };

        /// <summary>
        /// Outcome of AllBlankCheckCommand: the first non-ok code with the start address of the
        /// block that produced it, or the last code with block 0 when nothing failed.
        /// </summary>
        private struct sBlankCheck
            {
                public CheckCode Checkcode;
                public UInt32 Block;

                public sBlankCheck(CheckCode cc, UInt32 blk)
                    {
                        Checkcode = cc;
                        Block = blk;
                    }
            }

        /// <summary>
        /// Classification returned by BootLoaderStart: NoAnswer when the wake-up exchange fails or
        /// times out, RX210 or RX660 for the two recognised reply bytes, and Unkn for any other
        /// reply byte.
        /// </summary>
        public enum eBootloaderStart
            {
                NoAnswer,
                RX210,
                RX660,
                Unkn
            };

        /// <summary>
        /// Controls what LoadFlashLoader reports through ShowData. Production shows only the P/dot
        /// progress map and summary lines. Low adds per-block messages and elapsed times from
        /// ErrMsg. High further adds packet hex dumps, per-block blank notices and the clock values
        /// read back after SetFrequencyCommand.
        /// </summary>
        public enum eVerbose
            {
                Production,
                Low,
                High
            };

        /// <summary>
        /// Read throughout a session by the logging branches, so it should be set before
        /// LoadFlashLoader is called.
        /// </summary>
        public eVerbose Verbose;

        /// <summary>
        /// Starts in Production verbosity; the port, controller and image members used below (ser,
        /// H8Board, data) come from the base class.
        /// </summary>
        public RXBootloader_RX660(SerialPort _ser, TargetController _ctr) : base(_ser, _ctr)
            {
                Verbose = eVerbose.Production;
            }

        /// <summary>
        /// sw1 times whole phases such as the blank check and the programming loop, and is ErrMsg's
        /// default stopwatch; sw2 times a single block program.
        /// </summary>
        private readonly Stopwatch sw1 = new Stopwatch();
        private readonly Stopwatch sw2 = new Stopwatch();

        /// <summary>
        /// Address in the hex image from which OFSSettingCommand takes the eight bytes it sends.
        /// </summary>
        const UInt32 OFSAddress = 0xffffff88U;

        /// <summary>
        /// Holds the progress line ProgrammProgress is building between calls; it is replaced at
        /// block 0 and after each completed line.
        /// </summary>
        StringBuilder sbProgress = new StringBuilder();

        /// <summary>
        /// Output sink assigned at the start of LoadFlashLoader; the logging inside the command
        /// methods dereferences it, so they must not run before that assignment.
        /// </summary>
        private ShowData sd;

        public void LoadFlashLoader(ShowData showData, IMotHex myData)
            {
                // The image must be an MotHexRX, because block size, used-block lookup and block
                // extraction come from that type; any other IMotHex is rejected before the port is
                // touched.
                MotHexRX hex = myData as MotHexRX;
                if (hex == null)
                    throw new ArgumentException("MotHexRX");

                sw1.Restart();
                sw2.Restart();
                sd = showData;

                ser.DiscardInBuffer();
                ser.ReadTimeout = 0;
                ser.DiscardInBuffer();



                eBootloaderStart boot;
                // BootLoaderStart reopens the port at 9600 bit/s with no parity and sets its own
                // 10 ms ReadTimeout.
                boot = BootLoaderStart(ser);

                // Only RX660 lets the session continue; every other result throws, and the RX210
                // case logs the detected CPU first.
                switch (boot)
                    {
                        case eBootloaderStart.NoAnswer:
                            throw new Exception("Err 1 No Answer from the BootLoader");
                            
                        case eBootloaderStart.RX210:
                            sd.Add("CPU Detected: RX210");
                            throw new Exception("Err 2 Wrong CPU RX210");


                        case eBootloaderStart.Unkn:
                            throw new Exception("Err 2 Unkn CPU");


                        case eBootloaderStart.RX660:
                            sd.Add("CPU Detected: RX660");
                            break;
                    }
                
                CheckCode cc;

                // The next four steps run in this order before the rate switch; any non-ok code is
                // logged with its value and aborts the session with an exception.
                cc = DeviceTypeAcquistion();

                if (cc != CheckCode.ok)
                    {
                        sd.Add(string.Format("DeviceType:  Error {0}", cc));
                        throw new Exception("Err 3a Could not query DeviceType");
                    }

                cc = LittleEndianNotificationCommand();

                if (cc != CheckCode.ok)
                    { 
                        sd.Add(string.Format("LittleEndian:  Error {0}", cc));
                        throw new Exception("Err 3b Could not set LittleEndian");
                    }

                cc = SetFrequencyCommand();
                if (cc != CheckCode.ok)
                {
                    sd.Add(string.Format("SetFreq:  Error {0}", cc));
                    throw new Exception("Err 3c Could not set Frequency");
                }

                // The device is asked to switch first, and only after it acknowledges is the local
                // port closed, set to the same rate and reopened. Both ends must then use the new
                // rate for the synchronisation that follows.
                cc = ChangeBitRate((UInt32)H8Board.SP_Transfer.Baudrate);
                if (cc != CheckCode.ok)
                { 
                    sd.Add(string.Format("ChangeBitRate:  Error {0}", cc));
                    throw new Exception("Err 4 Could not change Baudrate");
                }

                ser.Close();
                ser.BaudRate = H8Board.SP_Transfer.Baudrate;
                ser.Open();

                if (Verbose == eVerbose.High || Verbose == eVerbose.Low)
	                sd.Add(string.Format("Baudrate changed to {0} kbit/s", H8Board.SP_Transfer.Baudrate/1000));

                // A failed synchronisation is only reported and does not stop the session; erasing
                // proceeds at the new rate regardless.
                cc = SynchronisationCommand();

                if (cc != CheckCode.ok)
                {
                    switch (Verbose)
                    {
                        case eVerbose.Production:
                            sd.Add("Sync not successful");
                            break;

                        case eVerbose.Low:
                        case eVerbose.High:
                            sd.Add(string.Format("Sync not successful Error:{0}", cc));
                            break;
                    }
                }



                // An erase failure is only logged here; the all-block blank check that follows is
                // what aborts. It throws Err 5 with the address of the first block that is not
                // blank or did not answer properly.
                cc = EraseAllBlocks();
                if (cc == CheckCode.ok)
                    sd.Add(ErrMsg("Flash erased"));
                else
                    sd.Add(ErrMsg("Flash not erased",cc));


                // sw1 is restarted so that an Err 5 message times only the blank check, and again
                // below so that the final message times the programming loop.
                sw1.Restart();
                sBlankCheck blkchk = AllBlankCheckCommand();
                if (blkchk.Checkcode != CheckCode.ok)
                    throw new Exception(ErrMsg("Err 5 Flash not blank", blkchk.Checkcode, sw1, blkchk.Block));

                sd.Add("Flash is blank");

                sw1.Restart();

                // Walks the flash in image-sized blocks. For example, a 0x200000-byte flash with
                // 1024-byte blocks gives 2048 iterations, each block at the flash start plus blk
                // times the block size. Integer division drops any remainder.
                uint BlockCount = H8Board.FlashSize / hex.BlockSize;

                for (uint blk = 0; blk < BlockCount; blk++)
                    {
                        uint adr = H8Board.GetFlashArea.Start + blk * hex.BlockSize;

                        bool used = hex.IfBlockUsed(adr);

                        // Every block gets a progress mark, used or not, so the map has one
                        // character per block.
                        ProgrammProgress(blk,adr,used, data.BlocksPerLine);
                        
                        if (used)
                            {
                                sw2.Restart();
                                // Only blocks containing image data are sent; the first non-ok
                                // code from Programm1024 throws Err 6 with that block's address
                                // and elapsed time.
                                cc = Programm1024(hex, adr);

                                switch (cc)
                                    {
                                        case CheckCode.ok:

                                            switch (Verbose)
                                                {
                                                    case eVerbose.High:
                                                    case eVerbose.Low:
                                                        sd.Add(ErrMsg("Program ", CheckCode.ok, sw2, adr));
                                                        break;

                                                }
                                            sw2.Restart();

                                            break;

                                        default:
                                            throw new Exception(ErrMsg("Err 6 Program ", cc, sw2, adr));

                                    }

                            }

                    }
                    sd.Add(ErrMsg("Programming successful"));


                    // OFS and endian settings are written only after all blocks are programmed; an
                    // OFS failure aborts, while an endian failure is just logged.
                    cc = OFSSettingCommand(hex);
                    if (cc != CheckCode.ok)
                        throw new Exception(ErrMsg("Err 7 OFS Setting Error", cc));

                    cc = EndianSettingCommand();
                    if (cc!= CheckCode.ok)
                        sd.Add(ErrMsg("Err 8 Endian Setting", cc));
            }

        /// <summary>
        /// Builds a text map of the programming pass, only in Production verbosity. Each line
        /// starts with the address of its first block, then has one mark per block (P for
        /// programmed, dot for skipped), and is shown only if it holds at least one P. With
        /// BlocksPerLine 4 and blocks 0 and 2 used, block 0 adds "0x", the eight-digit address, a
        /// colon and P; blocks 1 to 3 add ".", "P", "."; then the line is shown.
        /// </summary>
        private void ProgrammProgress(uint blk, uint Adr, bool used, uint BlocksPerLine)
            {
                if (Verbose != eVerbose.Production)
                    return;

                if (blk == 0)
                    {
                        sd.Add("Programming ....");
                        sbProgress = new StringBuilder();
                    }

                // r is the block's position within its line. A BlocksPerLine of 0 makes this
                // modulo throw DivideByZeroException. A value of 1 sends every block into the
                // end-of-line branch, so lines then carry no address prefix.
                uint r = blk % BlocksPerLine;

                // Last position of a line: the mark is appended, the line is emitted only if it
                // contains a programmed block, and the builder is reset.
                if (r == BlocksPerLine - 1)
                    {
                        sbProgress.Append(used ? "P" : ".");
                        
                        if (sbProgress.ToString().Contains("P"))
                            sd.Add(sbProgress.ToString());

                        sbProgress = new StringBuilder();

                        return;
                    }
                
                if (r == 0)
                    {
                        sbProgress.Append("0x");
                        sbProgress.Append(Adr.ToString("X8"));
                        sbProgress.Append(":");
                    }
                    
                sbProgress.Append(used ? "P" : ".");
            }

//-------------- string functions ------------------------

        private string ErrMsg (string msg)
            { return ErrMsg(msg, CheckCode.ok, false, sw1, null);}

        /// <summary>
        /// These overloads fill in defaults: no address and sw1 as stopwatch, or ok as the code
        /// when only an address is given, with timing always enabled.
        /// </summary>
        private string ErrMsg(string msg, CheckCode err)
            { return ErrMsg(msg, err, false, sw1, null); }

        private string ErrMsg(string msg, CheckCode err, Stopwatch sw, uint Adr)
            { return ErrMsg(msg, err, false, sw, Adr); }

        private string ErrMsg(string msg, uint Adr)
            { return ErrMsg(msg, CheckCode.ok, sw1, Adr);}

        /// <summary>
        /// Composes a status line: msg, then " Adr=" and eight hex digits when an address is given,
        /// then " Error " and the code name when it is not ok. In Low or High verbosity, " Time="
        /// with the stopwatch's elapsed milliseconds follows unless NoTime is set. For example, in
        /// Low with sw2 at 12 ms, ErrMsg("Program ", CheckCode.ok, sw2, 0xFFF00000) gives "Program
        /// Adr=FFF00000 Time=12ms ".
        /// </summary>
        private string ErrMsg(string msg, CheckCode err, bool NoTime, Stopwatch sw, uint ? Adr)
            {

                StringBuilder sb = new StringBuilder();

            // A null stopwatch falls back to sw2.
            if (sw == null) sw = sw2;

            sb.Append(msg);
            
            if(Adr.HasValue )sb.AppendFormat(" Adr={0:X08}", Adr.Value);
            
            if (err != CheckCode.ok)
                sb.AppendFormat(" Error {0}", err);

            switch (Verbose)
                {
                    case eVerbose.High:
                    case eVerbose.Low:
                                if(!NoTime)sb.AppendFormat(" Time={0}ms ", (sw??sw1).ElapsedMilliseconds);
                                break;

                    case eVerbose.Production:
                                break;


                }

            return sb.ToString();
        }


        /// <summary>
        /// Frames a command as start byte 0x01, a 16-bit big-endian length counting the command
        /// byte plus payload, the command byte, the payload, a checksum and terminator 0x03. The
        /// packet is six bytes longer than the payload. The checksum is the low byte of the negated
        /// sum of the length, command and payload bytes, so those bytes plus the checksum add to
        /// zero modulo 256. For example, a synchronisation with no payload gives 01 00 01 00 FF 03:
        /// length 1, sum 1, checksum 0xFF.
        /// </summary>
        private byte[] BuildCommandPacket (BLCmd Cmd, byte[] Data)
        {
            const int SOD_Command = 0x01;
            const int EOT = 0x03;

            // A null payload is treated as empty, giving a six-byte packet.
            if (Data == null) Data = new byte[0];

            int DataLen = Data.Length;
            int Len = DataLen + 1;
            DataLen += 6;

            byte[] buf = new byte[DataLen];

            int Offs = 0;
            int ChkSum ;

            buf[Offs++] = (byte)(SOD_Command);
            // Only the low 16 bits of the length are written, so the payload must stay below 65535
            // bytes.
            buf[Offs++] = (byte)((Len >> 8) & 0xFF);
            buf[Offs++] = (byte)(Len & 0xFF);
            buf[Offs++] = (byte)Cmd;

            ChkSum = buf[1] + buf[2] + buf[3];

            for (uint i = 0; i < DataLen - 6; i++)
			{
                byte d = (byte)(Data[i]);
                buf[Offs++] = d;
                ChkSum += d;
			}

            buf[Offs++] = (byte)((-ChkSum)&0xFF);
            buf[Offs++] = (byte)(EOT);

            return buf;
        }

//--------------------------------------------------

        private byte[] BuildDataPacket(BLCmd Cmd, byte[] Data, bool LastTransmission)
        {
            // Frames a data packet the same way as BuildCommandPacket, but with start byte 0x81
            // and a terminator that marks the last packet (0x03) or one with more to follow
            // (0x17). A null payload throws NullReferenceException rather than being treated as
            // empty.
            const byte CommandCmd = 0x81;
            const byte EOT = 0x03;
            const byte ETB = 0x17;

            if(Data==null)
                throw new NullReferenceException();
            
            
            int DataLen = Data.Length ;
            int Len = DataLen + 1;
            DataLen += 6;


            byte[] buf = new byte[DataLen];

            int Offs = 0;

            int ChkSum = 0;


            buf[Offs++] = CommandCmd;
            buf[Offs++] = (byte)((Len >> 8) & 0xFF);
            buf[Offs++] = (byte)(Len & 0xFF);
            buf[Offs++] = (byte)Cmd;
            
            ChkSum = buf[1] + buf[2] + buf[3];

            for (uint i = 0; i < DataLen-6; i++)
			{
                byte d = (byte)(Data[i]);
                buf[Offs++] = d;
                ChkSum +=d;
			}

            buf[Offs++] = (byte)((-ChkSum)&0xFF);
            buf[Offs++] = LastTransmission ? EOT : ETB;
            
            return buf;
        }

//--------------------------------------------------

        public static eBootloaderStart BootLoaderStart(SerialPort ser)
        {
            // Wakes the boot firmware: the port is reopened at 9600 bit/s with no parity and 30
            // zero bytes are sent. After 10 ms every received byte is drained, keeping only the
            // last. If nothing arrived, resp stays 0xFF, so both silence and a nonzero final byte
            // return NoAnswer.
            ser.Close();
            Thread.Sleep(10);

            ser.BaudRate = 9600;
            ser.Parity = System.IO.Ports.Parity.None;
            Thread.Sleep(10);
            ser.Open();
            byte[] data = new byte[30];
            ser.DiscardInBuffer();
            ser.ReadTimeout = 10;

            int resp = 0xff;

            ser.Write(data, 0, data.Length);

            Thread.Sleep(10);

            while (ser.BytesToRead > 0)
                resp = ser.ReadByte();

            if (resp != 0)
                return eBootloaderStart.NoAnswer;

            // Only after a 0 reply is the single start byte sent; its one-byte answer selects the
            // CPU. A read that times out within the 10 ms ReadTimeout, or any other exception,
            // falls through to the NoAnswer return below.
            byte[] start = new byte[1] { 0x55 };
            ser.Write(start, 0, start.Length);

            try
                {
                    resp = ser.ReadByte();

                    switch (resp)
                        {
                            case 0xC1:
                                return eBootloaderStart.RX660;


                            case 0xE6:
                                return eBootloaderStart.RX210;


                            default:return eBootloaderStart.Unkn;
                        }

                
                }
                catch
                {
                }

            

            return eBootloaderStart.NoAnswer;

        }

//------------------------------------------------------

        private CheckCode DeviceTypeAcquistion()
        {
            // Asks for the device type, sends the received reply frame back unchanged, and waits
            // up to 100 ms for a second reply. Only framing, checksum or timeout errors from
            // either reply end the exchange, since the reply command bytes are not compared here.
            byte[] Cmd = BuildCommandPacket ( BLCmd.DeviceTypeAcquistionuistionCmd        , null);

            SendCmd(Cmd);

            const int ReadTimeout = 30;

            sReadData Point1 = ReadData(ReadTimeout);

            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            SendCmd(Point1.DataIn);

            Point1 = ReadData(100);

            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            ParseInt32 (Point1.DataIn, 12); // mcu
            ParseInt32 (Point1.DataIn, 16); // rom info h
            ParseInt32 (Point1.DataIn, 20); // rom info l
            ParseInt32 (Point1.DataIn, 24); // ram info

            return Point1.Status;
        }

//------------------------------------------------------

        private CheckCode LittleEndianNotificationCommand()
        {
            Byte[] data = new byte[] { 0x01 };

            Byte[] Cmd = BuildCommandPacket (BLCmd.EndianNotificationCmd, data);

            SendCmd(Cmd);

            // A reply whose byte 3 is not 0x36, the EndianNotificationCmd code, is treated as an
            // error reply and its byte 4 is returned cast to CheckCode.
            var Point1 = ReadData(50);
            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            if (Point1.DataIn[3] != 0x36 )
                return (CheckCode)Point1.DataIn[4];

            return (CheckCode.ok);
        }

//-------------------------------------------------------

        private CheckCode SetFrequencyCommand()
        {
            // The reference and bus clocks go out as two big-endian 32-bit words: 16000000 as 00
            // F4 24 00 and 120000000 as 07 27 0E 00. Once the first reply is accepted, it is sent
            // back unchanged and a second reply is read.
            const int ExtRef_Freq = 16000000;           // External Reference Freq
            const int Bus_Freq = 120000000;             // Bus Freq

            byte[] data = new byte[4 * 2];

            ValueToBuffer(ExtRef_Freq, data, 0);
            ValueToBuffer(Bus_Freq, data, 4);

            byte[] Cmd = BuildCommandPacket(BLCmd.FrequencySettingCmd, data);


            SendCmd(Cmd);

            var Point1 = ReadData(50);

            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            if (Point1.DataIn[3] != 0x32)
                return (CheckCode)Point1.DataIn[4];


            SendCmd(Point1.DataIn);

            Point1 = ReadData(50);

            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            // In High verbosity, the words at offsets 4 and 8 of the second reply are shown
            // divided by one million as MHz.
            if (Verbose == eVerbose.High)
                sd.Add(String.Format("SetFreq Iclk={0:F1}MHz  PClk={1:F1} MHz", ParseInt32(Point1.DataIn, 4) / 1e6, ParseInt32(Point1.DataIn, 8) / 1e6));

            return (CheckCode.ok);


        }

        /// <summary>
        /// Sends the synchronisation command with an empty payload and reports only the ReadData
        /// status. Any correctly framed reply within 40 ms therefore counts as success, whatever
        /// its command byte.
        /// </summary>
        private CheckCode SynchronisationCommand()
        {
            Byte[] data = new byte[] {};

            Byte[] Cmd = BuildCommandPacket (BLCmd.SynchronistationCmd, data);

            SendCmd(Cmd);

            var Point1 = ReadData(40);
            return Point1.Status;
        }

//---------------------------------------------------

        private CheckCode ChangeBitRate(uint Baudrate)
        {
            // The rate goes out as one big-endian word, e.g. 115200 as 00 01 C2 00. The 80 ms
            // reply is received at the old rate, because the caller switches the local port only
            // after this returns.
            byte[] data = new byte[4];

            ValueToBuffer(Baudrate, data, 0);

            Byte[] Cmd = BuildCommandPacket(BLCmd.BitRateCommand, data);

            SendCmd(Cmd);

            // In High verbosity, hex dumps of the sent packet and of the reply are shown before
            // the status is checked, even for a failed or empty reply.
            if (Verbose == eVerbose.High)
                sd.Add(WriteBuffer("Cmd:",Cmd));


            var Point1 = ReadData(80);

            if (Verbose == eVerbose.High )
                sd.Add(WriteBuffer("Rsp:", Point1.DataIn));


            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            if (Point1.DataIn[3] != 0x34)
                return (CheckCode)Point1.DataIn[4];

            if (Verbose == eVerbose.High)
                sd.Add(String.Format("Baudrate set to {0}bit/s", Baudrate));

            return (CheckCode.ok);
        }

        /// <summary>
        /// Renders the prefix followed by each byte as two hex digits and a space, e.g. "Cmd:01 00
        /// 01 00 FF 03 ".
        /// </summary>
        private string WriteBuffer(string Start, byte[] buf)
        {
            StringBuilder sb = new StringBuilder();

                sb.Append (Start);
                foreach (byte b in buf)
                    sb.AppendFormat("{0:X02} ",b);

            return sb.ToString();
        }


        /// <summary>
        /// Each block listed by the controller is blank-checked first. ok leaves the block alone
        /// and NonBlankError triggers an erase. Any other code, or a failed erase, is returned at
        /// once, so later blocks are neither checked nor erased. An empty block list returns ok.
        /// </summary>
        private CheckCode EraseAllBlocks()
        {
            foreach (TargetController.sFlashBlock block in H8Board.GetFlashBlocks)
            {
                CheckCode cc = BlankCheckCommand(block);

                switch (cc)
                {
                    case CheckCode.ok:
                        switch (Verbose)
                            {
                                case eVerbose.Production:
                                case eVerbose.Low:
                                    break;

                                case eVerbose.High:
                                    sd.Add(ErrMsg("Block blank", block.Start));
                                    break;
                            }


                        break;

                    case CheckCode.NonBlankError:
                        CheckCode erc = BlockEraseCommand(block);

                        switch (erc)
                            {
                                
                                case CheckCode.ok:

                                    switch(Verbose)
                                        {
                                            case eVerbose.Low:
                                            case eVerbose.High:
                                                sd.Add(ErrMsg("Block erased", block.Start));
                                                break;
                                        }

                                    break;

                                default:
                                    return erc;

                            }
                        break;

                    default:
                        return cc;

                }

            }



            return (CheckCode.ok);
        }


//------------------------------------------------

        private CheckCode BlockEraseCommand( TargetController.sFlashBlock block)
        {
           // Sends the block's start address as one big-endian word; the 600 ms reply wait, much
           // longer than the other commands use, covers the erase itself.
           byte[] data = new byte[4];

            ValueToBuffer(block.Start, data, 0);

            Byte[] Cmd = BuildCommandPacket(BLCmd.BlockEraseCmd, data);

            SendCmd(Cmd);

            var Point1 = ReadData(600);

            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            if (Point1.DataIn[3] != (byte)BLCmd.BlockEraseCmd)
                return (CheckCode)Point1.DataIn[4];

            return (CheckCode.ok);
        }

//------------------------------------------------

        private CheckCode BlankCheckCommand(TargetController.sFlashBlock block)
        {
            byte[] data = new byte[2 * 4];

            // Start and end addresses go out as two big-endian words; the byte 4 of an error reply
            // becomes the code that EraseAllBlocks compares with NonBlankError (0xE0).
            ValueToBuffer(block.Start, data, 0);
            ValueToBuffer(block.End, data, 4);

            Byte[] Cmd = BuildCommandPacket(BLCmd.BlankCheckCmd, data);

            SendCmd(Cmd);

            var Point1 = ReadData(30);

            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            if (Point1.DataIn[3] != 0x10)
                return (CheckCode)Point1.DataIn[4];


            return (CheckCode.ok);
        }
//------------------------------------------------

private sBlankCheck AllBlankCheckCommand()
{


    // Because cc starts as AddressError, an empty block list yields AddressError with block 0
    // rather than ok. Otherwise the blocks are checked in order and the first non-ok code is
    // returned with that block's start.
    CheckCode cc = CheckCode.AddressError;


    foreach (TargetController.sFlashBlock block in H8Board.GetFlashBlocks)
        {
            cc = BlankCheckCommand(block);

            if (cc != CheckCode.ok) 
                return new RXBootloader_RX660.sBlankCheck( cc, block.Start); 
        }

    return new RXBootloader_RX660.sBlankCheck(cc,0); ;
    }

//------------------------------------------------



        private CheckCode Programm1024(MotHexRX hex, UInt32 StartAddress1024)
        {
            // Programs one image block in two exchanges. A ProgramCmd packet carries the start and
            // end addresses and must be acknowledged with byte 3 equal to 0x13; a single data
            // packet then carries the block bytes and is acknowledged the same way. End is Start
            // ORed with IdxMask, so Start 0xFFF00400 with IdxMask 0x3FF gives 0xFFF007FF.
            byte[] data = new byte[2 * 4];
            UInt32 Start = hex.BlockFromAdr(StartAddress1024);
            UInt32 End = Start | hex.IdxMask;


            ValueToBuffer(Start, data, 0);
            ValueToBuffer(End, data, 4);

            Byte[] Cmd = BuildCommandPacket(BLCmd.ProgramCmd, data);

            SendCmd(Cmd);

            var Point1 = ReadData(30);

            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            if (Point1.DataIn[3] != 0x13)
                return (CheckCode)Point1.DataIn[4];


//--------------
            Byte[] thedata = hex.GetBlock(StartAddress1024);
            // The whole block goes in one data packet with the last-packet terminator, so it must
            // fit the packet's 16-bit length field.
            Byte[] Cmd2 = BuildDataPacket(BLCmd.ProgramCmd,thedata, true);

            SendCmd(Cmd2);

            Point1 = ReadData(40);

            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            if (Point1.DataIn[3] != 0x13)
                return (CheckCode)Point1.DataIn[4];


            return (CheckCode.ok);
        }

//-----------------------------------------------------

        private CheckCode OFSSettingCommand(MotHexRX hex)
        {
            // Copies the eight image bytes at OFSAddress into the payload: GetBlock supplies the
            // block and IdxFromAdr the index within it. The index must leave eight bytes in that
            // block, or the copy throws IndexOutOfRangeException.
            byte[] data = new byte[8];
            Byte[] alldata;
            UInt32 idx;
            Byte[] Cmd;

            alldata = hex.GetBlock(OFSAddress);
            idx = hex.IdxFromAdr(OFSAddress);

            for (UInt32 n = 0; n < 8; n++)
                data[n] = alldata[idx++];

            Cmd = BuildCommandPacket(BLCmd.OFSSettingCmd, data);

            SendCmd(Cmd);

            var Point1 = ReadData(30);

            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            if (Point1.DataIn[3] != 0x48)
                return (CheckCode)Point1.DataIn[4];


            return (CheckCode.ok);
        }

//--------------------------------------------------

        private CheckCode EndianSettingCommand()
        {
            // Sends the single payload byte 0xFF with EndianSettingCmd and accepts only a reply
            // whose byte 3 is 0x4A.
            byte[] data = new byte[] { 0xFF };

            Byte[] Cmd = BuildCommandPacket(BLCmd.EndianSettingCmd, data);

            SendCmd(Cmd);

            var Point1 = ReadData(30);
            if (Point1.Status != CheckCode.ok)
                return Point1.Status;

            if (Point1.DataIn[3] != 0x4A)
                return (CheckCode)Point1.DataIn[4];

            return (CheckCode.ok);
        }

//----------------------------------------------------------



        private void SendCmd(byte[] cmd)
        {
            // Writes the complete frame in one call; the frame is either a built packet or a
            // received reply being echoed back.
            ser.Write(cmd, 0, cmd.Length);
        }


//----------------------------------------------------------

        private sReadData ReadData( int ReadTimeout)
        {
            // Reads one reply frame, whose first byte must be 0x81 within ReadTimeout ms.
            // Otherwise, after 30 ms, everything then buffered is collected behind that byte and
            // returned as WrongSOD.
            byte[] resp;
            try
            {
                ser.ReadTimeout = ReadTimeout;

                int c = ser.ReadByte();

                if (c != 0x81)
                    {
                        Thread.Sleep(30);
                        int rest = ser.BytesToRead;

                        resp = new byte[rest + 1];
                        resp[0] = (byte)c;

                        ser.Read(resp, 1, rest);

                        return new sReadData(CheckCode.WrongSOD, resp);
                    }

                int len_h, len_l;

                len_h = ser.ReadByte();
                len_l = ser.ReadByte();

                int rxlen = len_h * 256 + len_l;

                // The wait is stretched by twelve bit-times per expected byte. For example, rxlen
                // 9 at 9600 bit/s adds 9*12*1000/9600 = 11 ms to ReadTimeout.
                ser.ReadTimeout = (rxlen * 12 * 1000) / ser.BaudRate + ReadTimeout;

                // Waits for the rxlen bytes plus checksum and terminator; if they do not all
                // arrive in time, the short Read below reports LenWrong.
                WaitUntilNBytesinBuffer(ser.ReadTimeout, rxlen + 2);
                // rxlen+5 bytes: start, two length bytes, rxlen bytes of command and payload,
                // checksum, and terminator.
                resp = new byte[rxlen + 5];
                resp[0] = (byte)c;
                resp[1] = (byte)len_h;
                resp[2] = (byte)len_l;


                // Read the rest of the bytes from the MCU
                if (ser.Read(resp, 3, resp.Length - 3) != resp.Length - 3)
                    return new sReadData(CheckCode.LenWrong, resp);

                // Summing from the length bytes through the checksum, leaving out start and
                // terminator, gives 0 modulo 256 for an intact frame, because the checksum is the
                // negated sum of the other bytes.
                int ChkSum = 0;
                for (int i = 1; i < resp.Length - 1; i++)
                    ChkSum += resp[i];
                if ((ChkSum & 0xff) !=0)
                    return new sReadData(CheckCode.Checksum, resp);

                return new sReadData(CheckCode.ok, resp);

            }
            catch (System.TimeoutException)
            {
                // On a timeout during any read, whatever is still buffered is returned with
                // Timeout; bytes already consumed by this call are not in that array.
                resp = new byte[0];

                if (ser.BytesToRead > 0)
                {
                    int i = ser.BytesToRead;
                    resp = new byte[i];
                    ser.Read(resp, 0, i);

                }

                return new sReadData(CheckCode.Timeout, resp);
            }
        }

//----------------------------------------------------------


        bool WaitUntilNBytesinBuffer (int ReadTimeout, int n)
        {
            // Polls BytesToRead every 5 ms until n bytes are buffered or ReadTimeout ms pass, and
            // returns whether the count was reached. The unchecked difference keeps the deadline
            // test correct when Environment.TickCount wraps past int.MaxValue.
            int c = Environment.TickCount + ReadTimeout;

            do
            {
                if (ser.BytesToRead >= n)
                    return true;
                Thread.Sleep(5);
            }
            while (unchecked(c - Environment.TickCount) > 0);

            return false;
        }

//----------------------------------------------------------

        private byte[] ReadBuf (int BytesToRead)
        {
            // Fills exactly BytesToRead bytes by repeating Read, which may return fewer bytes than
            // asked for; each call waits up to the port's ReadTimeout, and a TimeoutException ends
            // the loop.
            byte[] Dataout = new byte[BytesToRead];
            int p = 0;

            do
            {
                p += ser.Read (Dataout, p, BytesToRead - p);
            }
            while (p < BytesToRead);

            return Dataout;
        }

//-----------------------------------------------------------

        public static int HexToDec(string hexValue)
        {
            // Parses hex digits without a 0x prefix: "1F" gives 31, and "FFFFFFFF" gives -1
            // because eight digits fill the 32-bit pattern. Non-hex text throws FormatException.
            return int.Parse(hexValue, System.Globalization.NumberStyles.HexNumber);
        }


//-----------------------------------------------------------

        int ParseInt32(Byte[] din, int offset)
        {
            // Reads four bytes from offset as a big-endian value, e.g. 07 27 0E 00 gives
            // 120000000. A first byte of 0x80 or above gives a negative result, and -1 is returned
            // when fewer than four bytes remain.
            if (din.Length < offset + 4) return -1;

            int v = ((((((0 + din[offset]) << 8) + din[offset + 1]) << 8) + din[offset + 2]) << 8) + din[offset + 3];

            return v;
        }
//------------------------------------------------------------

        void ValueToBuffer(UInt32 val, Byte[] din, int offset)
        {
            // Writes val big-endian into four bytes, e.g. 0x12345678 as 12 34 56 78; if the buffer
            // is shorter than offset+4, nothing is written.
            if (din.Length < offset + 4) return;

            int p = offset;

            din[p + 3] = (byte)(val & 0xff); val >>= 8;

            din[p + 2] = (byte)(val & 0xff); val >>= 8;

            din[p + 1] = (byte)(val & 0xff); val >>= 8;

            din[p ] = (byte)(val & 0xff); 

        }

        #region IBootloader Members


        public void SetParameter()
        {
        }

        public StreamReader GetBootLoader()
        {
            return null;
        }

        public void LoadBootLoaderFromResources(ShowData _sd)
        {
        }

        /// <summary>
        /// Tick deadline set when the start command is sent; zero means none has been set.
        /// </summary>
        private int RxStartedTicks = 0;

        /// <summary>
        /// When the controller selects RxDCommand start, this sends the start string through
        /// SendPSOCCommand and then waits until 400 ms after that moment, polling every 10 ms.
        /// Otherwise it waits only for a deadline from an earlier call that has not yet passed.
        /// </summary>
        public void StartBootLoader()
        {
            if (H8Board.BootloaderStart == TargetController.eBootLoaderStart.RxDCommand)
                {
                    SendPSOCCommand(H8Board.Cmd_StartBoot);

                    RxStartedTicks = Environment.TickCount+400;
                }

            while (RxStartedTicks != 0 && unchecked(RxStartedTicks - Environment.TickCount) > 0)
                Thread.Sleep(10);
        }


        /// <summary>
        /// Set the external PSOC to the bootloader-mode
        /// </summary>
        /// <param name="cmd">string which activate bootloader in that PSOC</param>
        public void SendPSOCCommand(string cmd)
        {
            if (String.IsNullOrEmpty(cmd)) return;



            // The current parity and rate are restored only if sending fails, in which case the
            // port is closed and the exception rethrown. On success, the port is set to the
            // controller's device parameters instead and opened.
            TargetController.SerParameter localPar;

            localPar.Parity = ser.Parity;
            localPar.Baudrate = ser.BaudRate;


            ser.Parity = H8Board.SP_PSOC.Parity;
            ser.BaudRate = H8Board.SP_PSOC.Baudrate;

            Thread.Sleep(20);
            try
            {
                // Time for the string to leave the port at ten bit-times per character plus 10 ms.
                // For example, 8 characters at 9600 bit/s give 80000/9600 = 8, plus 10 = 18 ms,
                // before the settings are changed.
                int ringen = cmd.Length * 10 * 1000 / (ser.BaudRate) + 10;

                SendString(cmd);

                Thread.Sleep(ringen);
            }
            catch (Exception)
            {
                CloseCom();
                ser.Parity = localPar.Parity;
                ser.BaudRate = localPar.Baudrate;
                throw;
            }

            ser.BaudRate = H8Board.SP_Device.Baudrate;
            ser.Parity = H8Board.SP_Device.Parity;

            Thread.Sleep(20);
            OpenCom();
        }

        #endregion



        /// <summary>
        /// Command codes written as byte 3 of a packet; an accepted reply carries the same value in
        /// byte 3, which the command methods often compare as a literal, such as 0x36 for
        /// EndianNotificationCmd.
        /// </summary>
        public enum BLCmd : byte 
        {
            SynchronistationCmd = 0x00,
            BlankCheckCmd = 0x10,
            BlockEraseCmd = 0x12,
            ProgramCmd = 0x13,
            ReadCmd = 0x15,
            ConfigurationClearingCmd = 0x1C,
            CommandProtectionSettingCmd = 0x20,
            CommandProtectionAcquistionCmd = 0x21,
            LockBitSettingCmd = 0x22,
            LockBitAcquistionCmd = 0x23,
            LockBitEnableCmd = 0x24,
            LockBitDisableCmd = 0x25,
            RomCodeSettingCmd = 0x26,
            RomCodeAcquistionCmd = 0x27,
            SerialProgrammingIDCodeSettingCmd = 0x28,
            SerialProgrammerConnectionProhibitionCmd = 0x29,
            IDCodeSettingCmd = 0x2A,
            IDCodeAcquistionCmd = 0x2B,
            IDAuthenticationModeAcquistion = 0x2C,
            SerialProgrammingIDCodeCheckCmd = 0x30,
            FrequencySettingCmd = 0x32,
            BitRateCommand = 0x34,
            EndianNotificationCmd = 0x36,
            DeviceTypeAcquistionuistionCmd = 0x38,
            SignatureAcquistionuistionCmd = 0x3A,
            OFSSettingCmd = 0x48,
            OFSAcquistionCmd = 0x49,
            EndianSettingCmd = 0x4A,
            EndianAcquistionCmd = 0x4B,
            SimpleAddtionChecksumCmd = 0x4D,
            TMSettingCmd = 0x4E,
            TMAcquistionCmd = 0x4F,
            AreaEraseCmd = 0x50,
            OnChipDebuggerConnectionProhibitionCmd = 0x56,
            OCDEAcquistionCmd = 0x57
        }

        /// <summary>
        /// Values 1 to 6 belong to this class's own framing checks, with ReadData producing
        /// Checksum, LenWrong, WrongSOD and Timeout. Values from 0xC0 name byte values that the
        /// command methods cast directly from byte 4 of an error reply; a byte with no named member
        /// still casts to an unnamed value.
        /// </summary>
        public enum CheckCode:int
        {   
            ok = 0,
            Checksum = 1,
            LenWrong = 2,
            TooLessData = 3,
            WrongTerminator = 4,
            WrongSOD=5,
            Timeout = 6,
            Errx = 0xAF,

            NonSupportedError = 0xC0,
            PacketErr = 0xC1,
            ChecksumErr = 0xC2,
            FlowError = 0xC3,
            AddressError = 0xD0,
            InputFreqError = 0xD1,
            IClkFreqError = 0xD2,
            BitRateError = 0xD4,
            AreaError = 0xD5,
            EndianError = 0xD7,
            ProtectionError = 0xDA,
            IdCodeMissmatch = 0xDB,
            SerialProgrammerError = 0xDC,
            LockBitError = 0xDD,
            NonBlankError = 0xE0,
            EraseError = 0xE1,
            ProgrammError = 0xE2,
            VerifyError = 0xE3
        }



    }
}
