/*
 * Two wrappers turn lists of test results into semicolon-separated CSV text, each wrapper holding
 * one result. The static writer of each type first makes the input an array and returns at once if
 * it is empty. It then writes the header from the result type's FormatCSVHeader, followed by one
 * line for every entry whose Result is not null.
 */
namespace Peldetix.Device.Driver.DrabeDex.DRM
{
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Text;

	/// <summary>
	/// Result of one DRMR test
	/// </summary>
	public class DRM_DRMRParaCSV : IDRM_CSV
	{
		public DRM_Results_DRM Result;

		/// <summary>
		/// Reads Trns straight from Result, so a Result must be set before this is used.
		/// </summary>
		public DRM_TCTransition Transition { get => Result.Trns; }

		public DRM_DRMRParaCSV(DRM_Results_DRM result)
		{
			Result = result;
		}

		public static string GetCSVHeader(IEnumerable<DRM_DRMRParaCSV> csv, string Sep = ";")
		{
			return DRM_Results_DRM.FormatCSVHeader(Sep);
		}

		public static string GetCSVLine(int idx, IEnumerable<DRM_DRMRParaCSV> csv, string Sep = ";")
		{
			StringBuilder sb = new StringBuilder();
			// Every entry with a result is appended, whatever idx is passed, and each line ends in
			// a newline of its own.
			foreach (DRM_DRMRParaCSV c in csv)
				if (c.Result != null)
					sb.AppendLine(c.Result.FormatCSVLine(Sep));
			return sb.ToString();
		}

		public static void WriteDRMPara_CSV(StreamWriter st, IEnumerable<DRM_DRMRParaCSV> csv)
		{
			// An array passed in is reused as is; any other sequence is copied once, so the
			// emptiness check and the later passes enumerate the same items.
			IEnumerable<DRM_DRMRParaCSV> arr = csv as DRM_DRMRParaCSV[] ?? csv.ToArray();
			if (!arr.Any())
				return;
			st.WriteLine(GetCSVHeader(arr, ";"));
			st.WriteLine(GetCSVLine(0, arr, ";"));
		}
	}


	/// <summary>
	/// Result of one Imo Soft start test
	/// </summary>
	public class DRM_ImoParaCSV : IDRM_CSV
	{
		public DRM_Result_Motor Result;

		public DRM_TCTransition Transition { get => Result.Trns; }

		public DRM_ImoParaCSV(DRM_Result_Motor result)
		{
			Result = result;
		}

		public static string GetCSVHeader(IEnumerable<DRM_ImoParaCSV> csv, string Sep = ";")
		{
			return DRM_Result_Motor.FormatCSVHeader(Sep);
		}

		public static string GetCSVLine(int idx, IEnumerable<DRM_ImoParaCSV> csv, string Sep = ";")
		{
			StringBuilder sb = new StringBuilder();
			foreach (DRM_ImoParaCSV c in csv)
				if (c.Result != null)
					sb.AppendLine(c.Result.FormatCSVLine(Sep));
			return sb.ToString();
		}

		public static void WriteCSV(StreamWriter st, IEnumerable<DRM_ImoParaCSV> csv)
		{
			IEnumerable<DRM_ImoParaCSV> arr = csv as DRM_ImoParaCSV[] ?? csv.ToArray();
			if (!arr.Any())
				return;
			st.WriteLine(GetCSVHeader(arr, ";"));
			st.WriteLine(GetCSVLine(0, arr, ";"));
		}
	}
}
