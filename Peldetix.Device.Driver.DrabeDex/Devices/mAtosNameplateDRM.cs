/*
 * Extends a nameplate with a factor that converts voltage ratio into tap ratio. It computes that
 * ratio either for single taps or for the mean of two taps during a transition. Any missing tap
 * voltage makes the result NaN.
 */
using Peldetix.Device.Driver.DrabeDex.DRM;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosNameplateDRM : mAtosNameplate
    {
        /// <summary>
        /// VoltageRatio to TapRatio
        /// </summary>
        public double Factor_VR2TR;

        /// <summary>
        /// Copies the nameplate's ID and shares its voltage arrays without copying them.
        /// </summary>
        public mAtosNameplateDRM(double factor_vr2tr, mAtosNameplate nameplate) : base(nameplate.NameplateID, nameplate.Unom_prim, nameplate.Unom_sec)
        {
            Factor_VR2TR = factor_vr2tr;
        }

        /// <summary>
        /// For example, primary 110 and secondary 20 with a factor of 1 give 5.5.
        /// </summary>
        public double GetTR(int PTap, int STap)
        {
            double pr = GetUnom(PTap, Unom_prim);
            double sr = GetUnom(STap, Unom_sec);
            return pr / sr * Factor_VR2TR;
        }

        /// <summary>
        /// Averages the "from" and "to" voltages on each side before dividing. A single
        /// out-of-range tap on either side makes the result NaN.
        /// </summary>
        public double GetTR(int PTapFrom, int PTapTo, int STapFrom, int STapTo)
        {
            double pr = (GetUnom(PTapFrom, Unom_prim) + GetUnom(PTapTo, Unom_prim)) * 0.5;
            double sr = (GetUnom(STapFrom, Unom_sec) + GetUnom(STapTo, Unom_sec)) * 0.5;
            return pr / sr * Factor_VR2TR;
        }

        public double GetTR(DRM_TCTransition prim, int STap)
        {
            double pr = (GetUnom(prim.TapFrom, Unom_prim) + GetUnom(prim.TapTo, Unom_prim)) * 0.5;
            double sr = GetUnom(STap, Unom_sec);
            return pr / sr * Factor_VR2TR;
        }
    }
}
