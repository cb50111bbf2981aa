/*
 * Builds a plain-text report of how each DrabeDexFormatter formatter renders values across a
 * range. FormatTest writes a header, switches the static MoreResolution flag and runs subTest once
 * per formatter. subTest walks a VariableSweep from its first value until isLast or NaN, writing
 * one three-column line per value, then adds lines for +infinity, -infinity and NaN. VariableSweep
 * produces the values by linear or geometric stepping. All output accumulates in the shared sb, so
 * repeated calls append to the same text.
 */
using System;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Format;
using System.Text;

namespace Peldetix.Device.Driver.DrabeDex.FormatTest
{
    public class MakeFormatTest
    {
        /// <summary>
        /// Column separator and pad width that FormatLine uses for the first two columns.
        /// </summary>
        string tab;
        int TabWidth;

        mATOS         mAtos;
        public StringBuilder sb;

        public MakeFormatTest(string tab, int TabWidth)
        {
            this.tab = tab;
            this.TabWidth = TabWidth;
            this.mAtos = new mATOS();
            sb = new StringBuilder();
        }

        /// <summary>
        /// Sets the static DrabeDexFormatter.MoreResolution only for the duration of the run and
        /// puts the previous value back afterwards. An exception inside a subTest would leave it
        /// changed, because there is no finally block.
        /// </summary>
        public string FormatTest(bool MoreResolution)
        {
            sb.AppendLine("Format Test"); 
            sb.AppendLine("===========");
            sb.Append(DateTime.Now.ToShortDateString());
            sb.Append(tab);
            sb.AppendFormat("Version: {0}", mAtos.DriverVersion.ToString());
            sb.AppendLine();
            if (MoreResolution)
            {
                sb.AppendLine(" MORE RESOLUTION ");
            }
            sb.AppendLine();
            bool prevRes = DrabeDexFormatter.MoreResolution;
            DrabeDexFormatter.MoreResolution = MoreResolution;

            subTest(new VariableSweep("Fmt_TRatio", 0.1, 10000000, 100, VariableSweep.Stepping.Log, "", "F3"), DrabeDexFormatter.Fmt_TRatio);
            subTest(new VariableSweep("Fmt_TRatioFull", 0.1, 10000000, 100, VariableSweep.Stepping.Log, "", "F3"), DrabeDexFormatter.Fmt_TRatioFull);
            subTest(new VariableSweep("Fmt_TR_Itest", 0.000001, 100, 200, VariableSweep.Stepping.Log, "A", "F3"), DrabeDexFormatter.Fmt_TR_Itest);
            subTest(new VariableSweep("Fmt_TR_U12", 0.000001, 100, 200, VariableSweep.Stepping.Log, "V", "F3"), DrabeDexFormatter.Fmt_TR_U12);
            subTest(new VariableSweep("Fmt_TR_R", 0.001, 10000000, 100, VariableSweep.Stepping.Log, "Ohm", "F3"), DrabeDexFormatter.Fmt_TR_R);

            subTest(new VariableSweep("Fmt_TR_Imp_I", 0.001, 10, 100, VariableSweep.Stepping.Log, "A", "F3"), DrabeDexFormatter.Fmt_TR_Imp_I);
            subTest(new VariableSweep("Fmt_TR_L", 0.001, 10000000, 100, VariableSweep.Stepping.Log, "H", "F3"), DrabeDexFormatter.Fmt_TR_L);
            subTest(new VariableSweep("Fmt_TR_C", 1e-12, 1e-6, 100, VariableSweep.Stepping.Log, "F", "F3"), DrabeDexFormatter.Fmt_TR_C);
            subTest(new VariableSweep("Fmt_Freq", 10, 410, 119, VariableSweep.Stepping.Lin, "Hz", "F3"), DrabeDexFormatter.Fmt_Freq);
            subTest(new VariableSweep("Fmt_Angle", 0, 200, 100, VariableSweep.Stepping.Lin, "°", "F3"), DrabeDexFormatter.Fmt_Angle);
            subTest(new VariableSweep("Fmt_WR_Wid", 9.99999993922529E-09d, 1000000.0d, 100, VariableSweep.Stepping.Log, "Ohm", "G6"), DrabeDexFormatter.Fmt_WR_Wid_D5);
            subTest(new VariableSweep("Fmt_WR_Volt", 0.000001, 100, 200, VariableSweep.Stepping.Log, "V", "F3"), DrabeDexFormatter.Fmt_WR_Volt);
            subTest(new VariableSweep("Fmt_WR_Amp", 0.000001, 100, 200, VariableSweep.Stepping.Log, "A", "F3"), DrabeDexFormatter.Fmt_WR_Amp);

            subTest(new VariableSweep("Temp", -50, 400, 300, VariableSweep.Stepping.Lin, "°C", "F3"), DrabeDexFormatter.Fmt_Temp);
            subTest(new VariableSweep("RelTime", 0, 400, 300, VariableSweep.Stepping.Lin, "s", "F3"), DrabeDexFormatter.Fmt_RelTime);
            subTest(new VariableSweep("Fmt_Qual", -50, 400, 300, VariableSweep.Stepping.Lin, "", "F3"), DrabeDexFormatter.Fmt_Qual);


            DrabeDexFormatter.MoreResolution = prevRes;
            return sb.ToString();
        }

