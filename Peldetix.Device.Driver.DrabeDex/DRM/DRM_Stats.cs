/*
 * Gathers counters and timings for one measurement run: received versus expected bytes, timeout
 * and protocol error counts, and stopwatches for each processing stage. Clear resets the counters,
 * the eight stage stopwatches and Time before a new measurement, and StopAllStopWatch halts the
 * same eight. The three string methods format the byte totals, all stage timings and the active
 * error flags.
 */
using System.Diagnostics;
using System.Text;


namespace Peldetix.Device.Driver.DrabeDex.DRM
{
	public class DRM_Stats
	{
		public int BytesReceived;
		public int Bytes2Transfer;
		public int Max_BytesToReadValue;
		public DRM_Trigger TriggerType;

		public int CntTimeOutExceptions;
		public bool StrangeDataBufferSize;
		public bool StrangeReadByteCount;
		public int ProtocollViolations;

		public DRM_Time Time;

		/// <summary>
		/// Not part of allStopwatch, so StopAllStopWatch and Clear leave it untouched.
		/// </summary>
		public Stopwatch RunningTime;  // Total running time
		public Stopwatch ExecTimeParseDataStream;
		public Stopwatch ExecTimeWriteLogFile;
		public Stopwatch ExecTimeWait;
		public Stopwatch ExecTimeReadStream;
		public Stopwatch ExecTimeProcessImotData;
		public Stopwatch ExecTimeProcessI12Data;
		public Stopwatch ExecTimeNewDataEvent;
		public Stopwatch ExecTimeProcessCorrection;

		public double BytesReceived_kB { get { return BytesReceived * 1e-3; } }
		public double Bytes2Transfer_kB { get { return Bytes2Transfer * 1e-3; } }
		/// <summary>
		/// Zero whenever TriggerType is not the default value; otherwise it is expected minus
		/// received bytes, e.g. 5000 - 4200 = 800, which BytesDiff_kB shows as 0.8.
		/// </summary>
		public int BytesDiff { get { return TriggerType != default(DRM_Trigger) ? 0 : Bytes2Transfer - BytesReceived; } }
		public double BytesDiff_kB { get { return BytesDiff * 1e-3; } }



		public DRM_Stats()
		{
			ExecTimeParseDataStream = new Stopwatch();
			ExecTimeWriteLogFile = new Stopwatch();
			ExecTimeReadStream = new Stopwatch();
			ExecTimeProcessImotData = new Stopwatch();
			ExecTimeProcessI12Data = new Stopwatch();
			ExecTimeNewDataEvent = new Stopwatch();
			ExecTimeProcessCorrection = new Stopwatch();
			ExecTimeWait = new Stopwatch();
			// This list drives the bulk Stop and Reset calls, so a new stage stopwatch must be
			// added here for them to cover it.
			allStopwatch = new Stopwatch[] { ExecTimeParseDataStream, ExecTimeWriteLogFile, ExecTimeReadStream, ExecTimeProcessImotData,
					ExecTimeProcessI12Data, ExecTimeNewDataEvent, ExecTimeProcessCorrection, ExecTimeWait };
		}

		readonly System.Collections.Generic.IEnumerable<Stopwatch> allStopwatch;

		/// <summary>
		/// Stop all Timer
		/// </summary>
		public void StopAllStopWatch()
		{
			foreach (var sw in allStopwatch)
				sw.Stop();
		}


		/// <summary>
		/// Clears all stats, must be called before any new measurements
		/// </summary>
		public void Clear()
		{
			foreach (var sw in allStopwatch)
				sw.Reset();
			BytesReceived = 0;
			Bytes2Transfer = 0;
			Max_BytesToReadValue = 0;
			StrangeDataBufferSize = false;
			StrangeReadByteCount = false;
			ProtocollViolations = 0;
			CntTimeOutExceptions = 0;
			Time.Clear();
		}


		public void WriteDebug(string msg)
		{
		}


		public override string ToString()
		{
			// For example, 12500 bytes received of 15000 show as "Bytes 12.500k/15.000k".
			string ret = $"Bytes {BytesReceived_kB:F3}k/{Bytes2Transfer_kB:F3}k, " +
					$"ExecParse={ExecTimeParseDataStream.ElapsedMilliseconds}ms  " +
					$"ExecLogFile={ExecTimeWriteLogFile.ElapsedMilliseconds} ms " +
					$"ExecReadStream {ExecTimeReadStream.ElapsedMilliseconds} ms";
			return ret;
		}

		public string TimingsToString()
		{
			return  $"Wait={ExecTimeWait.ElapsedMilliseconds}ms, " +
					$"TrigCorr={ExecTimeProcessCorrection.ElapsedMilliseconds}ms, " +
					$"Parse={ExecTimeParseDataStream.ElapsedMilliseconds}ms, " +
					$"CalcImot={ExecTimeProcessImotData.ElapsedMilliseconds} ms, " +
					$"CalcI12={ExecTimeProcessI12Data.ElapsedMilliseconds} ms, " +
					$"Event={ExecTimeNewDataEvent.ElapsedMilliseconds}ms, " +
					$"LogFile={ExecTimeWriteLogFile.ElapsedMilliseconds} ms, " +
					$"ReadStream {ExecTimeReadStream.ElapsedMilliseconds} ms ";
		}

		public string ErrorToString()
		{
			StringBuilder sb = new StringBuilder();
			// Each active problem adds an entry ending in a comma, and with no problems the result
			// is an empty string.
			if (CntTimeOutExceptions > 0)
				sb.Append($"TimeOuts ={CntTimeOutExceptions},");
			if (StrangeDataBufferSize)
				sb.Append($"StrangeDataBufferSize,");
			if (StrangeReadByteCount)
				sb.Append($"StrangeReadByteCount,");
			if (ProtocollViolations > 0)
				sb.Append($"Violations ={ProtocollViolations},");
			return sb.ToString();
		}
	}
}
