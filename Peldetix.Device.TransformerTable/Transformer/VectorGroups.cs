/*
 * Represents a transformer vector group as a phase shift in 30° steps, using a fixed set of shared
 * instances: V0 to V11, plus Ukn with the number -1. All are built through private constructors.
 * Get_deg converts an angle within 2° of a multiple of 30, Get_KZ_Rest gives the nearest group
 * plus the remainder, and Get converts an integer or a string. KZ_in_deg and KZ_in_rad convert a
 * group back to an angle. Equality and hashing use only the number, and Validate and isMemberOf
 * check a group against the static arrays of allowed groups.
 */
using System;

namespace Peldetix.Device.TransformerTable.Transformer
{
    public class VectorGroups
    {
        /// <summary>
        /// Ukn carries -1, which Get(int) returns for any negative input and which isUnk tests for.
        /// </summary>
        public static VectorGroups Ukn = new VectorGroups(-1, "?");

        public static VectorGroups V0 = new VectorGroups(0);
        public static VectorGroups V1 = new VectorGroups(1);

        public static VectorGroups V2 = new VectorGroups(2);
        public static VectorGroups V3 = new VectorGroups(3);

        public static VectorGroups V4 = new VectorGroups(4);
        public static VectorGroups V5 = new VectorGroups(5);

        public static VectorGroups V6 = new VectorGroups(6);
        public static VectorGroups V7 = new VectorGroups(7);

        public static VectorGroups V8 = new VectorGroups(8);
        public static VectorGroups V9 = new VectorGroups(9);

        public static VectorGroups V10 = new VectorGroups(10);
        public static VectorGroups V11 = new VectorGroups(11);


        /// <summary>
        /// These arrays must stay below V0 to V11, because static initialisers run in textual order
        /// and an earlier array would capture nulls. Arrays that start with Ukn make Validate fall
        /// back to Ukn; the others fall back to their first group.
        /// </summary>
        public static VectorGroups[] VG_Q0_2_4_6_8_A_ = { Ukn, V0, V2, V4, V6, V8, V10 };
        public static VectorGroups[] VG__0_2_4_6_8_A_ = { V0, V2, V4, V6, V8, V10 };

        public static VectorGroups[] VG_Q_1_3_5_7_9_B = { Ukn, V1, V3, V5, V7, V9, V11 };
        public static VectorGroups[] VG___1_3_5_7_9_B = { V1, V3, V5, V7, V9, V11 };

        public static VectorGroups[] VG_Q0123456789AB = { Ukn, V0, V1, V2, V3, V4, V5, V6, V7, V8, V9, V10, V11 };
        public static VectorGroups[] VG__0123456789AB = { V0, V1, V2, V3, V4, V5, V6, V7, V8, V9, V10, V11 };

        public static VectorGroups[] VG__3P__________ = { V0 };

        public static VectorGroups[] VG_Q_1___5_7___B = { Ukn, V1, V5, V7, V11 };
        public static VectorGroups[] VG___1___5_7___B = { V1, V5, V7, V11 };

        public static VectorGroups[] VG__01_________B = { V0, V1, V11 };
        public static VectorGroups[] VG_Q0_____6_____ = { Ukn, V0, V6 };
        public static VectorGroups[] VG__0_____6_____ = { V0, V6 };
        public static VectorGroups[] VG__0___________ = { V0 };
        public static VectorGroups[] VG_Q____________ = { Ukn };

        public int i { get; }

        public string Bez { get; }

        private VectorGroups(int _i, string B)
        {
            i = _i;
            Bez = B;
        }

        private VectorGroups(int _i)
        {
            i = _i;
            Bez = _i.ToString();
        }

        /// <summary>
        /// Vector group using angle
        /// </summary>
        /// <param name="angle_deg"></param>
        /// <returns></returns>
        public static VectorGroups Get_deg(double angle_deg)
        {
            // Shifts angles below -2° by one turn, so -30° becomes 330° and maps to group 11.
            // Angles from -2° to 0° need no shift because group 0 already accepts them. Angles
            // above 362° are never reduced and give Ukn, for example 390°.
            if (angle_deg < -2) angle_deg += 360; // fix for some devices, who giving you angle offset

            // Accepts ±2° around each multiple of 30. For example, 58° gives group 2 and 45° gives
            // Ukn. Angles from 358° to 362° wrap around, so 359° gives group 0.
            for (int i = 0; i <= 12; ++i)
            {
                double k2 = angle_deg - (30 * i);
                if ((-2 <= k2) && (k2 <= 2))
                    return Get(i);
            }
            return Ukn;
        }

