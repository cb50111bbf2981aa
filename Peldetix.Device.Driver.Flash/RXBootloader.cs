using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;					// Serial Port
using System.Threading;					// Threading
using System.IO;						// File IO

namespace Peldetix.Device.Driver.Flash
{
	/// <summary>
	/// Extended RX Bootloader class. 
	/// </summary>
	public class RXBootloader : RXLoader, IBootloader
	{
		#region Properties
        private ShowData sd;
		private int baudrate = 38400;

		public static bool FastTransfer = true;
		
        private int RxStartedTicks;
        #endregion        

		public RXBootloader(SerialPort _ser, TargetController _ctr) 
			: base(_ser, _ctr, 0x800, 0xf780) 
		{
        }

        /// <summary>
        /// Not sed 
        /// </summary>
        public void SetParameter() { }

        /// <summary>
        /// Not sed
        /// </summary>
        /// <returns></returns>
        public System.IO.StreamReader GetBootLoader() { return null; }

        /// <summary>
        /// Not sed
        /// </summary>
        /// <param name="sd"></param>
        public void LoadBootLoaderFromResources(ShowData sd) { }

        /// <summary>
        /// Sends the start command to the target and remembers when the boot program is ready
        /// </summary>
        public void StartBootLoader()
        {
            // The start command is sent only when BootloaderStart holds its default value.
            // Otherwise RxStartedTicks keeps its previous value and no wait takes place.
            if (H8Board.BootloaderStart == default)
            {
                SendPSOCCommand(H8Board.Cmd_StartBoot);
                // Sets the earliest moment LoadFlashLoader may start talking to the boot program,
                // 220 ms after the start command. LoadFlashLoader busy-waits on this value, so it
                // is only set when no other start condition is configured.
                RxStartedTicks = Environment.TickCount + 220;
            }
        }

        /// <summary>
        /// Sends a command string with the PSOC port settings and restores the device settings afterwards
        /// </summary>
        /// <param name="cmd"></param>
        public void SendPSOCCommand(string cmd)
        {
            if (cmd == null || cmd.Length == 0) return;

            // Only parity and baud rate are saved and restored. Other port settings are left as
            // the PSOC command found them.
            TargetController.SerParameter saved;
            saved.Parity = ser.Parity;
            saved.Baudrate = ser.BaudRate;

            ser.Parity = H8Board.SP_PSOC.Parity;
            ser.BaudRate = H8Board.SP_PSOC.Baudrate;
            Thread.Sleep(20);

            try
            {
                // This allows 10 bits per character (start, 8 data, stop) plus a 10 ms margin. For
                // example, 8 characters at 9600 baud give 8*10*1000/9600 + 10 = 18 ms. The
                // BaudRate used here is the PSOC one that was just set.
                int waitTime = cmd.Length * 10 * 1000 / ser.BaudRate + 10;
                SendString(cmd);
                Thread.Sleep(waitTime);
            }
            catch (Exception)
            {
                // On failure the port is closed and the caller's parity and baud rate are put back
                // before rethrowing. On success the device settings are applied instead of the
                // saved ones.
                this.CloseCom();
                ser.Parity = saved.Parity;
                ser.BaudRate = saved.Baudrate;
                throw;
            }

            // After a successful send the port always ends up open with the SP_Device settings,
            // whatever it held before the call.
            ser.BaudRate = H8Board.SP_Device.Baudrate;
            ser.Parity = H8Board.SP_Device.Parity;
            Thread.Sleep(20);
            this.OpenCom();
        }

