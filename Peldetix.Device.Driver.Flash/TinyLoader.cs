/*
 * Talks to a flash loader running on the target over a serial port, using single-character and
 * '@'-prefixed commands. GetStatusMain opens the port and probes with 'S', and the target must
 * answer 'm' before info (@I), block read (@D), write mode (@W) or erase mode (@E) are used. Data
 * to write comes from the shared data buffer in 128-byte blocks, each framed with an address and a
 * checksum byte. LocalState records the loader mode last seen and ErrorCode the last rejected
 * reply; progress is reported through Loader.OnProgress.
 */
using System;
using System.IO.Ports;
using System.Resources;


namespace Peldetix.Device.Driver.Flash
{
    /// <summary>
    /// Implemention of the Flash Loader
    /// </summary>
    public class TinyLoader : ILoader
    {
        /// <summary>
        /// These are byte values the loader returns in place of the 'w' or 'e' acknowledgement.
        /// Err_COM_TIMEOUT is instead set locally when no reply byte arrived.
        /// </summary>
        public enum ErrorCodes
        {
            Err_FWE_ERR = 0xD1,
            Err_FLER_ERR = 0xD2,
            Err_BLK_ERR = 0xE1,
            Err_ERS_ERR = 0xE2,
            Err_WAD_ERR = 0xF1,
            Err_WAE_ERR = 0xF2,
            Err_CheckSum =0xF8,
            Err_ERASE_BLOCK_NO_ERROR = 0xF9,
            Err_ERASE_ERROR = 0xFA,
            Err_WRITE_ADDRESS_ERROR = 0xFB,
            Err_WRITE_ERROR = 0xFC,
            Err_COM_TIMEOUT = 0xFF
        };


        public SerialPort ser ;
        public IMotHex data { get; set; }

        /// <summary>
        /// Forwards progress to the shared Loader.OnProgress with this instance as sender.
        /// </summary>
        public void OnEventProgress(int progress)
        {
            Loader.OnProgress(this, new ProgressEventArgs(progress));
        }

        /// <summary>
        /// Byte offsets within the 16-byte info record; two-byte fields are big-endian.
        /// </summary>
        public enum InfoIndex
        {
            IdxOffset = 0,
            IdxNoProg = 2,
            IdxVers = 3,
            IdxQuartzFreq = 4,
            IdxBaudrate = 6,
            IdxcName = 8,
            IdxRes = 12,



        }
        public enum FLState
        {
            FL_main = 0,
            FL_write = 1,
            FL_Erase = 2,
            FL_unknown = 3
        };

        public FLState LocalState;
        public TargetController H8Board;
        /// <summary>
        /// Holds the reply byte of the last failed write or erase frame and is used in the thrown
        /// messages.
        /// </summary>
        public ErrorCodes ErrorCode;

        /// <summary>
        /// Sizes the buffer to the controller's flash size with offset 0.
        /// </summary>
        public TinyLoader(SerialPort _ser, TargetController _ctr)
        {
            ser = _ser;
            data = new MotHex(_ctr.FlashSize, 0, 128);
            H8Board = _ctr;

        }

        /// <summary>
        /// Lets a subclass choose the buffer size and offset.
        /// </summary>
        public TinyLoader(SerialPort _ser, TargetController _ctr, uint _Size, uint _Offset)
        {
            ser = _ser;
            data = new MotHex(_Size, _Offset, 128);
            H8Board = _ctr;

        }
        public strLoaderInfo Info { get; set; }
        /// <summary>
        /// gets Infos from the Loader
        /// </summary>
        /// <returns></returns>
        public bool GetInfo()
        {
            // open com is in GetStatusMain
            if (GetStatusMain())
            {

                // The info record is 16 bytes and must arrive within about 100 ms. The port is
                // closed on every path out of this method.
                SendString("@I");
                byte[] buf1;
                if (!RecData(out buf1, 16, 100))
                {
                    LoadInfo(buf1); // Info extracted from Response

                }
                else
                {
                    ser.Close();
                    return false;
                }
                ser.Close();
                return true;

            }

            ser.Close();
            return false;
        }

