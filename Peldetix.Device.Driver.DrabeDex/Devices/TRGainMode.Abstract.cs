/*
 * Defines gain modes as mATOSCommand subclasses that differ only in the three strings they are
 * built with: a caption, a release text and a command suffix. Caption joins the first two, and Cmd
 * puts "IAU36_" before the suffix. Verify maps the texts Normal, I-Trip and Extrem, in any letter
 * case, to the matching subclass.
 */
using Peldetix.Device.Driver.Lib;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using static Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    /// <summary>
    /// Coordination of the DrabeDex
    /// *******************************************************************
    /// </summary>
    public abstract class TRGainMode : mATOSCommand
    {
        readonly string Rel;
        readonly string cmd;
        readonly string cap;

        /// <summary>
        /// TRGainmode Constructor
        /// </summary>
        /// <param name="caption">Caption of the gain mode</param>
        /// <param name="Rel">Max half time</param>
        /// <param name="cmd">command</param>
        protected TRGainMode(string caption, string Rel, string cmd) : base()    
        {
            // P1 and P0 are set so that P1 * PMin + P0 always equals 100.
            P1 = (100 - 16000) / (PMin - 1);
            P0 = 100 - (P1 * PMin);

            cap = caption;
            this.Rel = Rel;
            this.cmd = cmd; 
        }

        /// <summary>
        /// Instance Caption
        /// </summary>
        public override string Caption => $"{cap} - {Rel}";

        /// <summary>
        /// Command to execute
        /// </summary>
        public override string Cmd => "IAU36_" + cmd;

       
        /// <summary>
        /// Verify if the given object is a Gain Mode.
        /// If not null is returned
        /// </summary>
        /// <param name="obj">Input Object</param>
        /// <returns>NULL or Gainmode Type</returns>
        public static TRGainMode? Verify(object obj)
        {
            if (obj is TRGainMode)
                return (TRGainMode)obj;
            // Matching is exact after upper-casing, so surrounding spaces or any other spelling
            // return null.
            string chk = obj.ToString().ToUpper();
            if (chk == "NORMAL")
                return new TRGainModeN("Normal", "REL2-5" , "RLM");
            if (chk == "I-TRIP")
                return new TRGainModeI("I-Trip", "REL0-1", "ITG");
            if (chk == "EXTREM")
                return new TRGainModeX("Extrem", "REL2-5", "XTG");
            return null;
        }
    }
}