        /// <summary>
        /// RX Flashloader
        /// </summary>
        /// <param name="showData"></param>
        /// <param name="myData"></param>
        public void LoadFlashLoader(ShowData showData, MotHex myData)
		{
            sd = showData;

            // The port is closed so that baud rate and parity can be changed. OpenCom reopens it
            // with DTR/RTS raised and a 100 ms settle time.
            ser.DiscardInBuffer();
            ser.ReadTimeout = 0;
            this.CloseCom();

            sd.Add(String.Format("FW: {0},{1},{2}.{3:D02}", myData.RXVersion.Name, myData.RXVersion.RAN, myData.RXVersion.Vers / 100, myData.RXVersion.Vers % 100));
            // The baudrate field starts at 38400. After a failed wake-up it drops to 19200, and
            // FastTransfer is switched off for every later attempt.
            ser.BaudRate = baudrate;
            ser.Parity = Parity.None;
            this.OpenCom();

            while (RxStartedTicks != 0 && unchecked(RxStartedTicks - Environment.TickCount) > 0) Thread.Sleep(1);
            ser.DiscardInBuffer();

            // Loop allows five wake-up attempts. Each one sends ten zero bytes and waits 10 ms for
            // any reply before trying again.
            int Loop = 5;
            byte[] buf = new byte[5] { 0, 0, 0, 0, 0};
            ser.DiscardInBuffer();
            ser.ReadTimeout = 100;

            int c = 0xff;
            do
            {
                // On the sixth pass this throws. The next call then starts at 19200 baud and
                // negotiates a slower transfer rate.
                if (--Loop < 0)                     // It did not work 5 times -> Errormessage                
                {
                    baudrate = 19200;
                    RXBootloader.FastTransfer = false;
                    throw new Exception("Err 1 Could not Start BootLoader");
                }

                ser.Write(buf, 0, 5);
                ser.Write(buf, 0, 5);
                Thread.Sleep(10);
               
            } while (ser.BytesToRead == 0);          
            
            // Empty buffer
            while (ser.BytesToRead > 0) c = ser.ReadByte();
            if (c != 0)
            {
                throw new Exception("Err 2 Could not Start BootLoader");
            }

            // Now start the ROM BootLoader
            // Bit rate Adjustment
            // The Flash Bootloader of the respective MCU sends back inquiry information
            // on the combination of operating frequency settings and bit rate settings.
            // In this example, the Flash Bootloader of the MCU uses one byte
            // to send the entire combination information.
            // The master device then uses this information to adjust the bit rate.

            // From these ASCII codes, detect the bit rate with which the host can communicate with the
            // MCU, calculate the ratio between the host's bit rate and that of
            // the MCU.

            // If the target MCU is new, restart its transfer program without reset.
            // Next, if the host checked n times and finally found that there
            // was no communication with the host, and then should operate the MCU
            // communication protocol automatically.
            buf[0] = 0x55;
            c = 0;
            // Sending 55h asks for bit-rate adjustment, and the boot program must answer E6h. If
            // there is no byte within the 100 ms ReadTimeout, the call throws Err 3a.
            ser.Write(buf, 0, 1);
            try
            {
                c = ser.ReadByte();
            }
            catch
            {
                throw new Exception("Err 3a Rx: No answer to cmd 55h ");
            }
            if (c != 0xe6)
            {
                throw new Exception("Err 3 host did not receive E6h ");
            }

            // Information Request
            // Request information of the supported boot program software. 
            // Confirm information related to the supported boot program
            // software from the target MCU. You always need to execute this processand acquire information about the supported device code.
            char[] devCode = supportetDevInq();

            // Select Device Type
            // Specify the device code (mask product) of the target MCU
            deviceSel(devCode);

            // Supported Clock Mode Inquiry
            // It extracts the value of the clock mode that the boot program supports.
            byte clkMode = clkModeInq();
            // The results of clkModeSel_cmd and deviceSel are not checked. A rejection only shows
            // up as a status message or a later failure.
            clkModeSel_cmd(clkMode);
            
            // The new bit rate is SP_Transfer.Baudrate while fast transfer is allowed, and a fixed
            // 19200 otherwise. newBitRateSel switches the local port only after the target ACKs.
            if (RXBootloader.FastTransfer)
            {
                newBitRateSel(H8Board.SP_Transfer.Baudrate);
            }
            else
            {
                newBitRateSel(19200);
            }

            // Now syncronisation is established
            // Program/Erasure State Transition
            // =================================
            progErasureStateTransition_Cmd();
            
            // Boot Program Status Inquiry
            // He acquires the error condition after his last command resulted in an error.
            bootProgStatusInq();

            // User Boot/data Area Program Selection
            userDataAreaProgSel();

            // Boot Program Status Inquiry
            // He acquires the error condition after his last command resulted in an error.
            bootProgStatusInq();

			// Now iterate all blocks
			byte[] tmp = new byte[myData.BlockSize];
			// progress counts only the blocks actually sent. Together with UsedBlocks it scales
			// the progress value to 0..100. UsedBlocks must not be zero if any block is marked.
			int progress = 0;
			for (uint BlockNum = 0; BlockNum < myData.Blocks.Length; BlockNum++ )
			{
				if (myData.Blocks[BlockNum])
				{
					// The block offset in Arr is BlockNum * BlockSize. For example, block 3 with a
					// 256-byte block starts at 768. DataOffset then maps that offset to the flash
					// address.
					uint start = BlockNum * myData.BlockSize;
					for (uint i = 0; i < myData.BlockSize; i++)
					{
						tmp[i] = myData.Arr[start + i];
					}

					// _256ByteProg copies data into a 262-byte frame (command, 4 address bytes,
					// 256 data bytes, checksum). A BlockSize above 256 would overrun that frame.
					if (!_256ByteProg(start + myData.DataOffset, tmp))
						throw new Exception(String.Format("Programming failed at block {0}", BlockNum));
					progress++;
                    this.OnEventProgress(100 * progress / myData.UsedBlocks);
                    // A status line is written every 20 blocks to keep the log short.
                    if ((progress % 20) == 0) sd?.Add($"Writing Block {progress}/{myData.UsedBlocks} ");
                }                 
			}
        }