        /// <summary>
        /// gets the infos from the bootloader 
        /// </summary>
        /// <param name="ldr"></param>
        /// <returns></returns>
        public bool GetInfo(TinyBootloader ldr)
        {
            // Takes the record from offset 0x30 of the loaded bootloader image, the area
            // SetParameter patches, so no serial traffic is needed.
            byte[] buf = new byte[16];
            for (int i = 0; i < buf.Length; i++)
            {
                buf[i] = ldr.data.Arr[0x30 + i];

            }
            LoadInfo(buf); // Info extracted from Response

            return true;
        }

        /// <summary>
        /// loads the indo by fxGetInfo
        /// </summary>
        /// <param name="Resp"></param>
        public void LoadInfo(byte[] Resp)
        {
            strLoaderInfo Info = new strLoaderInfo();
            // Resp needs at least 16 bytes. Example: bytes 4-5 = 0x4E, 0x20 give 20000 * 1000 = 20
            // MHz; bytes 6-7 = 0x16, 0x80 give 5760 * 10 = 57600 baud; byte 3 = 0x12 gives version
            // 1.2.
            Info.Offset = Resp[(int)InfoIndex.IdxOffset] * 256 + Resp[(int)InfoIndex.IdxOffset + 1];
            Info.NoProg = Resp[(int)InfoIndex.IdxNoProg];
            Info.Vers = new Version(Resp[(int)InfoIndex.IdxVers] >> 4, Resp[(int)InfoIndex.IdxVers] & 0xf);
            Info.QuartzFreq = (Resp[(int)InfoIndex.IdxQuartzFreq] * 256 + Resp[(int)InfoIndex.IdxQuartzFreq + 1]) * 1000;
            Info.Baudrate = (Resp[(int)InfoIndex.IdxBaudrate] * 256 + Resp[(int)InfoIndex.IdxBaudrate + 1]) * 10;
            // The four bytes from offset 8 become a four-character name, one char per byte.
            Info.cName = string.Empty;
            Info.cName += Convert.ToChar(Resp[(int)InfoIndex.IdxcName]).ToString();
            Info.cName += Convert.ToChar(Resp[(int)InfoIndex.IdxcName + 1]).ToString();
            Info.cName += Convert.ToChar(Resp[(int)InfoIndex.IdxcName + 2]).ToString();
            Info.cName += Convert.ToChar(Resp[(int)InfoIndex.IdxcName + 3]).ToString();
            Info.b1 = Resp[(int)InfoIndex.IdxRes];
            Info.b2 = Resp[(int)InfoIndex.IdxRes + 1];
            Info.b3 = Resp[(int)InfoIndex.IdxRes + 2];
            Info.b4 = Resp[(int)InfoIndex.IdxRes + 3];
            // Info is replaced only after every field has been set.
            this.Info = Info;
        }

