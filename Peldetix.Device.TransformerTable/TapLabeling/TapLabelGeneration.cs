/*
 * Produces display labels and nominal voltages for the taps of a tap changer from a tap count, a
 * neutral block and an offset. CalcValues clamps a tap index into range, shifts it by Offset and
 * classifies it as left of, inside or right of the neutral block. It returns a tap number, a
 * signed distance from the block and an index within the block. GetLabel feeds those numbers into
 * the chosen schema's format strings, and GetLabelFull joins labels into a summary. CalcUnom turns
 * the tap number into a voltage, using the electrical neutral count instead of the labelled one.
 */
using System;
using System.Text;

namespace Peldetix.Device.TransformerTable.TapLabeling
{
    public class TapLabelGeneration
    {
        public class TapsLabelSchema
        {
            public readonly string Caption;
            public string L;
            public string N;
            public string R;

            public TapsLabelSchema(string caption, string L, string N, string R)
            {
                Caption = caption;
                this.R = R;
                this.L = L;
                this.N = N;
            }

            public override string ToString()
            {
                return Caption;
            }
        }

        public class TapNeutalsLabel
        {
            public int Count => Labels.Length;

            public string Caption;
            public string[] Labels;

            public TapNeutalsLabel(string caption, params string[] lbls)
            {
                Caption = caption;
                Labels = lbls;
            }

            public override string ToString()
            {
                return Caption;
            }
        }

        public class TapNeutralsElec
        {
            public int N;

            public TapNeutralsElec(int n)
            {
                N = n;
            }

            public override string ToString()
            {
                return N.ToString();
            }
        }

        [System.Diagnostics.DebuggerDisplay("{TapN},{Tap_Sym},{Idx_N},{Range}")]
        private struct Numbers
        {
            public int TapN; //Tap Number count from 0, i.e. 1.Tap = 0 ..N  //only lower(-)
            public int Tap_Sym; //for 1-NL-11 and 5-NL-15
            public int Idx_N; //Index for Neutralsposition
            //Range -1 : Side left/lower
            //Range  0 : at neutral
            //Range  1 : Side right/upper
            public int Range;

            public override string ToString()
            {
                return $"{TapN}";
            }
        }

        public int TapCount; //Anzahl der Taps
        public TapsLabelSchema Schema;
        public TapNeutalsLabel NeutralsLabels; //a b c
        public int NeutralsElectrical;
        public int Offset; // Neutrals - 3 Offset, (mind 0)
        public double RoundValue;


        /// <summary>
        /// Format placeholders for GetLabel: {0} is the tap number plus one, {1} the signed
        /// distance from the neutral block, {2} its magnitude and {3} the neutral suffix from
        /// NeutralsLabels.
        /// </summary>
        public static TapsLabelSchema[] ListSchemata =
        {
            new TapsLabelSchema("1,2,3", "{0}", "{0}{3}", "{0}")
            , new TapsLabelSchema("-1,0,+1",  "{1}",            "0{3}",   "+{1}")
            , new TapsLabelSchema("1R,N,1L",  "{2}R",            "N{3}",   "{2}L")
            , new TapsLabelSchema("1L,N,1R",  "{2}L",            "N{3}",   "{2}R")         
    };

        /// <summary>
        /// Each entry's label count is the number of neutral positions used for labelling; the
        /// single empty label means one neutral with no suffix.
        /// </summary>
        public static TapNeutalsLabel[] ListNeutrals =
        {
            new TapNeutalsLabel("-",""),
            new TapNeutalsLabel("a b", "a", "b"),
            new TapNeutalsLabel("a b c", "a", "b", "c"),
            //Seltene Schreibweisen
            new TapNeutalsLabel("' ''", "'", "''"),
            new TapNeutalsLabel("' '' '''", "'", "''", "'''"),
        };

        public static TapNeutralsElec[] ListNeutralsElec =
        {
            new TapNeutralsElec(1),
            new TapNeutralsElec(2),
            new TapNeutralsElec(3),
        };

        public TapLabelGeneration(int tapCount, TapsLabelSchema schema, TapNeutalsLabel neutrals, int neutralsElectrical,
            int offset,  double round)
        {
            TapCount = tapCount;
            Schema = schema;
            NeutralsLabels = neutrals;
            // Clamped to 1..3, so 0 becomes 1 and 5 becomes 3; the labelled neutral count is not
            // clamped.
            NeutralsElectrical = Math.Min(Math.Max(1, neutralsElectrical),3);
            Offset = offset;
            RoundValue = round;
        }

        private int Calc_NeutralFirst(int Neutrals)
        {
            // Integer division centres the neutral block: 19 taps with 1 neutral give 9, and with
            // 3 neutrals give 8.
            return (TapCount - Neutrals) / 2;
        }

