/*
 * Gives the I-Trip gain mode its own type; Verify builds it with the ITG command, and all
 * behaviour comes from TRGainMode.
 */
namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Create a Gainmode object that can be used for Address 0x35
    /// *******************************************************************
    /// I-Trip Mode
    /// </summary>
    public class TRGainModeI : TRGainMode
    {
        public TRGainModeI(string caption, string Rel, string cmd) : base(caption, Rel, cmd) { }
    }
}
