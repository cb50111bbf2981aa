/*
 * Runs the device's waveform test command and decodes the returned lines into a TRWaveForm.
 * ExecCommand gets the shared device control on first use, runs the command, and on a terminator
 * response calls Parse and logs the result. ExecResp turns a response code into an error message
 * for the device, or sends nothing for accepted codes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Peldetix.Device.Driver.Lib.Misc;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class TRTestUt : mATOSCommand, ICaption
    {
        /// <summary>
        /// Shared by every instance; the constructor takes its caption and command from it.
        /// </summary>
        public static readonly ParaTest PT_Unxtime = new("Unx(t)", "tw,259", "Waveform 50Hz");
        
        private readonly ParaTest test;

        public TRTestUt() : base(PT_Unxtime.Caption, PT_Unxtime.Cmd)
        {
            this.test = PT_Unxtime;
        }

        /// <summary>
        /// N and X are filled together, one value each per decoded line, so they always have the
        /// same length.
        /// </summary>
        public class TRWaveForm
        {
            public double SamplingTime;
            public double BaseFreq;
            public double[] N;
            public double[] X;
            public Dictionary<string, string> Parameters;
        }
        /// <summary>
        /// Returns null when any step throws. Examples are a header field without '=', a repeated
        /// key, or no header line at all, because splitting an empty string gives one field with no
        /// value.
        /// </summary>
        private TRWaveForm Parse(string []para)
        {
            try
            {
                TRWaveForm wf = new();
                List <double>  N = new(); // waveform data points 
                List<double> X = new(); // waveform data points 
                string FirstLine = string.Empty;
                foreach (string s in para)
                {
                    string []p= s.ToString().Split(';');
                    // The last line whose first field starts with Wave becomes the header, and its
                    // ';'-separated key=value fields become Parameters.
                    if (p[0].StartsWith("Wave"))
                    {
                        FirstLine = s;
                    }
                    if(p[0]=="t")
                    {
                        continue; // t
                    }
                    // Only lines with no ';' and exactly eight characters carry a sample. Four
                    // characters form N and four form X, each character giving 6 bits, with the
                    // first character highest.
                    if (p.Length==1 && s.Length==8){
                        // decoding packed 6-bit data
                        int va = ((s[0] & 63))<<18 | ((s[1] & 63))<<12 | ((s[2] & 63))<<6 | ((s[3] & 63));
                        int vf = ((s[4] & 63))<<18 | ((s[5] & 63))<<12 | ((s[6] & 63))<<6 | ((s[7] & 63));

                        // Shifting the 24-bit value up by 8 and arithmetically back down copies
                        // bit 23 into the top bits, so 0x800000 becomes -8388608 while 0x7FFFFF
                        // stays 8388607.
                        va = va << 8 >> 8; // sign ext
                        vf = vf << 8 >> 8; // sign ext

                        N.Add(va);
                        X.Add(vf);
                    }
                }
                wf.N = N.ToArray();
                wf.X = X.ToArray();
                wf.Parameters = new Dictionary<string, string>();
                foreach(var p in FirstLine.Split(';')) {
                    var l = p.Split('=');
                    wf.Parameters.Add(l[0], l[1]);
                }
                // These defaults stay unless the header has tsmpl or freqSel; a value that does
                // not parse leaves the field at 0.
                wf.BaseFreq = 50;
                wf.SamplingTime = 12e-6;

                if (wf.Parameters.ContainsKey("tsmpl"))
                {
                    double.TryParse(wf.Parameters["tsmpl"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out wf.SamplingTime);
                }
                if (wf.Parameters.ContainsKey("freqSel"))
                {
                    double.TryParse(wf.Parameters["freqSel"], NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out wf.BaseFreq);
                }

                return wf;
            }
            catch
            {
                return null;
            }
        }

        public RYI_Responds ExecCommand()
        {
            if (Dev == null)
            {
                Dev = DeviceControlDev.GetInstance();
            }

            var rsp =  Dev._Drv.ExecCmdPara(Cmd, out var para, 10000);
            if(rsp.IfTerminator())
            {
                TRWaveForm wf = Parse(para);
                // The waveform is logged only when the test has a result message, and it is null
                // if parsing failed.
                if(!string.IsNullOrEmpty(test.ResultMessage))
                {
                    Dev.SendInfo(MAtosMessage.LogResultMessageLast, new object[] { test, wf });
                }
            }
            return rsp;
        }

        public override void ExecResp(RYI_Responds rsp)
        {
            switch (rsp.Code)
            {
                case RYI_Codes.TERMINATOR_RspOutOfRange:
                    {
                        Dev.SendInfo(Lib.DeviceControl.DCMessage.ErrRange, Caption, " value out of Range");
                        break;
                    }
                case RYI_Codes.TERMINATOR_RspForbidden:
                    {
                        Dev.SendInfo(Lib.DeviceControl.DCMessage.ErrLogic, Caption);
                        break;
                    }
                // Accepted codes send no message; any other unlisted code reports the command and
                // the response name.
                case RYI_Codes.TERMINATOR_Ok:
                case RYI_Codes.TERMINATOR_L0k_xFormNoLoad:
                    break;
                default:
                    Dev.SendInfo(Lib.DeviceControl.DCMessage.ErrRespNotOk, this.Cmd, rsp.Name);
                    break;
            }
        }
    }
}