        private int Calc_NeutralLast(int Neutrals)
        {
            return Calc_NeutralFirst(Neutrals) + (Neutrals - 1);
        }

        private Numbers CalcValues(int tap, int Neutrals)
        {
            //Calculate first/last neutral number, i.e. for 19 Taps = 9, 9-10
            //Neutrals = 1..3
            int FirstN = Calc_NeutralFirst(Neutrals);
            int LastN = Calc_NeutralLast(Neutrals);
            Numbers res = new();

            // The index is clamped before Offset is added, so out-of-range taps take the first or
            // last tap's values.
            if (tap < 0) tap = 0;
            if (tap >= TapCount) tap = TapCount - 1;

            if (tap + Offset < FirstN)
            {
                // Left
                res.Range = -1;
                res.TapN = tap + Offset;
                res.Idx_N = 0;
                res.Tap_Sym = tap - FirstN + Offset;
            }
            else if (tap + Offset <= LastN)
            {
                //Central
                res.Range = 0;
                // Every central position shares one tap number; only Idx_N tells them apart.
                res.TapN = FirstN;
                res.Idx_N = tap + Offset - FirstN;
                res.Tap_Sym = Offset;
            }
            else
            {
                //Right
                res.Range = 1;
                // Subtracting Neutrals-1 collapses the neutral block to one number, so numbering
                // continues right after it.
                res.TapN = tap + Offset - (Neutrals - 1);
                res.Idx_N = 0;
                res.Tap_Sym = tap - LastN + Offset;
            }

            return res;
        }

        public string GetLabelFull()
        {
            StringBuilder sb = new StringBuilder();
            // Up to 19 taps every label is listed; above that only the first four, the neutral
            // block and the last four, joined with two dots.
            if (TapCount <= 19)
            {
                for (int I = 0; I < TapCount; I++)
                {
                    if (sb.Length > 0) sb.Append(",");
                    sb.Append(GetLabel(I));
                }
            }
            else
            {
                sb.Append(
                    $"{GetLabel(0)},{GetLabel(1)},{GetLabel(2)},{GetLabel(3)}..");

                // Offset is subtracted because CalcValues adds it back, so F lands on the first
                // neutral position; a neutral count outside 1..3 adds nothing here.
                int F = Calc_NeutralFirst(NeutralsLabels.Count) - Offset;
                switch (NeutralsLabels.Count)
                {
                    case 1:
                        sb.Append( $"{GetLabel(F)}");
                        break;
                    case 2:
                        sb.Append( $"{GetLabel(F)},{GetLabel(F + 1)}");
                        break;
                    case 3:
                        sb.Append( $"{GetLabel(F)},{GetLabel(F + 1)},{GetLabel(F + 2)}");
                        break;
                }

                sb.Append(
                    $"..{GetLabel(TapCount - 4)},{GetLabel(TapCount - 3)},{GetLabel(TapCount - 2)},{GetLabel(TapCount - 1)}");
            }

            return sb.ToString();
        }

        public string GetLabel(int tap_idx)
        {
            var vals = CalcValues(tap_idx, NeutralsLabels.Count);

            string txt;
            if (vals.Range < 0)
            {
                txt = Schema.L;
            }
            else if (vals.Range == 0)
            {
                txt = Schema.N;
            }
            else
            {
                txt = Schema.R;
            }

            // Example with schema 1,2,3, labels a b c and 19 taps: tap 8 gives 9a, tap 10 gives 9c
            // and tap 11 gives 10. With schema -1,0,+1, tap 0 gives -8 and tap 18 gives +8.
            return
                string.Format(txt, vals.TapN + 1, vals.Tap_Sym, Math.Abs(vals.Tap_Sym), NeutralsLabels.Labels[vals.Idx_N]);
        }

        public double CalcUnom(int tap_idx, double UtapMin, double UtapMax)
        {
            // The step spreads the range over the taps outside the electrical neutral block: 19
            // taps, 3 neutrals and 100 to 118 give 18/16 = 1.125.
            var inc1 = (UtapMax - UtapMin) / (TapCount - NeutralsElectrical);
            var vals = CalcValues(tap_idx, NeutralsElectrical);
            var TapPos = vals.TapN;
            // Continuing the example, taps 8..10 all map to TapN 8 and give 109, and tap 18 maps
            // to TapN 16 and gives 118.
            var Val=UtapMin + (inc1 * TapPos);
            // A RoundValue that is NaN or below 0.0001 turns rounding off.
            if(double.IsNaN(RoundValue) ||RoundValue<0.0001)return Val;
            // Rounds to the nearest multiple of RoundValue with midpoints away from zero, then to
            // 6 decimals to drop binary residue: 109.37 with 0.5 gives 109.5.
            return Math.Round(Math.Round(Val/RoundValue,MidpointRounding.AwayFromZero)*RoundValue,6,MidpointRounding.AwayFromZero);
            
        }



    }
}
