/*
 * Models a test-frequency command for the device. The frequency is held as an integer in
 * millihertz, optionally with a percentage deviation and low/high bounds. Constructors build a
 * caption from the frequency and hand it to the inherited Set(string). Cmd turns the current
 * frequency into the "tf" request. ExecResp treats two response codes as success and throws for
 * any other.
 */
using Peldetix.Device.Driver.Lib.SerialDriver;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.ExCept;
using System;
using System.Linq;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class TRFrequencyBase : mATOSCommand
    {
        public enum FreqTypes
        {
            Single,
            Pair
        }

        public int Freq_mHz { get; private set; }
        public int FreqLow_mHz { get; }
        public int FreqHigh_mHz { get; }
        public int FreqDev_proz { get; }
        public FreqTypes FreqType { get; }

        public TRFrequencyBase(int Freq_mHz, string Caption) : this(Freq_mHz, 0, FreqTypes.Single)
        {
            Set(Caption);
        }

        /// <summary>
        /// Strips "Hz", parses the rest with Convert.ToSingle in the current culture, and rounds to
        /// millihertz. For example "50.25Hz" gives 50250.5, which truncates to 50250. Null or empty
        /// text gives 0, and any parse error falls back to 50000 mHz. This path calls no other
        /// constructor, so FreqType keeps its default of Single.
        /// </summary>
        public TRFrequencyBase(string FreqHz)
        {
            try
            {
                if (string.IsNullOrEmpty(FreqHz))
                    Set(0);
                else
                {
                    var fhz = Convert.ToSingle(FreqHz.Replace("Hz", "").Trim());
                    Set((int)(fhz * 1000.0f + 0.5f));
                }
            }
            catch
            { Set(50000); }
        }

        public TRFrequencyBase(int Freq_mHz) : this(Freq_mHz, 0, FreqTypes.Single)
        {
        }

        public TRFrequencyBase(int Freq_mHz, int freqDev_proz) : this(Freq_mHz, freqDev_proz, FreqTypes.Pair)
        { }

        /// <summary>
        /// The caption shows whole hertz, for example 60000 mHz as "60Hz", or "60Hz ±10%" when the
        /// type is Pair with a deviation of 10. Single mode forces the deviation to 0. The low and
        /// high bounds start at 0.
        /// </summary>
        public TRFrequencyBase(int freq_mHz, int freqDev_proz, FreqTypes freqType) : base("", (string?)null)
        {
            FreqType = freqType;
            string fmt = "";
            FreqLow_mHz = FreqHigh_mHz = 0;
            switch (FreqType)
            {
                case FreqTypes.Single:
                    this.Freq_mHz = freq_mHz;
                    FreqDev_proz = 0;
                    fmt = "{0:F0}Hz";
                    break;
                case FreqTypes.Pair:
                    this.Freq_mHz = freq_mHz;
                    FreqDev_proz = freqDev_proz;
                    fmt = "{0:F0}Hz ±{1:F0}%";
                    break;
            }
            Set(string.Format(fmt, Freq_mHz * 0.001f, FreqDev_proz));
        }

        /// <summary>
        /// The bounds are assigned after the chained constructor has already built the caption, so
        /// they never appear in the text.
        /// </summary>
        public TRFrequencyBase(int Freq_mHz, int freqDev_proz, int freq_low, int freq_high) : this(Freq_mHz, freqDev_proz, FreqTypes.Pair)
        {
            FreqLow_mHz = freq_low;
            FreqHigh_mHz = freq_high;
        }

        /// <summary>
        /// Omits any deviation and bounds, unlike the text built in the constructor.
        /// </summary>
        public override string Caption => $"{Freq_mHz * 0.001f:F0} Hz";

        private void Set(int freq_mHz)
        {
            Freq_mHz = freq_mHz;
        }

        /// <summary>
        /// The integer millihertz value is sent unscaled, e.g. "tf,50000".
        /// </summary>
        public override string Cmd => $"tf,{Freq_mHz:F0}";

        /// <summary>
        /// OK and TR_varifreq return quietly. Any other code first goes through the base handling,
        /// and this method then throws ExcWrongParameter even if the base returned normally.
        /// </summary>
        public override void ExecResp(RYI_Responds rsp)
        {

            switch (rsp.Code)
            {
                case (int)RYI_Responds.eCode.OK: return;
                case (int)RYI_Responds.eCode.TR_varifreq: return;
            }
            base.ExecResp(rsp);

            throw new ExcWrongParameter();
        }

        /// <summary>
        /// Rounds hertz to the nearest millihertz, e.g. 49.9995 becomes 50000. Unlike the
        /// constructors, it does not rebuild the caption text.
        /// </summary>
        public void SetFreq(float f)
        { Freq_mHz = (int)(f * 1000 + 0.5); }

        public override string ToString()
        { return Caption; }
    }
}
