/*
 * Holds a transformer nameplate as lists of nominal primary and secondary voltages indexed by tap.
 * A tap changer state selects which tap applies to each side. The ratio of the selected primary
 * and secondary voltages is the nameplate voltage ratio. Any tap outside its list yields NaN, and
 * that NaN carries through to the ratio and the validity check.
 */
using Peldetix.Device.Driver.DrabeDex.DRM;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
    public class mAtosNameplate : mATOSCommand
    {
#pragma warning disable CS8618, CS9264 // Ein Non-Nullable-Feld muss beim Beenden des Konstruktors einen Wert ungleich NULL enthalten. Erwägen Sie die Deklaration als Nullable-fähig.
        public string NameplateID;
        /// <summary> Nominal voltage primary side [V] </summary>
        public double[] Unom_prim;

        /// <summary> Nominal voltage secondary side [V] </summary>
        public double[] Unom_sec;

        /// <summary>
        /// Starts with empty voltage lists, so every lookup returns NaN.
        /// </summary>
        public mAtosNameplate() { NameplateID = string.Empty; Unom_prim = Array.Empty<double>(); Unom_sec = Array.Empty<double>(); }

        /// <summary>
        /// Keeps the given arrays as references, without copying them.
        /// </summary>
        public mAtosNameplate(string nameplateId, double[] unom_prim, double[] unom_sec) : base(nameplateId)
        {
            NameplateID = nameplateId;
            Unom_prim = unom_prim;
            Unom_sec = unom_sec;
        }

        /// <summary>
        /// Each comma-separated entry has spaces and "V" removed and is parsed in the current
        /// culture. Entries that fail are dropped, so later taps move down: "230V,x,400V" gives
        /// [230, 400].
        /// </summary>
        public mAtosNameplate(string nameplateId, string Uprm, string Usec) : base("NamePlate")
        {
            NameplateID = nameplateId;
            Unom_prim = Parse(Uprm).ToArray();
            Unom_sec = Parse(Usec).ToArray();
        }
        public mAtosNameplate(string nameplateId, object[] Uprm, object[] Usec) : base("NamePlate")
        {
            NameplateID = nameplateId;
            Unom_prim = Parse(Uprm).ToArray();
            Unom_sec = Parse(Usec).ToArray();
        }

#pragma warning restore CS8618, CS9264 // Ein Non-Nullable-Feld muss beim Beenden des Konstruktors einen Wert ungleich NULL enthalten. Erwägen Sie die Deklaration als Nullable-fähig.
        /// <summary>
        /// Checks that the index is within 0 to Length − 1.
        /// </summary>
        public bool CheckIndex(int index, double[] lst)
        { return index >= 0 && index < lst.Length; }

        public double GetUnom(int idx, double[] lst)
        {
            if (CheckIndex(idx, lst))
                return lst[idx];
            else
                return double.NaN;
        }

        /// <summary>
        /// Double values are taken as they are. Anything else goes through its text, with spaces
        /// and "V" removed.
        /// </summary>
        private List<double> Parse(IEnumerable<object> Values)
        {
            List<double> lst = new();
            foreach (var tval in Values)
                if (tval is double v)
                    lst.Add(v);
                else if (double.TryParse(tval.ToString()?.Replace(" ", "").Replace("V", ""), out double d))
                    lst.Add(d);
            return lst;
        }

        private List<double> Parse(string Values)
        { return Parse(Values.Split(',')); }


        /// <summary>
        /// When the primary side is active, the primary voltage comes from TapActive. Otherwise the
        /// primary side is passive and uses TapPassive.
        /// </summary>
        public double UnomPrim_tc(mAtosTapChanger tc)
        {
            if (tc.ActiveTC == mAtosTapChanger.eActivTap.Prim)
            {
                if (CheckIndex(tc.TapActive, Unom_prim))
                    return Unom_prim[tc.TapActive];
            }
            else
            {
                if (CheckIndex(tc.TapPassive, Unom_prim))
                    return Unom_prim[tc.TapPassive];
            }
            return double.NaN;
        }

        /// <summary>
        /// Mirrors UnomPrim_tc: the secondary uses TapPassive when the primary is active, and
        /// TapActive otherwise.
        /// </summary>
        public double UnomSec_tc(mAtosTapChanger tc)
        {
            if (tc.ActiveTC == mAtosTapChanger.eActivTap.Prim)
            {
                if (CheckIndex(tc.TapPassive, Unom_sec))
                    return Unom_sec[tc.TapPassive];
            }
            else
            {
                if (CheckIndex(tc.TapActive, Unom_sec))
                    return Unom_sec[tc.TapActive];
            }
            return double.NaN;
        }

        /// <summary>
        /// A null tap changer is treated as primary active with taps 0 and 0. For example, a
        /// primary of [110000] and a secondary of [20000] give 5.5.
        /// </summary>
        public double VoltageRatio(mAtosTapChanger tc)
        {
            if (tc == null)
            { tc = new(mAtosTapChanger.eActivTap.Prim, 0, 0); }
            return UnomPrim_tc(tc) / UnomSec_tc(tc);
        }

        /// <summary>
        /// False exactly when the ratio is NaN, for instance when either tap is out of range.
        /// </summary>
        public bool isVRValid(mAtosTapChanger namePlate)
        { return !double.IsNaN(VoltageRatio(namePlate)); }

    }
}
