/*
 * Downloads a small loader image to the target over the serial port. The image is read from an
 * embedded resource into the inherited buffer and patched with the transfer baud rate and quartz
 * frequency. After the target is put into boot mode, the image is pushed byte by byte with an echo
 * check on each byte. SetParameter and the version display both read or write the loaded buffer.
 * Port baud rate, parity and open state change from step to step, so each step depends on the port
 * settings the previous one left behind.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Resources;
using System.Reflection;

namespace Peldetix.Device.Driver.Flash
{
    public class TinyBootloader : TinyLoader, IBootloader
    {
        public void reset(ShowData sd)
        {
        }

        /// <summary>
        /// Passes 2048 and 0xF780 to the base constructor as buffer size and offset, so data holds
        /// only the loader image rather than the controller's full flash.
        /// </summary>
        public TinyBootloader(SerialPort _ser, TargetController _ctr)
            : base(_ser, _ctr, 2048, 0xF780)
        {

        }

        public void SetParameter()
        {
            // Stores the transfer baud rate divided by 10, big-endian, at 0x36/0x37, and the
            // quartz frequency in kHz at 52/53 (0x34/0x35). These are the positions LoadInfo
            // decodes when GetInfo(TinyBootloader) reads the 16 bytes from 0x30. Example: 57600
            // baud gives 5760 = 0x1680, stored as 0x16, 0x80; 20 MHz gives 20000 = 0x4E20.
            int v1 = H8Board.SP_Transfer.Baudrate;
            data.Arr[0x36] = (byte)(v1 / 10 >> 8);
            data.Arr[0x37] = (byte)(v1 / 10);
            data.Arr[52] = (byte)(H8Board.QuartzFrequency / 1000 >> 8);
            data.Arr[53] = (byte)(H8Board.QuartzFrequency / 1000);

        }


        /// <summary>
        /// reads Manifest BootLoader to a StreamReader
        /// </summary>
        /// <returns>StreamReader (open)</returns>
        public StreamReader GetBootLoader()
        {

            // Returns null when no resource of that name is embedded; otherwise the caller gets an
            // open reader.
            Stream reader = Assembly.GetExecutingAssembly().GetManifestResourceStream("TinyFlashLoaderDev.A20.tlf1_bl.a20"); //filename.ResourceName
            if (reader != null)
            {
                return new System.IO.StreamReader(reader);

            }
            return null;
        }
        /// <summary>
        /// Loads BootLoader from Resource into  data MotHex
        /// 
        /// </summary>
        public void LoadBootLoaderFromResources(ShowData sd)
        {
            data.LoadFlashData(GetBootLoader());
            if (sd != null)
            {
                data.ShowUsedBlocks(sd.Add, H8Board.GetFlashArea.Start, H8Board.GetFlashArea.Size);
                // Byte 0x33 holds the version as two nibbles, e.g. 0x12 is shown as 1.02.
                int ds = data.Arr[0x33];
                sd.Add(string.Format("TLF1_BL.A20 loaded. Version {0}.{1:D02}", ds / 16, ds % 16));
            }
        }


        public void StartBootLoader()
        {
            // Nothing is sent for any other start mode.
            if (H8Board.BootloaderStart == TargetController.eBootLoaderStart.RxDCommand)
            {
                // psoc command 
                if (!string.IsNullOrEmpty(H8Board.Cmd_StartBoot0))
                {
                    // This optional preamble is sent at the current port settings. The pause is 1
                    // ms per character plus 100 ms, and the input is then cleared so its reply
                    // does not reach later reads.
                    ser.Write(H8Board.Cmd_StartBoot0);
                    System.Threading.Thread.Sleep(H8Board.Cmd_StartBoot0.Length + 100);
                    ser.DiscardInBuffer();
                }
                SendPSOCCommand(H8Board.Cmd_StartBoot);
            }
        }
        public void SendPSOCCommand(string cmd)
        {
            // Empty or null commands leave the port settings untouched.
            if (cmd == null || cmd.Length == 0) return;
            // Parity and baud rate are saved so they can be restored if sending fails.
            TargetController.SerParameter _old = new TargetController.SerParameter();
            _old.Parity = ser.Parity;
            _old.Baudrate = ser.BaudRate;
            ser.Parity = H8Board.SP_PSOC.Parity;
            ser.BaudRate = H8Board.SP_PSOC.Baudrate;
            System.Threading.Thread.Sleep(20);
            try
            {
                // Waits for the transmission to finish: 10 bits per character, in ms, plus 10 ms.
                // Example: 8 characters at 9600 baud give 80000 / 9600 = 8, so 18 ms.
                int len = (cmd.Length) * 10000 / ser.BaudRate + 10; // 90m calc linelength
                SendString(cmd);
                System.Threading.Thread.Sleep(len); // finished
            }
            catch (Exception)
            {
                // On failure the port is closed and the saved settings are restored before
                // rethrowing.
                CloseCom();
                ser.Parity = _old.Parity;
                ser.BaudRate = _old.Baudrate;
                throw;
            }
            // On success the port switches to the device settings, not the saved ones, and is
            // reopened.
            ser.BaudRate = H8Board.SP_Device.Baudrate;
            ser.Parity = H8Board.SP_Device.Parity;
            System.Threading.Thread.Sleep(20);
            OpenCom();


        }


        /// <summary>
        /// Both overloads ignore their arguments; the image always comes from data.
        /// </summary>
        public void LoadFlashLoader(ShowData sd, IMotHex mHex)
        {
            LoadFlashLoader();
        }

        public void LoadFlashLoader(ShowData sd)
        {
            LoadFlashLoader();
        }
        public void LoadFlashLoader()
        {
            CloseCom();
            // Baud rate follows the quartz frequency: above 16 MHz it is 19200, above 8 MHz 9600,
            // otherwise 4800. For example, 12 MHz selects 9600.
            if (H8Board.QuartzFrequency > 16000000) ser.BaudRate = 19200;
            else
                if (H8Board.QuartzFrequency > 8000000) ser.BaudRate = 9600;
            else ser.BaudRate = 4800;
            ser.Parity = Parity.None;
            OpenCom();
            byte[] SendByte2 = new byte[2];
            // The caller's read timeout is restored only when the download succeeds; the
            // exceptions below leave it at 70 ms.
            int ReadTOut = ser.ReadTimeout;
            int timeout1 = 100;
            SendByte2[0] = 0;
            ser.DiscardInBuffer();
            ser.ReadTimeout = 70;
            // Sync phase: a zero byte is sent about every 4 ms, up to 100 times, until the target
            // answers, and the answer must be zero.
            do
            {
                ser.Write(SendByte2, 0, 1);
                System.Threading.Thread.Sleep(4);
                timeout1--;
                if (timeout1 <= 0)
                {
                    throw new Exception("Err 1 Could not Start BootLoader");
                }
            } while (ser.BytesToRead == 0);

            int rec = ser.ReadByte();
            if (rec != 0) throw new Exception("Err 2 Could not Start BootLoader");


            // 0x55 starts the erase. Up to 1000 polls of 10 ms each, about 10 s, are allowed
            // before 0xAA must come back.
            SendByte2[0] = 0x55;
            ser.Write(SendByte2, 0, 1);

            timeout1 = 1000;

            do
            {
                System.Threading.Thread.Sleep(10);
                timeout1--;
                if (timeout1 <= 0)
                {
                    throw new Exception("Err 3 Could not Erease Flash BootLoader");

                }
            } while (ser.BytesToRead == 0);

            rec = ser.ReadByte();
            if (rec != 0xaa)
            {
                throw new Exception("Err 4 Boot Erase Error");
            }

            // Number of image bytes sent; must not exceed the 2048-byte buffer.
            int size = 1904;

            // The length is sent big-endian (1904 as 0x07, 0x70) and must echo back unchanged.
            SendByte2[0] = (byte)(size >> 8);
            SendByte2[1] = (byte)(size & 0xff);
            ser.Write(SendByte2, 0, 2);
            if (ser.ReadByte() != SendByte2[0] || ser.ReadByte() != SendByte2[1])
            {
                throw new Exception("Err 6 Echo Back Size wrong");
            }

            // send first byte
            ser.Write(data.Arr, 0, 1);
            // The target echoes each byte while the next one is being sent. So the echo read after
            // writing byte i is compared with byte i - 1, and the last echo is read after the
            // loop.
            for (int i = 1; i < size; i++)
            {
                ser.Write(data.Arr, i, 1);
                try
                {
                    rec = ser.ReadByte();
                }
                catch (Exception ex)
                {
                    throw new Exception(string.Format("Err 7 Send Bootloader  {0:X4}", i), ex);
                }
                if (rec != data.Arr[i - 1])
                {
                    throw new Exception("Err 8 EchoBack Prog");
                }
                // Progress is reported every 128 bytes; e.g. i = 128 gives 100 * 128 / 1904 = 6.
                if ((i & 0x7f) == 0) OnEventProgress(100 * i / size);

            }

            rec = ser.ReadByte();
            if (rec != data.Arr[size - 1])
            {
                throw new Exception("Err 8 Echoback Prog");
            }

            // A final 0xAA confirms the image was received.
            rec = ser.ReadByte();
            if (rec != 0xaa)
            {
                throw new Exception("Err 9 0xAA Reception");
            }


            ser.ReadTimeout = ReadTOut;

        }
    }
}
