/*
 * Writes a set of traces side by side as a semicolon-separated table: a header row of captions,
 * then one row per sample index whose first column is the time taken from the first trace.
 * WriteCSV_RefSelf and WriteCSV_RefFirst differ only in the RefFirst flag they pass to
 * WriteDRMTracesCSV. That method turns the sequence into an array once, writes the header through
 * GetCSVHeader, then calls GetCSVLine for each index.
 */
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    public class DRM_DRMTraceCSV : IDRM_CSV
    {
        public DRM_Results_Trace Trace;
        /// <summary>
        /// Numeric format string applied to each of this trace's scaled values.
        /// </summary>
        public string FmtMask;
        
        public DRM_TCTransition Transition => Trace.Trns;

        public DRM_DRMTraceCSV(DRM_Results_Trace trace, string fmtMask)
        {
            Trace = trace;
            FmtMask = fmtMask;
        }

        /// <summary>
        /// Starts with "t", then adds each caption followed by Sep, so the header ends with a
        /// separator; a null Trace gives an empty caption field.
        /// </summary>
        public static string GetCSVHeader(IEnumerable<DRM_DRMTraceCSV> csv, string Sep = ";")
        {
            System.Text.StringBuilder sb = new StringBuilder();
            sb.Append("t");
            sb.Append(Sep);
            foreach(DRM_DRMTraceCSV tr in csv)
            {
                sb.Append(tr.Trace?.Caption);
                sb.Append(Sep);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Time column is taken from the first trace; shorter traces leave an empty field for this
        /// row.
        /// </summary>
        private static string GetCSVLine(int idx, IEnumerable<DRM_DRMTraceCSV> csv, bool RefFirst, string Sep = ";")
        {
            System.Text.StringBuilder sb = new StringBuilder();
            // An array passed in, as WriteDRMTracesCSV does, is used as it is instead of being
            // copied for every row.
            var ary = csv is DRM_DRMTraceCSV[] ? (DRM_DRMTraceCSV[])csv : csv.ToArray();
            DRM_DRMTraceCSV tr_prmRef = ary.FirstOrDefault();
            if (tr_prmRef == null)
            {
                return "?";
            }
            // Four decimals; e.g. idx 0 with idxPre 50 and 0.02 s per index prints -1.0000.
            sb.Append($"{tr_prmRef.Trace?.GetTime(idx):F4}{Sep}");
           
            foreach (DRM_DRMTraceCSV tr in ary)
            {
                if (tr.Trace != null)
                {
                    if (idx < tr.Trace.Values.Length)
                    {
                        // With RefFirst every value is scaled by the first trace's level,
                        // otherwise by its own.
                        sb.Append((tr.Trace.Values[idx]*((RefFirst?tr_prmRef:tr).Trace.Pegel100)).ToString(tr.FmtMask));
                    }
                    // Sep is appended even when idx is past this trace's end, so the later columns
                    // stay aligned.
                    sb.Append(Sep);
                }
            }
            return sb.ToString();
        }

        private static void WriteDRMTracesCSV(StreamWriter st, DRM_TickRange range, IEnumerable<DRM_DRMTraceCSV> csv, bool RefFirst)
        {
            
            var ary = csv is DRM_DRMTraceCSV[] ? (DRM_DRMTraceCSV[])csv : csv.ToArray();
            if ( !ary.Any())
                return;

            // Header and rows both use the default ";" separator.
            st.WriteLine(GetCSVHeader(ary));

            // Row count is the longest trace so no samples are cut off.
            int max = ary.Max(s => s.Trace?.Values.Length ?? 0);
            for (int i=0;i<max;i++)
            {
                st.WriteLine(GetCSVLine(i,ary,RefFirst));
            }
        }
        
        public static void WriteCSV_RefSelf(StreamWriter st, DRM_TickRange range, IEnumerable<DRM_DRMTraceCSV> csv)
        {
            WriteDRMTracesCSV(st,range,csv,false);
        }
        public static void WriteCSV_RefFirst(StreamWriter st, DRM_TickRange range, IEnumerable<DRM_DRMTraceCSV> csv)
        {
            WriteDRMTracesCSV(st,range,csv,true);
        }

    }
}
