using System;
using System.IO.Ports;					// Serial Port

namespace Peldetix.Device.Driver.Flash
{
	/// <summary>
	/// Interface template for a Loader.
	/// </summary>
	public class RXLoader : ILoader
	{        		
		// Events from Interface ILoader
		public SerialPort ser;
		public TargetController H8Board;

		#region Event
		public void OnEventProgress(int Progress)
		{
			Loader.OnProgress(this, new ProgressEventArgs(Progress));
		}
		#endregion

		// Interface Implementation
		public MotHex data
		{
			get;
			set;
		}

		// Constructor
		public RXLoader(SerialPort _ser, TargetController _ctr)			
		{
			this.ser = _ser;
			// The flash image is mapped to the top of the 32-bit address space. For example,
			// FlashSize 0x80000 gives offset 0xFFF80000, with 256-byte blocks.
			this.data = new MotHex(_ctr.FlashSize, (uint)(0 - _ctr.FlashSize), 0x100);
            this.H8Board = _ctr;
		}

		// Constructor
		public RXLoader(SerialPort _ser, TargetController _ctr, uint _Size, uint _Offset)
		{
			this.ser = _ser;
			// Size and offset are given explicitly. The RX bootloader uses 0x800 bytes at 0xF780.
			data = new MotHex(_Size, _Offset, 0x100);
            this.H8Board = _ctr;
        }

		// Interface Implementation
		public void DownloadA20Prog()
		{
						
		}

        // Returns all informationa musch like true/false as a struct
		public strLoaderInfo Info
		{
			get;
			set;
		}

        /// <summary>
        /// This Function must Send a Command to read the Info struct
        /// this command is NOT(!) part of the Loading routine
        /// </summary>
        public bool GetInfo()
        {
            return false;
        }

        // Extract the Info data from the data of the A20 file
        public bool GetInfo(TinyBootloader ldr)
        {
            Byte[] b = new Byte[16];
            for (int I = 0; I < b.Length; I++)
            {
                b[I] = ldr.data.Arr[48 + I];
            }

            return true;
        }

        // unpack Info and fill Info struct
        public void LoadInfo(byte[] Resp)
		{
			strLoaderInfo info = new strLoaderInfo();
			info.Offset		= 0;
			info.NoProg		= 0;
			info.Vers		= new Version(0,0,0,0);
			info.QuartzFreq = 0;
			info.Baudrate	= 0;
			info.cName		= string.Empty;
			info.b1			= 0;
			info.b2			= 0;
			info.b3			= 0;
			info.b4			= 0;
			Info = info;
		}

        // Helpers
        public void OpenCom()
        {
            if (!ser.IsOpen)
            {
                ser.Open();
                ser.DtrEnable = true;
                ser.RtsEnable = true;
                System.Threading.Thread.Sleep(100);
            }
        }

        public void CloseCom()
        {
            if (ser.IsOpen)
            {
                ser.Close();
            }
        }

        public void SendString(string str)
        {
            byte[] tmp = new byte[str.Length];
            for (int i = 0; i < tmp.Length; i++)
            {
                // One byte is sent at a time from tmp[0]. Each character keeps only its low 8
                // bits.
                tmp[0] = (byte)(str[i] & 0xff);
                ser.Write(tmp, 0, 1);
            }
            // After sending, the method sleeps 1 ms per character.
            System.Threading.Thread.Sleep(str.Length);
        }

        public bool RecData(out  byte[] Data, int Count, int timeOut)
        {
            bool error = false;
            Data = new byte[Count];
            int len;
            do
            {
                System.Threading.Thread.Sleep(1);
                // timeOut counts 1 ms sleeps. On timeout, whatever has arrived is still read, and
                // true means error.
                timeOut--;
                len = ser.BytesToRead;
                if (timeOut <= 0)
                {
                    error = true;
                }
            } while ((len < Count) && !error);

            for (int I = 0; I < Math.Min(len, Count); I++)
            {
                Data[I] = (byte)ser.ReadByte();
            }
            // Bytes beyond Count are discarded.
            ser.DiscardInBuffer();
            return error;
        }
	}
}
