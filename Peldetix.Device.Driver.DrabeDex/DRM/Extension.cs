/*
 * Extension methods that wrap DRM traces, DRM results and motor results in their CSV row types and
 * append at most one row to the given list per call.
 */
using System.Collections.Generic;
namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    public static class Extension
    {
        /// <summary>
        /// Null traces and results are skipped so lists never hold null entries.
        /// </summary>
        public static void AddTrace(this List<DRM_DRMTraceCSV>list,DRM_Results_Trace tr,string FmtMsk)
        {
            if (tr != null)
                list.Add(new DRM_DRMTraceCSV(tr,FmtMsk));
        }
        /// <summary>
        /// The list's element type selects this overload, so a DRM result becomes one DRM parameter
        /// row.
        /// </summary>
        public static void AddPara(this List<DRM_DRMParaCSV>list,DRM_Results_DRM tr)
        {
            if (tr != null)
                list.Add(new DRM_DRMParaCSV(tr));
        }
        /// <summary>
        /// Motor results take the same path but fill an Imo parameter row.
        /// </summary>
        public static void AddPara(this List<DRM_ImoParaCSV>list,DRM_Result_Motor tr)
        {
            if (tr != null)
                list.Add(new DRM_ImoParaCSV(tr));
        }
    }
}
