/*
 * Buffers printer bytes in a locked queue and forwards them through the device serial driver as
 * command lines of a "P" prefix, up to 48 data bytes and a carriage return. CheckPrinter drives
 * the transfer: it builds a line when none is pending, sends it and clears it on an OK reply.
 * SendCommand maps each reply code to a buffer-full or not-full state that decides whether
 * CheckPrinter keeps sending or polls with an empty line. Reset empties the queue and leaves a
 * reset command as the next line to send.
 */
using System.Text;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.Printer;
using Peldetix.Device.Driver.Lib.SerialDriver;

// ReSharper disable InconsistentNaming

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl;

public class VirtualPrinter : IPrinterPort
{
    public static VirtualPrinter _thisVP;

    public static VirtualPrinter GetInstance()
    {
        // Created on first call; the constructor needs DeviceControlDev.GetInstance() to have a
        // driver.
        return _thisVP ?? (_thisVP = new VirtualPrinter());
    }

    public Queue<byte> PrinterData = new(32000);
    private enum VirtResponds
    {
        /// <summary>
        /// Values are the reply codes the serial driver returns, cast directly.
        /// </summary>
        OK = 1,
        OKFull = 4,
        NOK = 3,
    }

    private enum VPBufferState
    {
        BufferNotFull,
        BufferFull,
    }

    private readonly string CommandReset = "P\x1F\r";
    private readonly string CommandXOn = "P\x1E\r";
    private readonly string CommandEmptyQ = "P\r";
    private VPBufferState State = VPBufferState.BufferNotFull;
    public bool bNoLog = true;
    private readonly StringBuilder BufOut = new();
    private readonly RYI_SerialDriver Serdrv;

    public VirtualPrinter()
    {
        var dc = DeviceControlDev.GetInstance();
        Serdrv = dc._Drv;
    }

    public void Reset()
    {
        lock (PrinterData)
        {
            PrinterData.Clear();
            BufOut.Clear();
            BufOut.Append(CommandReset);
            State = VPBufferState.BufferNotFull;
        }
    }

    public void WaitUntilBufferEmpty()
    {
        // Polls at most 10 times with 10 ms pauses, returning early once the queue is empty; a
        // line already moved into BufOut is not waited for.
        for (var lc = 10; GetSafePrinterDataCount() > 0 && lc > 0; lc--) Thread.Sleep(10);
    }

    private int GetSafePrinterDataCount()
    {
        lock (PrinterData)
        {
            return PrinterData.Count;
        }
    }

    public void SendXon()
    {
        SendCommand(CommandXOn, bNoLog);
    }

    public BoolFlag Xoff => DeviceControlDev.MAtosFlgs.TR_Prt_XOff;

    public bool Ready => Xoff.Value;

    public void CheckPrinter()
    {
        // Nothing queued and no pending line means there is nothing to send.
        if (GetSafePrinterDataCount() == 0 
            && BufOut.Length == 0) return;
        var timeout = new TimeOut(550);
        do
            switch (State)
            {
                case VPBufferState.BufferNotFull:
                    string line;
                    lock (PrinterData)
                    {
                        if (BufOut.Length == 0)
                        {
                            if (PrinterData.Count == 0)
                                return;
                            MakeVPrintLine();
                        }
                        line = BufOut.ToString();
                    }
                    // Sending happens outside the lock, so writers can keep queuing bytes
                    // meanwhile.
                    switch (SendCommand(line, bNoLog))
                    {
                        case VirtResponds.OK or VirtResponds.OKFull:
                            lock (PrinterData)
                            {
                                // Cleared only if BufOut still holds the sent line, because Reset
                                // may have replaced it while the command ran.
                                if (BufOut.ToString() == line) BufOut.Clear();
                            }
                            break;
                        default:
                            break;
                    };
                    break;
                case VPBufferState.BufferFull:
                    SendCommand(CommandEmptyQ, true);
                    Thread.Sleep(1);
                    break;
            } while (State != VPBufferState.BufferFull &&
                     (State != VPBufferState.BufferNotFull || timeout.IsNotEnd)); //Abfrage muss reichen
    }

    private VirtResponds SendCommand(string cmd, bool NoLog = false)
    {
        // Reply codes other than the three known ones leave State unchanged.
        var res = (VirtResponds)Serdrv.ExecCmd(cmd, out _, NoLog:NoLog).Code;
        switch (res)
        {
            case VirtResponds.OK:
                State = VPBufferState.BufferNotFull;
                break;
            case VirtResponds.OKFull:
            case VirtResponds.NOK:
                State = VPBufferState.BufferFull;
                break;
            default:
                break;
        }
        return res;
    }

    private void MakeVPrintLine()
    {
        lock (PrinterData)
        {
            BufOut.Clear();
            BufOut.Append("P");
            var count = Math.Min(48, PrinterData.Count);
            // A byte counter is enough since count never exceeds 48.
            for (byte i = 0; i < count; i++) EncodeVPrintData(PrinterData.Dequeue());
            BufOut.Append("\r");
        }
    }

    private void EncodeVPrintData(byte c)
    {
        // Bytes 0 to 31 become two characters: 13 gives (char)(16 + 3) = 19 and (char)(24 + 1) =
        // 25.
        if (c <= 31)
        {
            BufOut.Append((char)(16 + (c >> 2)));
            BufOut.Append((char)(24 + (c & 3)));
            return;
        }

        BufOut.Append((char)c);
    }

    public void Init(string s)
    {
    }

    public void WriteByte(byte b)
    {
        lock (PrinterData)
        {
            PrinterData.Enqueue(b);
        }
    }

    public void WriteString(string s)
    {
        if (string.IsNullOrEmpty(s)) return;
        lock (PrinterData)
        {
            var arrayChar = s.ToCharArray();
            // Casting each char to byte keeps only its low 8 bits.
            foreach (var c in arrayChar)
                PrinterData.Enqueue((byte)c);
        }
    }

    public void ClearBuffer()
    {
        Reset();
    }

    void IPrinterPort.ResetAndWait(string cmd)
    {
        // Reset puts the reset command into BufOut, and the waits then give the queue time to
        // drain before and after the command string is queued.
        Reset();
        WaitUntilBufferEmpty();
        WriteString(cmd);
        WaitUntilBufferEmpty();
    }
}
