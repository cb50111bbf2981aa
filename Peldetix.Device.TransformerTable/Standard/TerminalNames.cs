/*
 * Maps the terminal digits of each winding system to the printed names of a naming convention. A
 * TerminalNames instance holds one WSTerminalNames per winding system, in WS order starting at
 * Primary. Each WSTerminalNames splits a semicolon list ordered phase 1, 2, 3, then neutral.
 * GetTermName and GetRelaisConfig accept a digit or its character code and fall back to generated
 * names when a winding system or position has no entry. Actual is a process-wide default that the
 * static constructor sets to IEC.
 */
using System;
using System.Linq;
using System.Text;
using Peldetix.Device.TransformerTable.Transformer;

namespace Peldetix.Device.TransformerTable.Standard
{
    /// <summary>
    /// Namen der Klemmen am Wandler. 
    ///
    /// Definition über alle Wickelsysteme
    /// </summary>
    public class TerminalNames
    {
        public string Caption;
        public static TerminalNames Actual { get; set; }

        /// <summary>
        /// Each list argument covers one winding system in the order phase 1;2;3;neutral. A shorter
        /// list, as in the S_auto sets, leaves later positions without names.
        /// </summary>
        public static TerminalNames IEC { get; } = new TerminalNames("IEC", "1U;1V;1W;1N", "2U;2V;2W;2N", "3U;3V;3W;3N");
        public static TerminalNames IEC_old { get; } = new TerminalNames("IECold", "U;V;W;N", "u;v;w;n", "3U;3V;3W;3N");
        public static TerminalNames IEC_Y_auto { get; } = new TerminalNames("IEC_YAuto", "1U;1V;1W;N", "2U;2V;2W;N");
        public static TerminalNames IEC_S_auto { get; } = new TerminalNames("IEC_SAuto", "1.1;2", "2.1;2");
        public static TerminalNames ANSI { get; } = new TerminalNames("ANSI", "H1;H2;H3;H0", "X1;X2;X3;X0", "Y1;Y2;Y3;Y0");
        public static TerminalNames ANSI_Y_auto { get; } = new TerminalNames("ANSI_YAuto", "H1;H2;H3;H0X0", "X1;X2;X3;H0X0");
        public static TerminalNames ANSI_S_auto { get; } = new TerminalNames("ANSI_SAuto", "H1;H2X2", "X1;H2X2");
        public static TerminalNames ABCN { get; } = new TerminalNames("ABCN", "A;B;C;N", "a;b;c;n", "3A;3B;3C;3N");
        public static TerminalNames User { get; } = new TerminalNames("User", "A;B;C;N", "a;b;c;n", "3A;3B;3C;3N");
        public static TerminalNames WsPh { get; } = new TerminalNames("WsPh");

        /// <summary>
        /// Static initialisers run in text order, so All must stay below the instances it lists or
        /// it would pick up nulls. It holds nine entries and leaves out User.
        /// </summary>
        public static TerminalNames[] All { get; } = new TerminalNames[]
        {
               IEC
             , IEC_old
             , IEC_Y_auto
             , IEC_S_auto
             , ANSI
             , ANSI_Y_auto
             , ANSI_S_auto
             , ABCN
             , WsPh
        };

        static TerminalNames()
        {
            Actual = IEC;
        }

        public WSTerminalNames[] Labels { get; private set; }

        /// <summary>
        /// With no labels, GetTermName always falls back to winding.digit names.
        /// </summary>
        public TerminalNames(string caption)
        {
            Caption = caption;
            Labels = Array.Empty<WSTerminalNames>();
        }
        public TerminalNames(string caption, params string[] lbls) 
        {
            Caption = caption;
            SetLabels(lbls);
        }

        public string GetTermName(WS ws, int Ph)
        {
            // WS values start at 1 for Primary, so Primary selects the first label set.
            int index = (int)ws - 1;
            if (index > Labels.Length - 1)
            {
                // A character code such as '2' (50) is reduced to the digit 2. A winding system
                // beyond the defined sets then gets a generated name, e.g. WsPh with Secondary and
                // '1' gives "2.1".
                if (Ph >= '0') Ph-='0';
                return $"{index + 1}.{Ph}";
            }
            return Labels[index].GetTerminalName(Ph);
        }

        public void SetLabels(params string[] lbls)
        {
            WSTerminalNames[] li = new WSTerminalNames[lbls.Length];
            for (int i = 0; i < lbls.Length; i++)
                li[i] = new WSTerminalNames(lbls[i]);

            Labels = li;
        }

        /// <summary>
        /// Liefert die Einstellung des Relais für die angegebene WS
        /// </summary>
        /// <param name="TerminalConfig">Letzte Zeichen aus Zeichenfolge</param>
        /// <param name="WS"></param>
        /// <returns></returns>
        public string GetRelaisConfig(string TerminalConfig, WS WS)
        {
            StringBuilder sb = new StringBuilder();
            // Only digits 0 to 3 are translated, and '-', 'S', '/' and ':' pass through. 'H', 'X'
            // and any other unlisted character are dropped, so with IEC on the primary side "H1-3"
            // becomes "1U-1W".
            foreach (char item in TerminalConfig)
            {
                switch (item)
                {
                    case 'H': continue;
                    case 'X': continue;
                    case '0':
                    case '1':
                    case '2':
                    case '3':
                        sb.Append(GetTermName(WS,item));
                        continue;
                    case '-':
                    case 'S':
                        sb.Append(item);
                        continue;
                    case '/': // angezeigt
                    case ':':   // im Snapshot
                        sb.Append(item);
                        continue;
                }
            }
            return sb.ToString();
        }

        #region RelaisConfig
        public string GetRelaisConfig(RelaisCodeCombi RC, WS First = WS.Primary, WS Sec = WS.Secondary)
        {
            // Joins the primary and secondary codes with ':' using the two winding systems given.
            return GetRelaisConfig(RC.Prim,First) + ":" + GetRelaisConfig(RC.Sec,Sec);
        }
        public string GetRelaisConfig(RelaisCodeH code, WS ws = WS.Primary)
        {
            return GetRelaisConfig(code.Value, ws) ?? "";
        }
        public string GetRelaisConfig(RelaisCodeX code, WS ws = WS.Secondary)
        {
            return GetRelaisConfig(code.Value, ws) ?? "";
        }

        #endregion
        public override string ToString()
        {
            return Caption;
        }
    }
    public class WSTerminalNames
    {
        private readonly string[] Labels1230;
        
        public WSTerminalNames(string labels1230)
        {
            string[] lbl = labels1230.Split(';');
            Labels1230 = lbl;
        }
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var item in Labels1230)
            {
                if (sb.Length > 0) sb.Append(";");
                sb.Append(item);
            }
            return sb.ToString();
        }

        public string GetTerminalName(int Ph)
        {
            // Accepts a digit or its character code. Digit 0 selects the neutral, which is stored
            // last.
            if (Ph >= '0') Ph -= '0';
            // A list with fewer than four entries makes the index fail; the exception is swallowed
            // and the fallback name returned, so IEC_S_auto primary digit 0 gives ".0". Digits
            // above 3 also give "." plus the digit.
            try
            {
                switch (Ph)
                {
                    case 0: return Labels1230[3];
                    case 1: return Labels1230[0];
                    case 2: return Labels1230[1];
                    case 3: return Labels1230[2];
                    default:
                        break;
                }
            }
            catch { }
            return "." + Ph;
        }
    }
}