        /// <summary>
        /// Supported Device Inquiry
        /// Request information of the supported boot program software. 
        /// Confirm information related to the supported boot program 
        /// software from the target MCU. You always need to execute this process 
        /// and acquire information about the supported device code.
        /// </summary>
        /// <returns></returns>
        char[] supportetDevInq()
        {
            byte[] cmdInq = new byte[1] { 0x20 };
            char[] devCode = new char[4];

            ser.Write(cmdInq, 0, 1);

            Thread.Sleep(30);
            // If the reply code is not 30h, the method returns four NUL characters, and deviceSel
            // then sends that code.
            if ((byte)ser.ReadByte() != 0x30) return devCode;

            // Bitrate
            ser.ReadByte();
            ser.ReadByte();

            // Number of devices
            Byte NbrDev = (Byte)ser.ReadByte();

            // The device-code length comes from the target. At least four bytes are needed,
            // because tmp[0..3] are read below.
            byte[] tmp = new byte[NbrDev];
            // Read may return fewer bytes than requested. The 30 ms sleep above is what gives the
            // whole reply time to arrive.
            ser.Read(tmp, 0, NbrDev);

            Byte numb_of_sett = (Byte)ser.ReadByte();

            byte[] clkMode = new byte[numb_of_sett];
            ser.Read(clkMode, 0, numb_of_sett);
            ser.ReadByte();

            devCode[0] = (char)tmp[0];
            devCode[1] = (char)tmp[1];
            devCode[2] = (char)tmp[2];
            devCode[3] = (char)tmp[3];

            ser.DiscardInBuffer();
                        
            return devCode;
        }

        /// <summary>
        /// Device Selection
        /// He specifies the device code (mask product) of the target MCU.
        /// </summary>
        /// <param name="devCode"></param>
        /// <returns></returns>
        bool deviceSel(char[] devCode)
        {
            byte[] aw = new byte[7];
            byte sum = 0;
            byte sum_inv;

            aw[0] = 0x10;   // Command
            aw[1] = 0x04;   // Size of Data in Bytes
            aw[2] = (byte)devCode[0];
            aw[3] = (byte)devCode[1];
            aw[4] = (byte)devCode[2];
            aw[5] = (byte)devCode[3];

            for (int i = 0; i < aw.Length - 1; i++)
                sum += aw[i];

            // Every command frame ends with a checksum byte chosen so that all bytes sum to 0 mod
            // 256. For example, if the bytes sum to 0x35, the checksum is 0xCB.
            sum_inv = (byte)(256 - sum);

            aw[6] = sum_inv;

            ser.Write(aw, 0, 7);
            int ret = ser.ReadByte();

            switch (ret)
            {
                case 0x06: 
                    return true;

                case 0x90: 
                    int error = ser.ReadByte();

                    switch (error)
                    {
                        case (0x11):
                            sd?.Add("Send Device Code: Checksum error");
                            break;
                        case (0x21):
                            sd?.Add("Send Device Code: Device code error");
                            break;
                        default:
                            sd?.Add($"Send Device Code: Unknown error 0x{error:X2}");
                            break;
                    }
                    
                    break;

                // BytesToRead + 1 counts the response byte already read as well as whatever is
                // still waiting.
                default: sd?.Add($"Send Device Code: Unknown response 0x{ret:X2} - {ser.BytesToRead + 1} byte(s)"); break;
            }

            ser.DiscardInBuffer();
            return false;
        }

        /// <summary>
        /// Supported Clock Mode Inquiry
        /// It extracts the value of the clock mode that the boot program supports.
        /// </summary>
        public byte clkModeInq()
        {
            byte[] cmd = new byte[] { 0x21 };
            byte ret = 0;

            ser.Write(cmd, 0, 1);

            Thread.Sleep(20);
            // If the reply code is not 31h, the method returns 0, and 0 is then sent as the clock
            // mode.
            if (ser.ReadByte() != 0x31) return ret;
            ser.ReadByte();
            // Only the first clock mode after the size byte is used. Any further modes are dropped
            // by DiscardInBuffer.
            ret = (byte)ser.ReadByte();

            ser.DiscardInBuffer();

            return ret;
        }

        /// <summary>
        /// Supported Clock Mode Selection
        /// He specifies the supported clock mode to operate the boot program for a specified processing.
        /// </summary>
        bool clkModeSel_cmd(byte clkMode)
        {
            bool OK = false;
            byte ret = 0;
            
            byte[] aw = new byte[4];
            byte sum = 0;
            byte sum_inv;

            aw[0] = 0x11;   // Command
            aw[1] = 0x01;   // Size of Data in Bytes
            aw[2] = clkMode;

            for (int i = 0; i < aw.Length - 1; i++)
                sum += aw[i];

            sum_inv = (byte)(256 - sum);
            aw[3] = sum_inv;

            ser.Write(aw, 0, 4);
            Thread.Sleep(20);
            ret = (byte)ser.ReadByte();

            switch (ret)
            {
                case (0x06):
                    OK = true;
                    break;
                case (0x91):
                    int error = ser.ReadByte();
                    break;
                default:
                    break;
            }

            ser.DiscardInBuffer();

            return OK;
        }

