using System;
using System.IO;
using System.IO.Ports;


namespace Peldetix.Device.Driver.Flash
{
    /// <summary>
    /// Flash image with a per-block use flag; Blocks has one entry per BlockSize bytes of Arr.
    /// </summary>
    public interface IMotHex
    {
        void LoadFlashData(StreamReader srecin);
        void LoadFlashData(string Filename);
        uint BlocksPerLine { get; set; }
        uint DataOffset { get; }
        uint BlockSize { get; }

        void extractRXVersion();
        strRXVersion RXVersion { get; }

        byte[] Arr { get; }

        bool IfBlockUsed(uint adr);

        /// <summary>
        /// True for each block holding data; WriteBlocks writes only these.
        /// </summary>
        bool[] Blocks { get; }
        void ShowUsedBlocks(Action<string> NewData, uint StartAdr, uint Size);
        int UsedBlocks { get; }


    }
    /// <summary>
    /// Boot loader steps: load the image, patch settings, start boot mode, then send the loader
    /// over serial.
    /// </summary>
    internal interface IBootloader
    {
        /// <summary>
        /// Read BootLoader as Stream Reader
        /// </summary>
        /// <returns></returns>
        StreamReader GetBootLoader();
        /// <summary>
        /// Load from Embedded resources
        /// </summary>
        /// <param name="sd"></param>
        void LoadBootLoaderFromResources(ShowData sd);
        /// <summary>
        /// Load Flashloader via Serial from Flash Memory
        /// </summary>
        /// <param name="sd"></param>
        /// <param name="data"></param>
       void LoadFlashLoader(ShowData sd, IMotHex data);
        /// <summary>
       /// Send PSOC Command
        /// </summary>
        /// <param name="cmd"></param>
       void SendPSOCCommand(string cmd);

        /// <summary>
        /// sets Baudrate and Parameter
        /// </summary>
        void SetParameter();
        void StartBootLoader();

        void OpenCom();
        /// <summary>
        /// Asks the running loader over serial; the overload reads the same block from the boot
        /// loader image.
        /// </summary>
        bool GetInfo(); // or get Info from tinyboot loader

        bool GetInfo(TinyBootloader ldr);
        strLoaderInfo Info { get; set; }
        void CloseCom();


    }
  
    internal interface ILoader
    {

      
        IMotHex data { get; set; } 
        void CloseCom();


        void LoadInfo(byte[] Resp);


        void OpenCom();
        /// <summary>
        /// Returns true on timeout.
        /// </summary>
        bool RecData(out byte[] Data, int Count, int timeOut);
        void SendString(string str);
        strLoaderInfo Info { get; set; }
        void DownloadA20Prog();
    }
}
