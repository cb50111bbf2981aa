/*
 * Reads and writes 16-byte device memory blocks through the TRdBulk and TWrBulk text commands.
 * Each byte travels as two characters, high nibble first, with each nibble ORed with 0x40, so one
 * block is 32 characters. On the device handler thread a command runs directly through the driver.
 * From any other thread it is queued on the sync command channel, and the caller blocks for up to
 * two seconds. df turns the last comma-separated field of a read answer back into bytes.
 */
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace Peldetix.Device.Driver.DrabeDex.Devices;

class mAtosBulk
{

    /// <summary>
    /// Compares thread names. When the caller is the recorded handler thread, the bulk methods
    /// execute the command in place instead of queuing it.
    /// </summary>
    public static bool isDeviceHanderThread(DeviceControlDev dc)
    {
        return dc.ThreadName == Thread.CurrentThread.Name;
    }

    public static bool ReadBulk(DeviceControlDev dc, int block, out byte[] BulkData)
    {
        string cmd = string.Format(CultureInfo.InvariantCulture, "TRdBulk {0}", block);
        if( isDeviceHanderThread(dc))
        {

            BulkData = null;
            if (dc._Drv.ExecCmd(cmd, out string anw).IsNotOk())
            {
                return false;
            }
            return df(out BulkData, anw.Split(',').Last());
        }
        else
        {

            var wait = new AutoResetEvent(false);
            SyncCommand.SyncAnswer  resp = null;
            dc.SyncCommand.NewSyncCmd(cmd, answ =>
            {
                resp = answ;
                wait.Set();
            });
            // resp is assigned before the event is set, so it is filled once the wait succeeds. On
            // a timeout BulkData is null and the result is false.
            if (wait.WaitOne(2000))
            {
                return df(out BulkData, resp.Answer.Split(',').Last());
            }
            BulkData = null;
            return false;
        }

    }

    

    internal static bool WriteBulk(DeviceControlDev dc, int block, byte[] BulkData)
    {
        // Any length other than exactly 16 is rejected before a command is sent.
        if( BulkData.Length != 16) { return false; }
        
        var wait = new AutoResetEvent(false);
        var sb = new System.Text.StringBuilder();
        foreach (var c in BulkData) {
            // Example: byte 0xA5 becomes 0xA|0x40 = 'J' followed by 0x5|0x40 = 'E'.
            sb.Append( (char)((c>>4) | 0x40));
            sb.Append((char)((c & 0x0f) | 0x40));
        }
        wait.Reset();
        string cmd = string.Format(CultureInfo.InvariantCulture, "TWrBulk {0},{1}", block, sb.ToString());
        if (isDeviceHanderThread(dc))
        {

           return dc._Drv.ExecCmd(cmd, out var anw).IfOk();
        }
        else
        {
            dc.SyncCommand.NewSyncCmd(cmd, answ =>
            {
                wait.Set();
            });
            // From another thread, success means only that an answer arrived within two seconds.
            // The answer text is not examined.
            if (wait.WaitOne(2000))
            {
                return true;
            }
        }
        return false;
    }

    internal static bool df(out byte[] Outdata, string Indata)
    {
        // Needs exactly 32 characters. Each character must have only 0x40 set above its low
        // nibble, which means it lies in '@'..'O'. Any other character fails the whole block and
        // leaves Outdata null.
        if (Indata.Length != 32)
        {
            Outdata = null;
            return false;
        }
        Outdata = new byte[16];
        for (int i = 0; i < 16; i++)
        {
            char b1 = Indata[i * 2];
            char b2 = Indata[(i * 2) + 1];
            if ((b1 & 0xFFF0) != 0x40 || (b2 & 0xFFF0) != 0x40)
            {
                Outdata = null;
                return false;
            }
            // The 0x40 bit of b1 shifts to 0x400 and the byte cast drops it. For example, 'J','E'
            // gives 0x4A0|0x5 = 0x4A5, which becomes 0xA5.
            Outdata[i] = (byte)(b1 << 4 | (b2 & 0xF));
        }
        return true;
    }

}