        /// <summary>
        /// Multiplication Ratio Inquiry
        /// He extracts information about a selectable multiplier ratio that is supported 
        /// by the boot program in clock mode.
        /// </summary>
        public byte[] multiplRatioInq()
        {
            List<byte> listRet = new List<byte>();

            byte[] cmd = { 0x22 };

            ser.Write(cmd, 0, cmd.Length);

            Thread.Sleep(20);
            if (ser.ReadByte() == 0x32)
            {
                int size = ser.ReadByte();
                listRet.Add((byte)size);
                for (int i = 0; i < size; i++)
                {
                    byte val = (byte)ser.ReadByte();
                    listRet.Add(val);
                }
                ser.ReadByte();
            }

            ser.DiscardInBuffer();

            if (sd != null)
            {
                sd.Add(String.Format("Multiplication Ratio Inquiry:"));
                int cnt = 0;
                foreach (byte b in listRet)
                    sd.Add(String.Format("Byte[{0}]: {1}", cnt++, b));
            }

            return listRet.ToArray();
        }

        /// <summary>
        /// System Clock Operating Frequency Inquiry
        /// He inquires about the operable frequency of the system clock.
        /// </summary>
        public byte[] operatingFreqInq()
        {
            byte[] cmd = { 0x23 };
            byte[] ret = new byte[8];

            ser.Write(cmd, 0, cmd.Length);

            Thread.Sleep(20);
            if (ser.ReadByte() == 0x33)
            {
                ret[0] = (byte)ser.ReadByte();
                ret[1] = (byte)ser.ReadByte();
                ret[2] = (byte)ser.ReadByte();
                ret[3] = (byte)ser.ReadByte();
                ret[4] = (byte)ser.ReadByte();
                ret[5] = (byte)ser.ReadByte();
                ret[6] = (byte)ser.ReadByte();
                ret[7] = (byte)ser.ReadByte();
            }

            ser.DiscardInBuffer();

            if (sd != null)
            {
                sd.Add(String.Format("Operating Freq. Inquiry:"));
                // Each frequency is a big-endian 16-bit value made from two reply bytes. For
                // example, 0x0F and 0xA0 give 4000.
                sd.Add(String.Format("a) Min freq: {0}", (ret[0] * 0x100) + ret[1]));
                sd.Add(String.Format("   Max freq: {0}", (ret[2] * 0x100) + ret[3]));
                sd.Add(String.Format(""));
                sd.Add(String.Format("b) Min freq: {0}", (ret[4] * 0x100) + ret[5]));
                sd.Add(String.Format("   Max freq: {0}", (ret[6] * 0x100) + ret[7]));
            }

            return ret;
        }

        /// <summary>
        /// User Boot Area Information Inquiry
        /// He extracts the information about the user boot area, 
        /// such as the area size from the boot program.
        /// </summary>
        /// <returns></returns>
        byte[] uBootAreaInfoInq()
        {
            ser.DiscardInBuffer();
            Thread.Sleep(10);

            byte[] cmdInq = new byte[1] { 0x24 };        // Answers with: Command + size + info
            byte[] inq_adr = new byte[9];                // With 9 Bytes Data

            ser.Write(cmdInq, 0, 1);

            Thread.Sleep(20);
            if ((byte)ser.ReadByte() == 0x34)
            {
                // inq_adr[0] is read twice, so the first byte (the size) is overwritten by the
                // area count.
                inq_adr[0] = (byte)ser.ReadByte();
                inq_adr[0] = (byte)ser.ReadByte();
                inq_adr[1] = (byte)ser.ReadByte();
                inq_adr[2] = (byte)ser.ReadByte();
                inq_adr[3] = (byte)ser.ReadByte();
                inq_adr[4] = (byte)ser.ReadByte();
                inq_adr[5] = (byte)ser.ReadByte();
                inq_adr[6] = (byte)ser.ReadByte();
                inq_adr[7] = (byte)ser.ReadByte();
                inq_adr[8] = (byte)ser.ReadByte();

                if (sd != null)
                {
                    sd.Add(String.Format("User Boot Area count: {0}", DecToHex(inq_adr[0])));
                    sd.Add(String.Format("User Boot Start Adr:  {0} {1} {2} {3}", DecToHex(inq_adr[1]), DecToHex(inq_adr[2]), DecToHex(inq_adr[3]), DecToHex(inq_adr[4])));
                    sd.Add(String.Format("User Boot End Adr:    {0} {1} {2} {3}", DecToHex(inq_adr[5]), DecToHex(inq_adr[6]), DecToHex(inq_adr[7]), DecToHex(inq_adr[8])));
                }
            }
            else
            {
                if (sd != null) sd.Add(String.Format("Error: Could not read User Boot Area Information"));
            }

            ser.DiscardInBuffer();

            return inq_adr;
        }

        /// <summary>
        /// User Area Information Inquiry
        /// He extracts the information about the user boot area, 
        /// such as the area size from the boot program.
        /// </summary>
        /// <returns></returns>
        byte[] uAreaInfoInq()
        {
            ser.DiscardInBuffer();
            Thread.Sleep(20);

            byte[] cmdInq = new byte[1] { 0x25 };        // Answers with: Command + size + info
            byte[] inq_adr = new byte[9];                // With 9 Bytes Data

            ser.Write(cmdInq, 0, 1);

            Thread.Sleep(20);
            if ((byte)ser.ReadByte() == 0x35)
            {
                // Here the size byte is read and discarded, so inq_adr holds the nine bytes that
                // follow it.
                ser.ReadByte();               // size not needed for this feedback
                inq_adr[0] = (byte)ser.ReadByte();
                inq_adr[1] = (byte)ser.ReadByte();
                inq_adr[2] = (byte)ser.ReadByte();
                inq_adr[3] = (byte)ser.ReadByte();
                inq_adr[4] = (byte)ser.ReadByte();
                inq_adr[5] = (byte)ser.ReadByte();
                inq_adr[6] = (byte)ser.ReadByte();
                inq_adr[7] = (byte)ser.ReadByte();
                inq_adr[8] = (byte)ser.ReadByte();
            }
            ser.DiscardInBuffer();

            return inq_adr;
        }

