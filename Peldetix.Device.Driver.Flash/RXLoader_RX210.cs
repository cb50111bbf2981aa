/*
 * Holds the serial port, target controller and an image buffer for a loader, and supplies port
 * helpers: opening with DTR and RTS raised, closing, sending a string byte by byte, and polling
 * for a set number of received bytes.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace Peldetix.Device.Driver.Flash
{
    public class RXLoader_RX210 : ILoader
    {
        public SerialPort ser;
        public TargetController H8Board;
        /// <summary>
        /// Forwards a progress value to Loader.OnProgress with this loader as sender.
        /// </summary>
        public void OnEventProgress(int Progress) { Loader.OnProgress(this, new ProgressEventArgs(Progress)); }
        public IMotHex data { get; set; }

//-----------------------------------------------------------

        public RXLoader_RX210(SerialPort _ser, TargetController _ctr)
        {
           
            ser = _ser;

            // The image covers FlashSize bytes ending at the top of the 32-bit address space, e.g.
            // FlashSize 0x80000 gives offset 0xFFF80000. A FlashSize of 0 wraps the offset to 0 in
            // the default unchecked context.
            data = new MotHex((uint)_ctr.FlashSize, uint.MaxValue - (uint)_ctr.FlashSize + 1U, 256U);
            H8Board = _ctr;
        }

//-----------------------------------------------------------


        public RXLoader_RX210(SerialPort _ser, TargetController _ctr, uint _Size, uint _Offset)
        {
           
            ser = _ser;
            data = new MotHex(_Size, _Offset, 256U);
            H8Board = _ctr;
        }

//-----------------------------------------------------------

        public void DownloadA20Prog()
        {
           
        }

//-----------------------------------------------------------

        public strLoaderInfo Info { get; set; }

//-----------------------------------------------------------

        public bool GetInfo()
        {
            return false;
        }

//-----------------------------------------------------------

        public bool GetInfo(TinyBootloader ldr)
        {
            byte[] Resp = new byte[0x10];
            char c;

            for (int i = 0; i < Resp.Length; i++)
            {
                // Reads 16 bytes from index 0x30 of the other loader's image; an Arr shorter than
                // 0x40 bytes throws IndexOutOfRangeException.
                c = (char)ldr.data.Arr[0x30 + i];
                Resp[i] = (byte)c;
            }
            return true;
        }

//-----------------------------------------------------------

        public void LoadInfo(byte[] Resp)
        {
            strLoaderInfo li = new strLoaderInfo();

            li.Offset = 0;
            li.NoProg = 0;
            li.Vers = new Version(0,0,0,0);
            li.QuartzFreq = 0;
            li.Baudrate = 0;
            li.cName = string.Empty;

            li.b1 = 0;
            li.b2 = 0;
            li.b3 = 0;
            li.b4 = 0;

            Info = li;
        }

//-----------------------------------------------------------

        public void OpenCom()
        {
            // Skipped when the port is already open; otherwise DTR and RTS are raised and 100 ms
            // allowed before use.
            if (!ser.IsOpen)
            {
                ser.Open();
                ser.DtrEnable = true;
                ser.RtsEnable = true;
                Thread.Sleep(100);
            }
        }

//-----------------------------------------------------------

        public void CloseCom()
        {
            if (ser.IsOpen) ser.Close();

        }

//-----------------------------------------------------------

        public void SendString(string str)
        {
            byte[] data;
            data = new byte[str.Length];

            // Each character's low 8 bits go out as a single byte; the final sleep of one
            // millisecond per character gives them time to leave.
            for (int i = 0; i < data.Length; i++)
            {
                data[0] = (byte)(str[i] & 0xFF);
                ser.Write(data, 0, 1);
            }
            Thread.Sleep(str.Length); // wait until string is transferred
        }

//-----------------------------------------------------------

        public bool RecData(out byte[] Data, int Count, int timeOut)
        {

            // Polls once per 1 ms sleep, counting timeOut down per poll, until Count bytes are
            // buffered or the count runs out. It then reads up to Count bytes, discards anything
            // else buffered, and returns true on timeout. With Count 4 and only 2 bytes buffered,
            // Data[2..3] stay zero and the result is true.
            int wait = 0;
            bool tout = false;
            Data = new byte[Count];
            

            do
            {
                Thread.Sleep(1);
                timeOut--;
                wait = ser.BytesToRead;
                if ((timeOut <= 0) && (wait < Count))
                {
                    tout = true;
                }
            } while ((wait < Count) && (!tout));

            for (int i = 0; i < Math.Min(wait, Count); i++)
            {
                Data[i] = (byte)(ser.ReadByte() & 0xFF);
            }
            ser.DiscardInBuffer();
            return tout;
        }
    }
}
