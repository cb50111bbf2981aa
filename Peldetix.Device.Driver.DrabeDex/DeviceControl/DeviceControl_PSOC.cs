/*
 * Sends a reset string to the WR or TR controller over an already configured SerialPort.
 * PSOCReset_CPU reopens the port at 38400 baud, writes the string as UTF-8 bytes and waits 500 ms.
 * It then closes the port and reopens it with the saved baud rate and parity.
 */
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public static class DeviceControl_PSOC
    {
        public enum ATOSCPUs
        {
            WR = 0,
            TR = 1
        }

        private const string Cmd_ResetRX_WR = "\rResetRXController80072\r";
        private const string Cmd_ResetRX_TR = "\rResetRXController80073\r";

        public static void PSOCReset_CPU(ATOSCPUs cpu, SerialPort serport)
        {
            int    baud   = serport.BaudRate;
            Parity parity = serport.Parity;

            serport.Close();
            serport.BaudRate = 38400;
            serport.Open();
            byte[] data = Encoding.UTF8.GetBytes(cpu == ATOSCPUs.WR ? Cmd_ResetRX_WR : Cmd_ResetRX_TR);
            serport.Write(data, 0, data.Length);
            Thread.Sleep(500);
            serport.Close();

            serport.BaudRate = baud;
            serport.Parity   = parity;
            serport.Open();

        }
    }
}