        /// <summary>
        /// Erasure Block Information Inquiry
        /// He extracts the information about the erasure area from the boot program.
        /// </summary>
        /// <returns></returns>
        int ereasBlockInfoInq()
        {
            ser.DiscardInBuffer();
            Thread.Sleep(20);

            byte[] cmdInq = new byte[1] { 0x26 };
            byte[] inq_adr = new byte[3];
            List<byte> listRet = new List<byte>();

            ser.Write(cmdInq, 0, 1);

            Thread.Sleep(20);
            if ((byte)ser.ReadByte() == 0x36)
            {
                // erase block information
                inq_adr[0] = (byte)ser.ReadByte();    // Size (not needed for this feedback)
                inq_adr[1] = (byte)ser.ReadByte();    // Feedback info on erasure block size
                inq_adr[2] = (byte)ser.ReadByte();    // Number of erasure blocks in users area

                if (sd != null) sd.Add(String.Format("Number of erasure blocks in the user area: {0}", inq_adr[2]));

                // now read all erasure block information
                do
                {
                    listRet.Add((byte)ser.ReadByte());
                } while (ser.BytesToRead != 0);

                int cnt = 1;
                int cnt1 = 1;
                string tmp = "";
                string startEnd = "start";

                // Debug: Show erase block addresses
                foreach (byte b in listRet)
                {
                    tmp += DecToHex(b) + " ";
                    // Every four bytes form one address, and the lines alternate between start and
                    // end labels.
                    if ((cnt % 4) == 0)            // 4 byte per address
                    {
                        if (((byte)cnt1 % 2) == 0) startEnd = "  end";
                        else startEnd = "start";

                        if (sd != null) sd.Add(String.Format(startEnd + "address: " + tmp));
                        tmp = "";
                        cnt1++;
                    }
                    cnt++;
                }
            }
            else
            {
                if (sd != null) sd.Add(String.Format("Error: Could not read Erasure Block Adresses"));
            }
            ser.DiscardInBuffer();

            return inq_adr[2];
        }

        /// <summary>
        /// Programming Size Inquiry
        /// He inquires about the programming size.
        /// </summary>
        /// <returns></returns>
        char[] progSizeInq()
        {
            byte[] cmdInq = new byte[1] { 0x27 };
            char[] prog_size = new char[2];

            ser.Write(cmdInq, 0, 1);

            Thread.Sleep(20);
            byte baret = (byte)ser.ReadByte();
            if (baret == 0x37)
            {
                ser.ReadByte();

                prog_size[0] = (char)ser.ReadByte();
                prog_size[1] = (char)ser.ReadByte();

                ser.DiscardInBuffer();
            }
            else
                isCmdError(baret);

            return prog_size;
        }

        /// <summary>
        /// New Bit Rate Selection
        /// He specifies a new bit rate after adjusting the system clock to a higher operating frequency 
        /// by changing the multiplier ratio of PLL1.
        /// </summary>
        public bool newBitRateSel(int newBitrate)
        {
            ser.DiscardInBuffer();
            Thread.Sleep(20);

            bool OK = false;
            byte[] aw = new byte[10];
            byte br = 0;
            // The bit rate is sent in units of 100 baud as a big-endian 16-bit value. For example,
            // 115200 gives 1152, sent as 04h 80h.
            uint bitrate = (uint)newBitrate / 100;

            aw[0] = 0x3f;    //command
            aw[1] = 0x7;     //size

            aw[2] = (byte)(bitrate >> 8); //bit rate
            aw[3] = (byte)(bitrate & 0xff);

            aw[4] = 0x0c;
            aw[5] = 0x80;

            aw[6] = 2;       //count 2byte clock mode
            aw[7] = 1;       //clock mode = Multiplication PLL
            aw[8] = 1;       //count =1 byte multiplication ration  

            byte miniSum = 0;
            for (int i = 0; i < aw.Length - 1; i++)
                miniSum += aw[i];

            aw[9] = (byte)(0x100 - miniSum);

            ser.Write(aw, 0, aw.Length);

            Thread.Sleep(20);
            br = (byte)ser.ReadByte();
            switch (br)
            {
                case 0x06:
                    byte[] ackByte = new byte[1] { 0x06 };
                    // The port switches only after the target ACKs the request. The confirming 06h
                    // is then exchanged at the new rate, and OK is set only if the target echoes
                    // 06h back.
                    ser.BaudRate = newBitrate;              // Now change ser.BaudRate 
                    Thread.Sleep(20);
                    ser.Write(ackByte, 0, ackByte.Length);
                    
                    Thread.Sleep(20);

                    br = 0;
                    br = (byte)ser.ReadByte();
                    if (br != 0x06)
                    {
                        break;
                    }
                    OK = true;
                    int newbitrate = ((aw[2] * 0x100) + aw[3]) * 100;
                    string.Concat("New bit rate set to ", newbitrate.ToString());
                    break;
                   
                case 0x80:
                    byte cmd = 0;
                    cmd = (byte)ser.ReadByte();
                    var cmdtext = string.Format("Invalid Command {0:X02}", cmd);
                    break;

                case 0xbf:
                    int error = ser.ReadByte();

                    switch (error)
                    {
                        case (0x11):
                            break;
                        case (0x24):
                            break;
                        case (0x25):
                            break;
                        case (0x26):
                            break;
                        case (0x27):
                            break;
                        default:
                            break;
                    }
                    break;

                default:
                    break;
            }

            return OK;
        }

