/*
 * Wraps DRM results so that a collection of them can be written as a CSV table. The header comes
 * from the static header of the result type, and each wrapped entry with a non-null result adds
 * one data line. WriteDRMPara_CSV sets the order: it writes the header, then the block of data
 * lines, and writes nothing at all for an empty collection.
 */
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    public class DRM_DRMParaCSV : IDRM_CSV
    {
        public DRM_Results_DRM Result;

        /// <summary>
        /// Reads through to the wrapped result, so it throws if Result is null.
        /// </summary>
        public DRM_TCTransition Transition => Result.Trns;

        public DRM_DRMParaCSV(DRM_Results_DRM result)
        {
            Result = result;
        }

        public static string GetCSVHeader(IEnumerable<DRM_DRMParaCSV> csv, string Sep = ";")
        {
            return DRM_Results_DRM.FormatCSVHeader(Sep);
        }

        public static string GetCSVLine(int idx, IEnumerable<DRM_DRMParaCSV> csv, string Sep = ";")
        {
            var sb = new StringBuilder();
            foreach (DRM_DRMParaCSV pm in csv)
            {
                // Entries without a result are skipped, so the table can have fewer lines than the
                // collection has entries.
                if (pm.Result != null)
                {
                    // AppendLine ends every line with a newline, so the returned block already
                    // ends in one.
                    sb.AppendLine( pm.Result.FormatCSVLine(Sep));
                }
            }
            return sb.ToString();
        }

        public static void WriteDRMPara_CSV(StreamWriter st, IEnumerable<DRM_DRMParaCSV> csv)
        {
            // An array input is used as it is; any other sequence is materialized once, so the
            // header and line passes do not enumerate it twice.
            var ary = csv is DRM_DRMParaCSV[] ? (DRM_DRMParaCSV[])csv : csv.ToArray();
            if (!ary.Any())
                return;

            st.WriteLine(GetCSVHeader(ary));
            st.WriteLine(GetCSVLine(0, ary));
        }
    }
}