        /// <summary>
        /// checks wether the main program or flash loader is there 
        /// </summary>
        /// <returns></returns>
        public bool GetStatusMain()
        {
            // Leaves the port open so the commands that follow can use it.
            OpenCom();
            ser.DiscardInBuffer();
            SendString("S");
            byte[] tmpo;
            // RecData returns true on timeout, so a missing reply gets one retry before the state
            // becomes unknown.
            if (RecData(out tmpo, 1, 10))
            {
                SendString("S");
                if (RecData(out tmpo, 1, 10))
                {
                    LocalState = FLState.FL_unknown;
                    return false;
                }
            }

            // Any reply other than 'm' counts as not being in main mode.
            if (tmpo[0] == 'm')
                LocalState = FLState.FL_main;
            else
            {
                LocalState = FLState.FL_unknown;
                return false;
            }
            return true;
        }
        public bool WriteBlocks(int AdrFlash, byte[] Data, int AdrInBuffer, int NumOfBlocks, bool[] CondBuf)
        {
            // countBlocks is the divisor for progress, so progress reaches 100 once every flagged
            // block has been written.
            int countBlocks = 0;
            int written = 0;
            // calculate the number of blocks to write
            for (int i = 0; i < CondBuf.Length; i++)
            {
                if (CondBuf[i]) countBlocks++;
            }


            // Masks the address to a 128-byte boundary within 16 bits, e.g. 0x1234 becomes 0x1200;
            // the frame carries only two address bytes.
            AdrFlash = AdrFlash & 0xFF80; // round down to 128
            // The @W handshake runs only when the loader is not already in write mode, and it must
            // be answered with 'w'.
            if (LocalState != FLState.FL_write)
            {
                GetStatusMain();

                SendString("@W");
                // receive ok and see if it is one block
                byte[] respo;
                if (!RecData(out respo, 1, 10) && respo[0] == 'w')
                {
                    LocalState = FLState.FL_write;
                }
            }
            if (LocalState != FLState.FL_write)
                throw new Exception("Error Flash write mode");
            if (LocalState == FLState.FL_write)
            {
                // Only blocks flagged in CondBuf are sent. Block i goes to AdrFlash + i * 128 from
                // AdrInBuffer + i * 128. Example: with 10 flagged blocks, progress is 30 after 3
                // have been written.
                for (int i = 0; i < NumOfBlocks; i++)
                {

                    // Progress is scaled to the count of flagged blocks, using the count written.
                    if ((CondBuf == null) || (CondBuf[i] == true))
                    {
                        bool b1 = SendWriteCmd(AdrFlash + i * 128, Data, AdrInBuffer + i * 128);
                        if (b1)
                        {
                            written++;
                            if (NumOfBlocks != 0) OnEventProgress(Math.Min(100, (100 * written) / countBlocks));
                        }
                        else
                        {
                            // The first rejected block stops the run; blocks before it stay
                            // written.
                            throw new Exception(string.Format("Error Flash {0}", ErrorCode.ToString()));
                        }
                    }

                }
            }
            return true;
        }

        public bool WriteDataBuffer()
        {

            // Writes every flagged block of the whole buffer, with both the buffer index and the
            // flash address starting at 0.
            return WriteBlocks(0, data.Arr, 0, data.Blocks.Length, data.Blocks); // all blocks * 128
        }

