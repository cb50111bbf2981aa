/*
 * Type for the Normal gain mode; Verify builds it with the RLM command, and all behaviour is
 * inherited.
 */
namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Normal Mode
    /// </summary>
    public class TRGainModeN : TRGainMode
    {
        public TRGainModeN(string caption, string Rel, string cmd) : base(caption, Rel, cmd) { }
    }
}