        /// <summary>
        /// Left and middle are padded to TabWidth, and longer text is not cut, so a long entry
        /// shifts the columns after it.
        /// </summary>
        private void FormatLine(string L, string M, string R)
        {
            sb.Append(L.PadRight(TabWidth));
            sb.Append(tab);
            sb.Append(M.PadRight(TabWidth));
            sb.Append(tab);
            sb.Append(R);
            sb.AppendLine();
        }
        private void FormatLine(VariableSweep st, FormatBase formater)
        {
            // The value and unit are quoted so that leading or trailing spaces in the formatter
            // output are visible.
            FmtData retVal = formater.Format_Val_Pre_Unit(st.Value);
            FormatLine(st.ToString(), "'" + retVal.Val + "'", "'"+retVal.PrefixUnit+"'");
        }
        private void subTest(VariableSweep st, FormatBase formater)
        {
            string s = string.Format("Format {0}:", st.Caption);
            sb.AppendLine(s);
            sb.AppendLine(new string('=', s.Length));
            sb.AppendLine();
            FormatLine(string.Format("Value[{0}]", st.Unit), st.Caption, "Unit");
            // The loop tests after stepping, so the first value is always printed and the value
            // that first reaches Last is not.
            do
            {
                FormatLine(st, formater);
                st.Next();
            } while (!st.isLast && ! double.IsNaN( st.Value));

            // Add special cases manually:
            st.Value = double.PositiveInfinity;
            FormatLine(st, formater);
            st.Value = double.NegativeInfinity;
            FormatLine(st, formater);
            st.Value = double.NaN;
            FormatLine(st, formater);

            sb.AppendLine();
            sb.AppendLine();
        }

    }
    /// <summary>
    /// Value holds the current sweep value, and Next advances it in place.
    /// </summary>
    public class VariableSweep
    {
        public double First;
        public double Last;
        public double Fak;
        public double Step;
        public double Value;
        public int i;
        public enum Stepping { Log, Lin, Spez_3 };
        public Stepping steppingType;
        public string Unit;
        public string FormatMask;
        public string Caption;
        private readonly double[] arr = new double[] { 1, 1.5, 2, 3, 4, 5, 6, 7, 8, 9 };

        public VariableSweep(string caption, double first, double last, int N, Stepping stepping, string unit, string FmtMask)
        {
            Caption = caption;
            First = first;
            steppingType = stepping;
            Unit = unit;
            FormatMask = FmtMask;
            // Linear stepping adds a constant Step, and Last sits half a step past last so that
            // last itself still prints despite rounding. For 10 to 410 with N 119: Step ≈ 3.361,
            // Last ≈ 411.68, and the values 10 .. 410 give 120 lines.
            if (steppingType == Stepping.Lin)
            {
                Step = (last - first) / N;
                First = 1;
                Value = first;
                Last = last + Step / 2;
                Fak = 1;
            }
            else if (steppingType == Stepping.Log)
            {
                // Logarithmic stepping uses Fak as the N-th root of last/first, so N steps
                // multiply first up to last, and Last lies half a factor beyond. For 0.1 to 1e7
                // with N 100, Fak = 10^(8/100) ≈ 1.2023.
                Fak = Math.Exp(Math.Log(last / first) / N);
                Step = 0;
                Value = first;
                Last = last * Math.Sqrt(Fak);
            }
            else
            {

                // Spez_3 starts at 1 + 1/3. Next multiplies each table entry plus 1/3 by
                // 10^(i/10), cycling the 10-entry table with i % 10. Last is last raised by 0.1 %.
                First = 1 / 3f;
                i = 0;
                Value = 1 + First;
                Last = last * (1 + 1E-3f);
            }
        }
        public void Next()
        {
            if (steppingType == Stepping.Spez_3)
            {
                i++;
                Value = Math.Pow(10, i * 0.1) * (arr[i % 10] + First);
            }
            else
            {
                Value *= Fak;
                Value += Step;
            }
        }
        /// <summary>
        /// Compares magnitudes, so a negative sweep ends once |Value| reaches |Last|.
        /// </summary>
        public bool isLast { get { return Math.Abs(Value) >= Math.Abs(Last); } }
        public override string ToString()
        {
            return Value.ToString(FormatMask);
        }
    }
}
