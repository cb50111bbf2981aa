/*
 * Beep commands whose text is built each time it is read. The static SilentBeep switch picks, for
 * every instance, between its normal and silent pattern, and the chosen enum value is sent as its
 * integer. Presets either keep the same pattern when silent or fall back to a very short tone.
 */
using Peldetix.Device.Driver.Lib.SerialDriver;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosBeep : mATOSCommand
    {
        public enum BeepTone
        {
            NoBeep = 0,
            VeryShort=1,
            VeryShort2x=1 + 4,
            Short=-2,
            Short_2x=50+1,
            Short_2xs=16+1,
            Long=-4,
        }

        /// <summary>
        /// Shared by all instances, so changing it alters the text of every beep command sent
        /// afterwards.
        /// </summary>
        public static bool SilentBeep { get; set; }

        private readonly BeepTone BeepPattern;
        private readonly BeepTone BeepPatternSilent;

        public mAtosBeep(string Caption, BeepTone beepPattern,BeepTone beepPatternSilent) : base(Caption)
        {
            BeepPattern = beepPattern;
            BeepPatternSilent = beepPatternSilent;
        }
        /// <summary>
        /// Uses the same pattern for both states, so SilentBeep has no effect on such an instance.
        /// </summary>
        public mAtosBeep(string Caption, BeepTone beepPattern) : this(Caption, beepPattern, beepPattern) { }
        /// <summary>
        /// With SilentBeep set, mAtosBeep_Long sends "MBeep,1"; otherwise it sends "MBeep,-4".
        /// </summary>
        public override string Cmd => $"MBeep,{(int)(SilentBeep ? BeepPatternSilent : BeepPattern)}";

        public static mAtosBeep mAtosBeep_Stop = new mAtosBeep("Stop", BeepTone.NoBeep,BeepTone.NoBeep);
        public static mAtosBeep mAtosBeep_VeryShort = new mAtosBeep("Very Short", BeepTone.VeryShort, BeepTone.VeryShort);
        public static mAtosBeep mAtosBeep_VeryShort2x = new mAtosBeep("Very Short2x", BeepTone.VeryShort2x, BeepTone.VeryShort2x);
        public static mAtosBeep mAtosBeep_Long = new mAtosBeep("Long",BeepTone.Long, BeepTone.VeryShort);
        public static mAtosBeep mAtosBeep_Short2x = new mAtosBeep("Short 2x", BeepTone.Short_2x, BeepTone.Short_2xs);
        public static mAtosBeep mAtosBeep_Short = new mAtosBeep("Short 1x", BeepTone.Short, BeepTone.VeryShort);
    }
}
