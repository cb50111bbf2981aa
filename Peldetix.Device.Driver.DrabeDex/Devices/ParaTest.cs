namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// A TR test the instrument runs by itself: Cmd starts it (answer 1 = started, 2 = ended
    /// without a test, or result lines), ResultMessage heads the logged result lines, GainN and
    /// GainX (when set) are sent before the test. "tp -1" ends the test preparation mode.
    /// </summary>
    public class ParaTest
    {
        public string Caption { get; }
        public string Cmd { get; }
        public string ResultMessage { get; }
        public TRGainModeN GainN { get; init; }
        public TRGainModeX GainX { get; init; }

        public ParaTest(string caption, string cmd, string resultMessage)
        {
            Caption = caption;
            Cmd = cmd;
            ResultMessage = resultMessage;
        }

        /// <summary>
        /// Test preparation modes of the TR board ("tp n"): 1 checks the calibration, 2 the zero
        /// (null) of the channels.
        /// </summary>
        public static readonly ParaTest PT_CalCheckFast = new("Cal Check", "tp 1", "Calibration check");
        public static readonly ParaTest PT_NullCheck = new("Null Check", "tp 2", "Null check");

        public override string ToString() => Caption;
    }
}