        /// <summary>
        /// Program/Erasure State Transition
        /// He switches the boot program into the programming/erasure state.
        /// </summary>
        byte progErasureStateTransition_Cmd()
        {
            byte[] aw = new byte[1] { 0x40 };
            byte baret = 0;
            ser.Write(aw, 0, 1);

            // Up to 1500 ms is allowed here, longer than the other commands, before the
            // state-transition reply is read. After a timeout, ReadByte still blocks until
            // ReadTimeout.
            this.WaitSerial(1500);

            baret = (byte)ser.ReadByte();
            switch (baret)
            {
                case (0xc0):
                    byte errcode = (byte)ser.ReadByte();
                    var fehlertxt = baret.ToString() + "|" + errcode.ToString() + " faild to complete erasure due to error";
                    throw new Exception(fehlertxt);

                case 0x80:
                    baret = (byte)ser.ReadByte();
                    var cmdtext = string.Format("Invalid Command {0:X02}", baret);
                    throw new Exception(cmdtext);

                case 0x16:      //communication successful
                    break;

                case 0x26:      //user boot is executed
                    break;

                default:
                    convertAsciiTextToHex(baret.ToString());
                    var fehlermeld = string.Format("Program/Erasure State Transition faild: 0x{0:X02}", baret);
                    throw new Exception(fehlermeld);
            }

            ser.DiscardInBuffer();

            // The raw reply byte is returned. Error replies such as 80h raise an exception
            // instead.
            return baret;
        }