        /// <summary>
        /// Zerlegt den Winkel in Vektorgruppe und Winkelabweichung
        /// </summary>
        /// <param name="angle_deg"></param>
        /// <returns></returns>
        public static (int i, double deg) Get_KZ_Rest(double angle_deg)
        {
            // Only one turn is added, so input below -360° still yields a negative group. Example:
            // -40° becomes 320°, and 320 / 30 ≈ 10.67 rounds to 11 with a remainder of -10°.
            // Math.Round rounds halves to even, so 45° gives group 2 with -15° while 15° gives
            // group 0 with 15°. 350° rounds to 12, which the modulo turns into 0 with a remainder
            // of -10°.
            if (angle_deg < 0) angle_deg += 360; // kz immer positiv

            var ki = Math.Round(angle_deg / 30, 0);
            return ((int)ki % 12, Math.Round(angle_deg - (ki * 30), 8));
        }


        /// <summary>
        /// Reduces any non-negative number modulo 12, so Get(14) is V2 and Get(12) is V0; every
        /// negative number gives Ukn.
        /// </summary>
        public static VectorGroups Get(int N)
        {
            if (N < 0)
                return Ukn;
            return VG__0123456789AB[N % 12];
        }

        /// <summary>
        /// Text that Convert.ToInt32 cannot parse, or that overflows int, ends in the catch and
        /// gives Ukn. "-5" parses but is negative, so it also gives Ukn. A null string converts to
        /// 0 and gives V0.
        /// </summary>
        public static VectorGroups Get(string N)
        {
            try
            {
                if (N == "?") return Ukn;
                return Get(Convert.ToInt32(N));
            }
            catch { return Ukn; }
        }

        /// <summary>
        /// Both conversions use the raw number, so Ukn gives -30° and -π/6.
        /// </summary>
        public double KZ_in_rad { get { return (i * Math.PI * 30) / 180; } }

        public double KZ_in_deg { get { return i * 30; } }


        /// <summary>
        /// Ukn is returned unchanged; other groups wrap through Get, so V11.IncBy(3) is V2.
        /// </summary>
        public VectorGroups IncBy(uint inc)
        {
            if (isUnk) return this;
            return Get(i + (int)inc);
        }

        /// <summary>
        /// Two nulls compare equal through the reference check and a single null compares unequal.
        /// Otherwise only the group number counts, and != mirrors these rules.
        /// </summary>
        public static bool operator ==(VectorGroups a, VectorGroups b)
        {
            if (ReferenceEquals(a, b))
                return true;

            if ((object)a == null || (object)b == null)
                return false;

            return (a.i == b.i);
        }

        public static bool operator !=(VectorGroups a, VectorGroups b)
        {
            if (ReferenceEquals(a, b))
                return false;

            if ((object)a == null || (object)b == null)
                return true;

            return (a.i != b.i);
        }

        public bool Equals(VectorGroups vg)
        {
            if (vg == (VectorGroups)null)
                return false;
            return i == vg.i;
        }

        public override bool Equals(Object obj)
        {
            if (obj == null) return false;
            VectorGroups p = obj as VectorGroups;
            if ((Object)p == null) return false;
            return i == p.i;
        }
        /// <summary>
        /// The hash is the group number, which keeps it consistent with the equality rules above.
        /// </summary>
        public override int GetHashCode() { return i; }


        public bool isUnk { get { return i == -1; } }
        /// <summary>
        /// Tests the low bit, so Ukn (-1) counts as odd.
        /// </summary>
        public bool isEven { get { return (i & 0x01) == 0; } }
        public bool isOdd { get { return !isEven; } }

        /// <summary>
        /// Validate C or use first possible from arry
        /// </summary>
        /// <param name="PossibleVGs"></param>
        /// <param name="CheckVG"></param>
        /// <returns></returns>
        public static VectorGroups Validate(VectorGroups[] PossibleVGs, VectorGroups CheckVG)
        {
            // Returns the checked group when it is in the array, otherwise the array's first
            // element; an empty array throws IndexOutOfRangeException.
            foreach (var vg in PossibleVGs)
                if (vg == CheckVG)
                    return CheckVG;

            return PossibleVGs[0];
        }

        /// <summary>
        /// return true when one element out of the vg array is the same like CheckVG
        /// </summary>
        /// <param name="vg"></param>
        /// <returns></returns>
        public bool isMemberOf(VectorGroups[] vg)
        {
            // Compares by group number, and a null element never matches.
            foreach (var i in vg)
                if (Equals(i)) return true;

            return false;
        }

        public override string ToString() { return this.Bez; }
    }
}
