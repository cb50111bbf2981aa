/*
 * Describes a step as data: its text, its first character, which button control to show when the
 * step starts and when moving on, and whether it is the last phase. Either a single character or a
 * string can be given. Three presets, A, B and C, show Cont at start and nothing at next.
 */
using Peldetix.Device.Driver.DrabeDex.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosGoStep : mATOSCommand
    {
        /// <summary>
        /// Step keeps the full text and cStep only its first character, so two steps that begin
        /// with the same character share cStep.
        /// </summary>
        public readonly string Step;
        public readonly char cStep;
        public readonly bool LastPh;
        public readonly NewSettingsButtonEventArgs.Buttoncontrol ShowButtonAtStart;
        public readonly NewSettingsButtonEventArgs.Buttoncontrol ShowButtonAtNext;

        public mAtosGoStep(char ph,
            NewSettingsButtonEventArgs.Buttoncontrol showcont = NewSettingsButtonEventArgs.Buttoncontrol.None,
            NewSettingsButtonEventArgs.Buttoncontrol shownext = NewSettingsButtonEventArgs.Buttoncontrol.None,
            bool lastph = false)
        {
            Step = ph.ToString();
            cStep = ph;
            ShowButtonAtStart = showcont;
            ShowButtonAtNext = shownext;
            LastPh = lastph;
        }

        public mAtosGoStep(string ph, 
            NewSettingsButtonEventArgs.Buttoncontrol showcont= NewSettingsButtonEventArgs.Buttoncontrol.None,
            NewSettingsButtonEventArgs.Buttoncontrol shownext = NewSettingsButtonEventArgs.Buttoncontrol.None,
            bool lastph = false)
        {
            Step = ph;
            // An empty string throws IndexOutOfRangeException here, and null throws
            // NullReferenceException.
            cStep = ph[0];
            ShowButtonAtStart = showcont;
            ShowButtonAtNext = shownext;
            LastPh = lastph;
        }

        public override string ToString()
        {
            // Returns the step text, so a list or display showing the object shows, for example,
            // "A".
            return Step;
        }

        public static mAtosGoStep Step_A = new mAtosGoStep(ph: 'A', showcont: NewSettingsButtonEventArgs.Buttoncontrol.Cont, shownext: NewSettingsButtonEventArgs.Buttoncontrol.None, lastph: false);
        public static mAtosGoStep Step_B = new mAtosGoStep(ph: 'B', showcont: NewSettingsButtonEventArgs.Buttoncontrol.Cont, shownext: NewSettingsButtonEventArgs.Buttoncontrol.None, lastph: false);
        public static mAtosGoStep Step_C = new mAtosGoStep(ph: 'C', showcont: NewSettingsButtonEventArgs.Buttoncontrol.Cont, shownext: NewSettingsButtonEventArgs.Buttoncontrol.None, lastph: false);

    }
}