        /// <summary>
        /// Boot Program Status Inquiry
        /// He acquires the error condition after his last command resulted in an error.
        /// </summary>
        void bootProgStatusInq()
        {
            byte[] cmdInq = new byte[1] { 0x4f };
            char[] minor_cd = new char[2];
            string preRet = "";
            ser.Write(cmdInq, 0, 1);

            Thread.Sleep(20);
            byte bRet = (byte)ser.ReadByte();                
            // The status reply is read as code, size, major and minor. The four reads happen even
            // when the code is not 5Fh.
            ser.ReadByte();
            byte major = (byte)ser.ReadByte();
            byte minor1 = (byte)ser.ReadByte();

            if (bRet == 0x5f)
            {
                // major and minor are split at 31h and 2Bh only to group the cases. Unknown values
                // leave the text empty.
                if (major <= 0x31)
                {
                    switch (major)
                    {
                        case (0x11):
                            preRet = "error: device selection error";
                            break;
                        case (0x12):
                            preRet = "error: clock mode selection error";
                            break;
                        case (0x13):
                            preRet = "error: multiplication ratio selection error";
                            break;
                        case (0x1f):
                            preRet = "error: new bit rate selection error";
                            break;
                        case (0x31):
                            preRet = "error: state transition error";
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    switch (major)
                    {
                        case (0x3f):
                            preRet = "error: user boot area program selection error";
                            break;
                        case (0x4f):
                            preRet = "error: user area program selection error";
                            break;
                        default:
                            break;
                    }

                }

                if (minor1 <= 0x2b)
                {
                    switch (minor1)
                    {
                        case (0):
                            preRet += ", minor: ok";
                            break;
                        case (0x11):
                            preRet += ", minor: check sum error";
                            break;
                        case (0x21):
                            preRet += ", minor: device code error";
                            break;
                        case (0x22):
                            preRet += ", minor: clock mode error";
                            break;
                        case (0x23):
                            preRet += ", minor: multiplication ratio error";
                            break;
                        case (0x24):
                            preRet += ", minor: bit rate mode error";
                            break;
                        case (0x25):
                            preRet += ", minor: input frequency error";
                            break;
                        case (0x26):
                            preRet += ", minor: selected multiplication ratio error";
                            break;
                        case (0x27):
                            preRet += ", selected minor: operating frequency error";
                            break;
                        case (0x28):
                            preRet += ", minor: supported clock mode setting error";
                            break;
                        case (0x29):
                            preRet += ", minor: multiplication ratio setting error";
                            break;
                        case (0x2a):
                            preRet += ", minor: operating frequency setting error";
                            break;
                        case (0x2b):
                            preRet += ", minor: PLL frequency setting error";
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    switch (minor1)
                    {
                        case (0x54):
                            preRet += ", minor: division ratio of peripheral operating frequency setting error";
                            break;
                        case (0x80):
                            preRet += ", minor: buffer overflow";
                            break;
                        default:
                            break;
                    }
                }
            }
            
            ser.DiscardInBuffer();
            if (bRet == 0x5f && minor1 != 0) throw new Exception(preRet);
        }

        /// <summary>
        /// User Boot Area ID Check-Code Selection
        /// He specifies the ID code check code for the user boot area.
        /// </summary>
        /// <param name="idcode"></param>
        /// <returns></returns>
        public bool ID_CodeCheck(string idcode)
        {
            byte[] aw = new byte[19];
            byte[] checkCode = new byte[16];
            bool retVal = false;

            byte sum = 0;

            aw[0] = 0x60;              //command
            aw[1] = 0x10;              //size + checkcode
            aw[2] = 0x00;              //checkcode size (16byte)

            int i = 0;
            foreach(char character in idcode)
            {
                // At most 15 characters are copied, into aw[3..17]. Shorter ID codes leave the
                // remaining bytes zero.
                if (i >= 15) break;
                aw[3 + i] = (byte)character;
                i++;
            }

            for (int k = 0; k < aw.Length - 1; k++)
                sum += aw[k];

            sum = (byte)(0x100 - sum);
            aw[18] = sum;
            ser.Write(aw, 0, aw.Length);

            Thread.Sleep(20);

            byte ret = (byte)ser.ReadByte();

            switch (ret)
            {
                case (0x06):
                    retVal = true;
                    break;

                case (0xe0):
                    ser.ReadByte();
                    break;

                default:
                    sd?.Add($"Command Error in ID_CodeCheck(): {isCmdError(ret)}");
                    break;
            }

            ser.DiscardInBuffer();

            return retVal;
        }

        /// <summary>
        /// User boot program selection
        /// </summary>
        /// <returns></returns>
        bool userBootAreaProgSel()
        {
            byte[] aw = new byte[1] { 0x42 };
            bool retVal = false;

            ser.Write(aw, 0, 1);

            Thread.Sleep(20);
            byte ret = (byte)ser.ReadByte();

            if (ret != 0x06)
            {
                var val = "Undefined User Boot Area Selection error: " + ret.ToString();
            }

            return retVal;
        }

        /// <summary>
        /// User program selection
        /// </summary>
        /// <returns></returns>
        bool userDataAreaProgSel()
        {
            byte[] aw = new byte[1] { 0x43 };
            bool retVal = false;

            ser.Write(aw, 0, 1);

            Thread.Sleep(20);
            byte ret = (byte)ser.ReadByte();

            if (ret != 0x06)
            {
                var val = "Undefined User/Data Area Prog Selection error: " + ret.ToString();
            }

            return retVal;
        }

        /// <summary>
        /// 256 byte programming
        /// </summary>
        /// <param name="startadr"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        bool _256ByteProg(UInt32 startadr, byte[] data)
        {
            byte[] aw = new byte[262];
            byte[] inq_adr = new byte[4];

            byte sum = 0;
            byte proofsum;
            Boolean retVal = false;
            byte ret = 0;

            aw[0] = 0x50;             //command
            aw[1] = (byte)((startadr >> 24) & 0xff);
            aw[2] = (byte)((startadr >> 16) & 0xff);
            aw[3] = (byte)((startadr >> 8) & 0xff);
            aw[4] = (byte)(startadr & 0xff);

            for (int i = 0; i < data.Length; i++)
            {
                aw[5 + i] = data[i];
            }

            for (int i = 0; i < aw.Length - 1; i++)
                sum += aw[i];

            proofsum = (byte)(0x100 - sum);

            aw[261] = proofsum;
            ser.Write(aw, 0, aw.Length);
            // The method waits up to 150 ms for a reply. A missing reply is logged, and ret stays
            // 0 and is treated as a command error.
            WaitSerial(150);

            try
            {
                ret = (byte)ser.ReadByte();
            }
            catch (TimeoutException)
            {
                sd?.Add("Programming Error: TimeOut ");
            }

            retVal = (ret == 0x06);
            if (ret != 0x06)
            {
                if (ret == 0xD0)
                {
                    // After D0h, the error byte is expected right away, so only 2 ms is spent
                    // waiting for it.
                    WaitSerial(2);
                    ret = (byte)ser.ReadByte();
                    switch (ret)
                    {
                        case (0x11):
                            sd?.Add("Programming Error: Checksum error");
                            break;
                        case (0x2a):
                            sd?.Add("Programming Error: Address error (specified address is not in the target area)");
                            break;
                        case (0x53):
                            sd?.Add("Programming Error: Programming cannot be done due to a programming error");
                            break;
                        default:
                            break;
                    }
                }
                else
                {
                    sd?.Add("Command error while programming: 0x" + isCmdError(ret));
                }
            }

            ser.DiscardInBuffer();

            return retVal;
        }

        /// <summary>
        /// Erasure selection
        /// </summary>
        /// <returns></returns>
        bool erasureSel()
        {
            byte[] aw = new byte[1] { 0x48 };
            bool retVal = false;

            ser.Write(aw, 0, 1);

            Thread.Sleep(20);
            byte ret = (byte)ser.ReadByte();

            if (ret != 0x06)
            {
                var val = "Erasure Selection error: " + ret.ToString();
            }

            return retVal;
        }

        /// <summary>
        /// Block erase
        /// </summary>
        /// <param name="blockNumber"></param>
        /// <returns></returns>
        bool blockErasure(byte blockNumber)
        {
            byte[] aw = new byte[4];
            byte sum = 0;
            byte proofsum;
            bool retVal = false;
            byte ret = 0;

            aw[0] = 0x58;             //command
            aw[1] = 0x01;             //size
            aw[2] = blockNumber;

            for (int i = 0; i < aw.Length - 1; i++)
                sum += aw[i];

            proofsum = (byte)(0x100 - sum);
            aw[3] = proofsum;

            ser.Write(aw, 0, aw.Length);
            Thread.Sleep(20);

            ret = (byte)ser.ReadByte();
            if (ret != 0x06)
            {
                if (ret == 0xD8)
                {
                    byte err = (byte)ser.ReadByte();

                    switch (err)
                    {
                        case (0x11):
                            break;
                        case (0x29):
                            break;
                        case (0x51):
                            break;
                    }
                }
                else
                {
                    var val = "Undefined Erasure Selection error occured: " + ret.ToString();
                }
            }

            return retVal;
        }
        #region Helpers
        /// <summary>
        /// Wait until data is availalbe 
        /// </summary>
        /// <param name="timeout">timeout im ms</param>
        /// <returns>actual time in ms how long we were waiting</returns>
        int WaitSerial(int timeout)
        {
            int ticks = Environment.TickCount;
            while (ser.BytesToRead == 0)
            {
                Thread.Sleep(1);
                // The elapsed time is compared as a difference of TickCount values, so it stays
                // correct when the tick counter wraps.
                if ((Environment.TickCount - ticks) >= timeout)
                {
                    return timeout;
                }
            }
            return (Environment.TickCount - ticks);
        }

        string isCmdError(int error)
        {
            string errcode = "";
            // Only 80h is followed by an error byte that gets read and returned as hex. For any
            // other value the text is empty and nothing is read.
            if(error == 0x80)
                errcode = DecToHex(ser.ReadByte());

            return errcode;
        }

        string convertAsciiTextToHex(string i_asciiText)
        {
            StringBuilder hexOutput = new StringBuilder();

            for (int i = 0; i < i_asciiText.Length; i++)
            {
                string currentHexValue = Convert.ToInt32(i_asciiText[i]).ToString("x");

                // Every character is written as 0x plus at least two uppercase hex digits. For
                // example, '5' (35h) becomes "0X35" after ToUpper.
                if (currentHexValue.Length == 1)  //ie 3 becomes 03 or 5 becomes 05
                    hexOutput.Append("0x0");
                else if (currentHexValue.Length == 2)  //ie 46 becomes 0x46
                    hexOutput.Append("0x");

                hexOutput.Append(currentHexValue);
            }

            return hexOutput.ToString().ToUpper();
        }

        string convertByteArrayToHex(byte[] array)
        {
            string result = System.BitConverter.ToString(array);
            StringBuilder hexArray = new StringBuilder();

            string toConvert = "";
            // The text is split on '-', so the last byte of the array, which is not followed by a
            // dash, is appended after the loop.
            foreach(char character in result)
            {
                if (character == '-')
                {
                    toConvert = toConvert.Insert(0, "0x");
                    hexArray.Append(toConvert + " ");
                    toConvert = "";
                }
                else
                {
                    toConvert += character.ToString();
                }
            }
            if (toConvert.Length > 0)
                hexArray.Append(toConvert.Insert(0, "0x") + " ");

            return hexArray.ToString();
        }
        
        //convert an HEX-encoded into its numeric string representation 
        //(that is different from the ASCII code for the same symbol)
        public static int HexToDec(String hexValue)
        {
            return Int32.Parse(hexValue, System.Globalization.NumberStyles.HexNumber);
        }

        //Convert a number in its numeric string representation 
        //into a HEX-encoded (that is different from the ASCII code for the same symbol) 
        public static string DecToHex(int decValue)
        {
            return String.Format("{0:x}", decValue);
        }

        public byte[] HexAdrToByteArray(String str)
        {
            // Two hex digits make one byte, so the input length must be even. For example, "1A2B"
            // gives { 1Ah, 2Bh }.
            if (str.Length % 2 != 0)
            {
                throw new ArgumentException(String.Format(System.Globalization.CultureInfo.InvariantCulture,
                   "HexToByteArray(): The hexvalue cannot have an odd number of digits: {0}", str));
            }

            List<byte> arrayList = new List<byte>();
            for (int i = 0; i < str.Length; i += 2)
            {
                arrayList.Add((byte)HexToDec(str.Substring(i, 2)));
            }                        

            return arrayList.ToArray();
        }                       

        #endregion
    }
}