        /// <summary>
        /// send a Writecommand via serial line
        /// </summary>
        /// <param name="Adr"></param>
        /// <param name="Dat"></param>
        /// <param name="OffsetInBuffer"></param>
        /// <returns>true if okay</returns>
        private bool SendWriteCmd(int Adr, byte[] Dat, int OffsetInBuffer)
        {
            // fill cmd buffer
            byte[] cmd = new byte[134];
            byte[] resp;
            int sum = 0;
            // The frame is 'w', two zero bytes, address high and low, 128 data bytes and a
            // checksum: 134 bytes in all.
            cmd[0] = (byte)'w';
            cmd[1] = 0;  // not correct syntax but is ok
            cmd[2] = 0;
            cmd[3] = (byte)(Adr >> 8 & 0xff);
            cmd[4] = (byte)(Adr & 0xff);
            //copy data 2 send
            for (int i = 0; i < 128; i++)
            {
                cmd[i + 5] = (byte)Dat[i + OffsetInBuffer];
            }

            for (int i = 0; i < 133; i++) sum += cmd[i]; // sum is checksum
            // The checksum makes all 134 bytes sum to 0 modulo 256; e.g. a running sum ending in
            // 0x37 gives 0xC9. A sum ending in 0x00 gives 256, which the byte cast turns into 0.
            cmd[133] = (byte)(256 - (sum & 0xff));

            ser.Write(cmd, 0, cmd.Length);
            // Allows about 1000 ms. A missing reply leaves resp[0] at 0, which the first case
            // below treats as a timeout.
            RecData(out resp, 1, 1000);

            switch ((ErrorCodes)resp[0])
            {
                // With no reply the loader mode is unknown, so the next WriteBlocks call redoes
                // the @W handshake.
                case 0:
                    ErrorCode = ErrorCodes.Err_COM_TIMEOUT;
                    LocalState = FLState.FL_unknown;
                    return false;

                // 'w' acknowledges the block and keeps write mode.
                case (ErrorCodes)'w':
                    ErrorCode = 0;
                    LocalState = FLState.FL_write;
                    return true;

                // Any other byte is kept as ErrorCode and the loader is assumed to be back in main
                // mode; the default case does the same.
                case ErrorCodes.Err_FWE_ERR:
                case ErrorCodes.Err_FLER_ERR:
                case ErrorCodes.Err_BLK_ERR:
                case ErrorCodes.Err_ERS_ERR:
                case ErrorCodes.Err_WAD_ERR:
                case ErrorCodes.Err_WAE_ERR:
                case ErrorCodes.Err_CheckSum:
                case ErrorCodes.Err_ERASE_BLOCK_NO_ERROR:
                case ErrorCodes.Err_ERASE_ERROR:
                case ErrorCodes.Err_WRITE_ADDRESS_ERROR:
                case ErrorCodes.Err_WRITE_ERROR:
                    ErrorCode = (ErrorCodes)resp[0];
                    LocalState = FLState.FL_main;
                    return false;

                default:
                    ErrorCode = (ErrorCodes)resp[0];
                    LocalState = FLState.FL_main;
                    return false;
            }


        }
        public short[] ReadBlock(int Adr, int NumOfBlocks)
        {
            byte[] resp = new byte[32];
            // Counts outside 1..512 fall back to a single block.
            if
                ((NumOfBlocks < 1) || (NumOfBlocks > 512)) NumOfBlocks = 1;
            // Each entry starts at -1 so unread bytes can be told apart from 0..255. If the status
            // probe fails, the array comes back all -1.
            short[] retval = new short[128 * NumOfBlocks];
            for (int i = 0; i < retval.Length; i++)
                retval[i] = -1;
            if (GetStatusMain())
            {
                byte[] cmd = new byte[4];

                for (int j = 0; j < NumOfBlocks; j++)
                {
                    int cAdr = Adr + j * 128;
                    // The read frame is '@', 'D', address high and low. 128 bytes must come back
                    // within about 100 ms, otherwise Read Error is thrown.
                    cmd[0] = (byte)'@';
                    cmd[1] = (byte)'D';
                    cmd[2] = (byte)(cAdr >> 8 & 0xff);
                    cmd[3] = (byte)(cAdr & 0xff);

                    ser.Write(cmd, 0, cmd.Length);
                    if (!RecData(out resp, 128, 100))
                    { // one block read 
                        for (int i = 0; i < 128; i++)
                            retval[i + j * 128] = resp[i];
                    }
                    else
                    {

                        throw new Exception("Read Error");
                    }


                }
            }
            return retval;
        }
        public void EraseBlocksAll(byte[] Blks)
        {
            byte[] resp;
            if (GetStatusMain())
            {
                // If @E is not acknowledged with 'e', the method returns without erasing or
                // raising.
                SendString("@E");
                if (!RecData(out resp, 1, 10))
                    if (resp[0] == 'e')
                    {
                        LocalState = FLState.FL_Erase;
                        // Blks holds block numbers, one erase frame each. The first failure
                        // throws, and blocks erased before it stay erased.
                        foreach (byte b in Blks)
                        {
                            if (!SendEraseCmd(b))
                            {
                                throw new Exception(string.Format("Error Flash {0}", ErrorCode.ToString()));

                            }
                        }
                        // Re-probes the status; on an 'm' reply LocalState returns to FL_main.
                        GetStatusMain();
                    }
            }
        }
        private bool SendEraseCmd(byte block)
        {
            byte[] cmd = new byte[4];
            /*** Erase Cmd = b'e' 0x000000 block ***/
            cmd[0] = (byte)'e';
            cmd[1] = 0;
            cmd[2] = block;
            // The checksum makes the four bytes sum to 0 modulo 256; for block 3, 0x65 + 0 + 3 =
            // 0x68 gives 0x98.
            cmd[3] = (byte)((256 - ((cmd[0] + cmd[1] + cmd[2]) & 0xff)) & 0xff);
            ser.Write(cmd, 0, cmd.Length);
            byte[] resp;
            RecData(out resp, 1, 1000);


            switch ((ErrorCodes)resp[0])
            {
                // Unlike a write timeout, an erase timeout sets FL_main rather than FL_unknown.
                case 0:
                    ErrorCode = ErrorCodes.Err_COM_TIMEOUT;
                    LocalState = FLState.FL_main;
                    return false;

                // 'e' confirms the block and keeps erase mode.
                case (ErrorCodes)'e':
                    ErrorCode = 0;
                    LocalState = FLState.FL_Erase;
                    return true;

                case ErrorCodes.Err_FWE_ERR:
                case ErrorCodes.Err_FLER_ERR:
                case ErrorCodes.Err_BLK_ERR:
                case ErrorCodes.Err_ERS_ERR:
                case ErrorCodes.Err_WAD_ERR:
                case ErrorCodes.Err_WAE_ERR:
                case ErrorCodes.Err_CheckSum:
                case ErrorCodes.Err_ERASE_BLOCK_NO_ERROR:
                case ErrorCodes.Err_ERASE_ERROR:
                case ErrorCodes.Err_WRITE_ADDRESS_ERROR:
                case ErrorCodes.Err_WRITE_ERROR:
                    ErrorCode = (ErrorCodes)resp[0];
                    LocalState = FLState.FL_main;
                    return false;

                default:
                    ErrorCode = (ErrorCodes)resp[0];
                    LocalState = FLState.FL_main;
                    return false;
            }



        }
        public void OpenCom()
        {
            // Does nothing if the port is already open. Otherwise it opens the port, raises DTR
            // and RTS, and waits 100 ms.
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
            // A single-byte buffer is reused for each character, and only the low 8 bits of each
            // char are sent.
            byte[] bstr1 = new byte[str.Length];
            for (int i = 0; i < bstr1.Length; i++)
            {
                {
                    // Throttles while more than half of the write buffer is still pending.
                    while (ser.BytesToWrite > ser.WriteBufferSize / 2)
                    {
                         System.Threading.Thread.Sleep(5);
                    }
                }

               
               
                bstr1[0] = (byte)(str[i] & 0xff);
                ser.Write(bstr1, 0, 1);

            }
            // Returns only after the output buffer drains, so the timed waits and reads that
            // follow start after the bytes have left the driver.
            do
            {
                System.Threading.Thread.Sleep(5);
            } while (ser.BytesToWrite > 0);
        }
        public bool RecData(out byte[] Data, int Count, int timeOut)
        {
            // Returns true when fewer than Count bytes arrived, so callers treat false as success.
            bool exit = false;
            Data = new byte[Count];


            int rcvd;
            do
            {
                System.Threading.Thread.Sleep(1);
                // timeOut counts 1 ms sleeps, so it approximates milliseconds.
                timeOut--;

                rcvd = ser.BytesToRead;
                if (timeOut <= 0) exit = true;
            }
            while (rcvd < Count && !exit);

            // Reads what arrived, up to Count, and missing entries stay 0. Example: Count 16 with
            // 10 bytes present fills Data[0..9] and returns true.
            for (int i = 0; i < Math.Min(rcvd, Count); i++)
            {
                Data[i] = (byte)ser.ReadByte();
            }
            // Anything beyond Count is discarded, so a late or extra byte cannot shift the next
            // reply.
            ser.DiscardInBuffer(); // scan Frame to sync

            return rcvd < Count;
        }

        /// <summary>
        /// resets via serial port
        /// </summary>
        public void reset()
        {
        }


        public void DownloadA20Prog()
        {
            // Reports 0 before writing and -1 after; an exception from WriteDataBuffer skips the
            // -1.
            OpenCom();
            OnEventProgress(0);
            WriteDataBuffer();
            OnEventProgress(-1);
        }
    }
}
