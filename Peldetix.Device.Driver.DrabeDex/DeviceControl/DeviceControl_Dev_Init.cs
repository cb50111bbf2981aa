/*
 * Detects and identifies a device on a serial port at 500000 baud with even parity. The
 * constructor opens the named port and sends the wgid command. It then calls GetmAtosSysInfo0 up
 * to three times to fill Device, picks mATOS or mAtosUnkn for mAtosDevice, sends the
 * acquisition-off command and closes the port. CheckDevice wraps that constructor as a yes/no
 * probe. AutoFindDevice instead writes wgid to every matching port at once and looks for a reply
 * containing mATOS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.Devices;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
    public class DeviceControl_Dev_Init
    {
        #region Data
        /// <summary>
        /// Driver built by the constructor on the named port; the constructor leaves that port
        /// closed on both the normal and the exception path.
        /// </summary>
        public RYI_SerialDriver    Drv;

        #endregion Data

        /// <summary>
        /// Filled by GetmAtosSysInfo0 with the type, serial, version and firmware data read from
        /// the device.
        /// </summary>
        public DeviceParameter Device = new DeviceParameter();
        /// <summary>
        /// Set to mATOS only when the reply identified one, otherwise to mAtosUnkn, including after
        /// any exception in the constructor.
        /// </summary>
        public IDevice         mAtosDevice;

        public DeviceControl_Dev_Init(string PortName)
        {
            ISerialPort2 p3 = new SerialPortAsync(PortName);

            Drv = new RYI_SerialDriver(p3, 100);

            // InitSerialPort is applied before Open, so the port opens with the fixed baud rate
            // and parity.
            InitSerialPort(p3);
            try
            {
                p3.Open();
                if (p3.IsOpen)
                {
                    // If the first wgid gets no terminated reply it is sent once more; the result
                    // of the second try is not checked.
                    if (!Drv.ExecCmd("wgid").IfTerminator())
                    {
                        Drv.ExecCmd("wgid"); // 2nd try
                    }

                    // Reads the system info at most three times and stops early once a present
                    // type is recognised; a reply on the second call leaves count at 1 and ends
                    // the loop.
                    int count = 3;
                    do
                    {
                        GetmAtosSysInfo0(Drv, Device);
                        count--;
                    } while ((count > 0) && !Device.Equip.mAtosType.isPresent);
                }

                // Also reached when IsOpen was false, so the choice then rests on Device as it was
                // constructed.
                mAtosDevice = Device.Equip.mAtosType.ismAtos
                                  ? new mATOS()
                                  : new mAtosUnkn(canOpenSerialPort: true);

                Drv.ExecCmd(Devices.WRDRM.DRM_StartAccquistion.Off.Cmd);
                Drv.SerPort.Close();
            }
            catch (Exception )
            {
                // Any failure yields an unknown device; canOpenSerialPort records whether the port
                // was still open when the exception was caught.
                mAtosDevice = new mAtosUnkn(canOpenSerialPort: Drv.SerPort.IsOpen);
                if (Drv.SerPort.IsOpen)
                {
                    Drv.SerPort.Close();
                }
            }
        }

        /// <summary>
        /// Runs the full constructor probe on one port; any exception, including one thrown by the
        /// constructor, gives false.
        /// </summary>
        public static bool CheckDevice(string com)
        {
            try
            {
                DeviceControl_Dev_Init x      = new DeviceControl_Dev_Init(com);
                return x.Device.Equip.mAtosType.ismAtos;
            }
            catch
            {
                return false;
            }
        }

        public static string AutoFindDevice()
        {
            Dictionary<string, ISerialPort2> compOpen = new Dictionary<string, ISerialPort2>();
            // Only names starting with COM or /dev/ttyLP are probed, each with the same 500000
            // baud, even parity settings that InitSerialPort uses.
            foreach (string com in System.IO.Ports.SerialPort.GetPortNames().Where(x => x.StartsWith("COM") || x.StartsWith("/dev/ttyLP")))
            {
                ISerialPort2 p3 = null;
                try
                {
                    // FireAndForget:
                    p3 = new SerialPortAsync(com);
                    p3.Settings(500000, System.IO.Ports.Parity.Even);
                    p3.Open();
                    // Nothing is read here, so every port is queried before any answer is
                    // collected.
                    p3.Write("wgid\r");
                    compOpen[com] = p3;
                }
                catch
                {
                    // A port that fails to open or write is closed if it was created and is left
                    // out of compOpen; errors from Close are ignored.
                    try
                    {
                        p3?.Close();
                    }
                    catch
                    {
                    }
                }
            }

            // One shared 200 ms wait gives every queried device time to answer before the buffers
            // are read.
            Thread.Sleep(200);
            string bestCom = string.Empty;
            foreach (KeyValuePair<string, ISerialPort2> r3 in compOpen)
            {
                try
                {
                    // The first port in dictionary enumeration order whose buffered text contains
                    // mATOS wins; ReadExisting consumes that text, and a read error just skips the
                    // port.
                    if ((r3.Value.SerPort.BytesToRead > 0) && ((r3.Value.ReadExisting()).Contains("mATOS")))
                    {
                        bestCom = r3.Key;
                        break;
                    }
                }
                catch
                {
                }
            }

            // try to close all opened serial ports.
            foreach (KeyValuePair<string, ISerialPort2> r3 in compOpen)
            {
                try
                {
                    r3.Value.Close();
                }
                catch
                {
                }
            }

            // Empty string when no port answered with mATOS.
            return bestCom;
        }

        public static void ReSyncmessageCounter(RYI_SerialDriver _Drv, int Repeat)
        {
        }

        /// <summary>
        /// Clears input, sends wgid twice and parses only the second reply, which must start with
        /// gid and have at least seven comma-separated fields. In that reply, field 1 must contain
        /// mATOS; field 5 is the type code, 2 the RAN, 3 the version, 4 the serial and 6 the option
        /// value. The wgv and tgv queries follow whenever that reply was terminated, even if it was
        /// not an mATOS.
        /// </summary>
        public static void GetmAtosSysInfo0(RYI_SerialDriver _Drv, DeviceParameter Device)
        {
            _Drv.SerPort.DiscardInBuffer();
            string answer;
            _Drv.ExecCmd("wgid",out answer, blindRcv:false, critical:false); // eat all chars not yet sent to us.
            if (_Drv.ExecCmd("wgid", out answer, blindRcv: false, critical: false).IfTerminator())
            {
                if (answer.StartsWith("gid"))
                {
                    string[] sa = answer.Split(',');
                    if (sa.Length >= 7)
                    {
                        if (sa[1].Contains("mATOS"))
                        {
                            int iType;
                            ParameterHandling.GetValue(sa[5], out iType);
                            // Type code 0 is treated as 1, so a reply with 0 in field 5 looks up
                            // type 1.
                            if (iType == 0)
                            {
                                iType = 1;
                            }
                            Device.Equip.mAtosType = MAtosTypes.FindType(iType);
                            switch (Device.Equip.mAtosType.Code)
                            {
                                case MAtosTypes.AtosTypes.mAtos:
                                    Device.Equip.RAN = sa[2];
                                    try
                                    {
                                        Device.Equip.SN = "";
                                        // A numeric serial fills iSN and SN takes the formatted
                                        // StrSN; text that Convert.ToInt32 cannot parse, or that
                                        // overflows int, throws and SN keeps the raw field
                                        // instead.
                                        Device.Equip.iSN = Convert.ToInt32(sa[4]);
                                        Device.Equip.SN  = Device.Equip.StrSN;
                                    }
                                    catch
                                    {
                                        Device.Equip.SN = sa[4];
                                    }

                                    Device.Equip.Name = "mAtos";

                                    ParameterHandling.GetValue(sa[3],out Version version);
                                    Device.Equip.Vers = version;
                                    ParameterHandling.GetValue(sa[6], out int iP);
                                    Device.Options.ConvertToInteger = iP;

                                    break;
                                default:
                                    // Any type other than mAtos is set to unknown, so the
                                    // constructor then builds mAtosUnkn.
                                    Device.Equip.mAtosType =  MAtosTypes.unkn;
                                    break;
                            }
                        }
                    }
                }

                // Try to get FW MAIN
                if (_Drv.ExecCmd("wgv", out answer, 0, blindRcv: false, critical: false).IfTerminator())
                {
                    string[] sa = answer.Split(',');
                    // At least five fields are needed because indices 1 to 4 are read.
                    if (sa.Length > 4)
                    {
                        ParameterHandling.GetValue(sa[1], out Device.FWMain.Name);
                        ParameterHandling.GetValue(sa[2], out Device.FWMain.RAN);
                        ParameterHandling.GetValue(sa[3], out Version a3);
                        Device.FWMain.Vers = a3;
                        ParameterHandling.GetValue(sa[4], out Device.FWMain.iSN);
                    }
                }

                // Try to get FW STAGE
                if (_Drv.ExecCmd("tgv", out answer, 200, blindRcv: false, critical: false).IfTerminator())
                {
                    // Same field layout as the wgv reply, stored in FWTR instead of FWMain.
                    string[] sa = answer.Split(',');
                    if (sa.Length > 4)
                    {
                        ParameterHandling.GetValue(sa[1], out Device.FWTR.Name);
                        ParameterHandling.GetValue(sa[2], out Device.FWTR.RAN);
                        ParameterHandling.GetValue(sa[3], out Version a3);
                        Device.FWTR.Vers = a3;
                        ParameterHandling.GetValue(sa[4], out Device.FWTR.iSN);
                    }
                }
            }
        }

        /// <summary>
        /// Applies the fixed 500000 baud and even parity settings and attaches a PinChanged handler
        /// that does nothing.
        /// </summary>
        public static void InitSerialPort(ISerialPort2 ser)
        {
            ser.Settings(500000, System.IO.Ports.Parity.Even);
            void Hdl(object a, System.IO.Ports.SerialPinChangedEventArgs args) { }
            // Removing before adding keeps at most one copy of this handler attached when the
            // method runs again on the same port.
            ser.SerPort.PinChanged -= Hdl;
            ser.SerPort.PinChanged += Hdl;
        }
    }
}
