/*
 * Gives the Extrem gain mode its own type; Verify builds it with the XTG command, and all
 * behaviour comes from TRGainMode.
 */
namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Create a Gainmode object that can be used for Address 0x35
    /// *******************************************************************
    /// Extrem Mode
    /// </summary>
    public class TRGainModeX : TRGainMode
    {
        public TRGainModeX(string caption, string Rel, string cmd) : base(caption, Rel, cmd) { }
    }
}
