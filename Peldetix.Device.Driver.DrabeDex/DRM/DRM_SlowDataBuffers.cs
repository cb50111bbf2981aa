using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Peldetix.Device.Driver.DrabeDex.DRM
{

	/// <summary>
	/// Class defines all Slow Data Buffer (e.g. Result Buffer) mainly for buffering measurement results in memory
	/// </summary>
	public class DRM_SlowDataBuffers
	{
		/// <summary>
		/// contains the buffer, that is used to assign the requested data.
		/// </summary>
		private readonly IDRM_SlowBuffer[] AllBuffers;
		/// <summary>
		/// provides the actual buffer's index
		/// </summary>
		public int IdxLastResult;

		/// <summary>
		/// Range of valid data
		/// </summary>
		public DRM_TickRange ValidRange { get; set; } = new DRM_TickRange(false);

		public DRM_SlowDataBuffer_flt Imo_rms;
		public DRM_SlowDataBuffer_flt Imo_avg;
		public DRM_SlowDataBuffer_flt Imo_rav;
		public DRM_SlowDataBuffer_flt Imo_min;
		public DRM_SlowDataBuffer_flt Imo_max;

		public DRM_SlowDataBuffer_flt I12_avg;
		public DRM_SlowDataBuffer_flt I12_min;
		public DRM_SlowDataBuffer_flt I12_max;

		public DRM_SlowDataBuffer_flt U12_avg;
		public DRM_SlowDataBuffer_flt U12_min;
		public DRM_SlowDataBuffer_flt U12_max;

		public DRM_SlowDataBuffer_int Period;
		public DRM_SlowDataBuffer_int _TickFrom;
		public DRM_SlowDataBuffer_int _TickTo;
		public DRM_SlowBuffer_Tick TickFrom;
		public DRM_SlowBuffer_TickRange TickRange;

		public DRM_SlowDataBuffer_int Clipping;

		/// <summary>
		/// Lenght of Data
		/// </summary>
		public int Lenght { get; }

		/// <summary>
		/// Ring buffer: only the last Lenght results survive, so earlier indexes are overwritten.
		/// </summary>
		public int IdxFirstResult { get { return Math.Max(IdxLastResult - Lenght, 0); } }

		// define csv header, that is available for external file export
		public readonly string CSVFields = "t:F2;Period;From:F2;Imot_rms:F2;Imot_rav:F2;Imot_avg:F2;Imot_min:F2;Imot_max:F2;I12_avg:F2;I12_min:F2;I12_max:F2;U12_avg:F2;U12_min:F2;U12_max:F2";


		public DRM_SlowDataBuffers(DRM_Config config, DRM_Time BufferSize)
		{
			// Every buffer gets the same number of entries: the count of motor line periods in
			// BufferSize.
			Lenght = config.LineFrequencyMotor.NumOfPeriods(BufferSize.sec);

			Imo_rms = new DRM_SlowDataBuffer_flt(Lenght, "Imot_rms", "A");
			Imo_avg = new DRM_SlowDataBuffer_flt(Lenght, "Imot_avg", "A");
			Imo_rav = new DRM_SlowDataBuffer_flt(Lenght, "Imot_rav", "A");
			Imo_min = new DRM_SlowDataBuffer_flt(Lenght, "Imot_min", "A");
			Imo_max = new DRM_SlowDataBuffer_flt(Lenght, "Imot_max", "A");

			I12_avg = new DRM_SlowDataBuffer_flt(Lenght, "I12_avg", "A");
			I12_min = new DRM_SlowDataBuffer_flt(Lenght, "I12_min", "A");
			I12_max = new DRM_SlowDataBuffer_flt(Lenght, "I12_max", "A");

			U12_avg = new DRM_SlowDataBuffer_flt(Lenght, "U12_avg", "V");
			U12_min = new DRM_SlowDataBuffer_flt(Lenght, "U12_min", "V");
			U12_max = new DRM_SlowDataBuffer_flt(Lenght, "U12_max", "V");

			Period = new DRM_SlowDataBuffer_int(Lenght, "Period", "");
			_TickFrom = new DRM_SlowDataBuffer_int(Lenght, "From", "");
			_TickTo = new DRM_SlowDataBuffer_int(Lenght, "To", "");
			// TickRange and TickFrom only read _TickFrom and _TickTo and hold no data of their
			// own.
			TickRange = new DRM_SlowBuffer_TickRange(_TickFrom, _TickTo);
			TickFrom = new DRM_SlowBuffer_Tick(_TickFrom) { Caption = "t" };
			Clipping = new DRM_SlowDataBuffer_int(Lenght, "clipping", "");

			// Only buffers listed here can be picked for CSV export or are reset by Clear.
			// TickRange is not listed, and its caption is empty anyway.
			AllBuffers = new IDRM_SlowBuffer[] {
				Imo_rms,
				Imo_avg,
				Imo_rav,
				Imo_min,
				Imo_max,

				I12_avg,
				I12_min,
				I12_max,
				
				U12_avg,
				U12_min,
				U12_max,

				Period,
				TickFrom,
				_TickFrom,
				_TickTo,
				Clipping
			};
		}

		/// <summary>
		/// Reads all formated fields to DRM_SlowBufferCSV array
		/// </summary>
		/// <param name="Fields">string containing all values that are requested, e.h. Time:F3;Temp:F1 </param>
		/// <returns></returns>
		public DRM_SlowBufferCSV[] CSVFields_RawExport(string Fields)
		{
			// Entries are "Caption:Format"; unknown captions are skipped silently, and a missing
			// format gives an empty mask.
			string[] selectedFields = Fields.Split(';');
			List<DRM_SlowBufferCSV> selectedBuffers = new List<DRM_SlowBufferCSV>();
			foreach (string FmtMask in selectedFields)
			{
				string[] fs = FmtMask.Split(':');
				// Captions are matched exactly; TickFrom has "t" and _TickFrom has "From", which
				// is why CSVFields can use both names.
				IDRM_SlowBuffer buf = AllBuffers.FirstOrDefault(b => fs[0] == b.Caption);
				if (buf != null)
					selectedBuffers.Add(new DRM_SlowBufferCSV(buf, fs.Length > 1 ? fs[1] : ""));
			}
			return selectedBuffers.ToArray();
		}


		/// <summary>
		/// Adds all available processed read out data to SlowDataBuffer 
		/// </summary>
		public void AddNewData(int period, DRM_TickRange range,
				double imo_rms, double imo_avg, double imo_rav, double imo_min, double imo_max,
				double i12_avg, double i12_min, double i12_max,
				double u12_avg, double u12_min, double u12_max,
				int clipping)
		{
			// Period is written first, and its running index of the last result becomes
			// IdxLastResult; GetValue maps it onto the ring of Lenght slots.
			Period.Add(period);
			IdxLastResult = Period.IdxlastResult;
			_TickFrom.Add(range.From.Tick);
			_TickTo.Add(range.To.Tick);

			Imo_rms?.Add((float)imo_rms);
			Imo_avg?.Add((float)imo_avg);
			Imo_rav?.Add((float)imo_rav);
			Imo_min?.Add((float)imo_min);
			Imo_max?.Add((float)imo_max);

			I12_avg?.Add((float)i12_avg);
			I12_min?.Add((float)i12_min);
			I12_max?.Add((float)i12_max);
			U12_avg?.Add((float)u12_avg);
			U12_min?.Add((float)u12_min);
			U12_max?.Add((float)u12_max);

			Clipping?.Add(clipping);
		}

		/// <summary>
		/// A null range visits every index from IdxFirstResult up to IdxLastResult inclusive.
		/// </summary>
		public void ForEach_int(Action<int> action, DRM_TickRange range)
		{
			for (int i = IdxFirstResult; i <= IdxLastResult; i++)
			{
				if (range != null)
					if (!range.isInRange(TickFrom.GetTick(i).Tick))
						continue;
				action(i);
			}
		}

		public void WriteCSV(StreamWriter st, DRM_TickRange range, DRM_SlowBufferCSV[] csv)
		{
			st.WriteLine(DRM_SlowBufferCSV.GetCSVHeader(csv, ";"));
			if (range == null)
				range = this.ValidRange;
			this.ForEach_int(i => { st.WriteLine(DRM_SlowBufferCSV.GetCSVLine(i, csv, ";")); }, range);
		}

		/// <summary>
		/// CSV Export
		/// </summary>
		/// <param name="st">Stream, if null, nothing will be exported</param>
		/// <param name="idx">export line idx, idx < 0 => Header</param>
		/// <param name="csv">usable csv fields</param>
		public void WriteCSVLine(StreamWriter st, int idx, DRM_SlowBufferCSV[] csv)
		{
			if (st != null)
			{
				if (idx < 0)
					st.WriteLine(DRM_SlowBufferCSV.GetCSVHeader(csv, ";"));
				else
					st.WriteLine(DRM_SlowBufferCSV.GetCSVLine(idx, csv, ";")); ;
			}
		}

		/// <summary>
		/// Clears all slow data (before a new measurement)
		/// </summary>
		public void Clear()
		{
			foreach (var b in AllBuffers)
				b.Clear();
			IdxLastResult = 0;
			// Both buffers and ValidRange have to be reset, or old ticks would leak into the next
			// measurement.
			ValidRange.Clear();
		}

		public void UpdateValidRange(DRM_TickRange newRange)
		{
			this.ValidRange.To = DRM_Tick.Max(this.ValidRange.To, newRange.To.Tick);
			// Keeps the window no wider than Lenght ticks ending at To, e.g. To=999 with
			// Lenght=500 puts From at least at 500.
			this.ValidRange.From = DRM_Tick.Max(this.ValidRange.From, this.ValidRange.To.Tick + 1 - Lenght);
		}
	}

	/// <summary>
	/// Only a holder for a useable CSV Fielname
	/// </summary>
	public class DRM_SlowBufferCSV
	{
		public IDRM_SlowBuffer Buf;
		public string FmtMask;

		public DRM_SlowBufferCSV(IDRM_SlowBuffer buf, string fmtMask)
		{
			Buf = buf;
			FmtMask = fmtMask;
		}

		public static string GetCSVHeader(DRM_SlowBufferCSV[] csv, string Sep)
		{
			StringBuilder sb = new StringBuilder();
			foreach (var c in csv)
			{
				// Every field, the last one included, is followed by the separator.
				sb.Append($"{c.Buf?.Caption}");
				sb.Append(Sep);
			}
			return sb.ToString();
		}

		public static string GetCSVLine(int idx, DRM_SlowBufferCSV[] csv, string Sep = ";")
		{
			StringBuilder sb = new StringBuilder();
			foreach (var c in csv)
			{
				sb.Append($"{c.Buf?.ToStringIdxMask(idx, c.FmtMask)}");
				sb.Append(Sep);
			}
			return sb.ToString();
		}

	}

	public class DRM_SlowBuffer_TickRange : IDRM_SlowBuffer
	{
		private readonly DRM_SlowDataBuffer_int From;
		private readonly DRM_SlowDataBuffer_int To;


		/// <summary>
		/// Lenght of Data
		/// </summary>
		public int Lenght { get; }

		public int Idx { get; }
		public string Caption { get; }
		public string Unit { get; }

		public DRM_SlowBuffer_TickRange(DRM_SlowDataBuffer_int from, DRM_SlowDataBuffer_int to)
		{
			From = from;
			To = to;
			Lenght = from.Lenght;
			Caption = string.Empty;
			Unit = string.Empty;

		}

		/// <summary>
		/// Nothing to clear, the data belongs to the underlying buffers
		/// </summary>
		public void Clear()
		{
		}

		/// <summary>
		/// Returns the DRM_TickRange from idx
		/// </summary>
		/// <param name="idx"></param>
		/// <returns></returns>
		public DRM_TickRange GetTickRange(int idx)
		{
			return new DRM_TickRange(From.GetValue(idx), To.GetValue(idx));
		}


		/// <summary>
		/// Converts the length of the tick range at idx into a string
		/// </summary>
		/// <param name="idx"></param>
		/// <param name="Mask">string String Mask param</param>
		/// <returns></returns>
		public string ToStringIdxMask(int idx, string Mask)
		{
			// The span is exported in seconds using Mask as the number format.
			return GetTickRange(idx).Length.sec.ToString(Mask) ?? "";
		}

		/// <summary>
		/// Converts the complete value into a string
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			return $"{From}->{To}";
		}
	}


	public class DRM_SlowBuffer_Tick : IDRM_SlowBuffer
	{
		private readonly DRM_SlowDataBuffer_int Tick;
		/// <summary>
		/// Lenght of Data
		/// </summary>
		public int Lenght { get; }

		public int Idx { get; }
		public string Caption { get; set; }
		public string Unit { get; set; }
		public DRM_Time TimeOffset { get; set; }

		public DRM_SlowBuffer_Tick(DRM_SlowDataBuffer_int tick)
		{
			Tick = tick;
			Lenght = Tick.Lenght;
			Caption = string.Empty;
			Unit = string.Empty;
			TimeOffset = new DRM_Time(0.0);
		}

		/// <summary>
		/// Nothing to clear, the data belongs to the underlying buffer
		/// </summary>
		public void Clear() { }

		/// <summary>
		/// Returns the DRM_Tick from idx
		/// </summary>
		/// <param name="idx"></param>
		/// <returns></returns>
		public DRM_Tick GetTick(int idx)
		{
			return new DRM_Tick(Tick.GetValue(idx));
		}


		/// <summary>
		/// Converts the time at idx, relative to TimeOffset, into a string
		/// </summary>
		/// <param name="idx"></param>
		/// <param name="Mask">string String Mask param</param>
		/// <returns></returns>
		public string ToStringIdxMask(int idx, string Mask)
		{
			// Time is reported in seconds relative to TimeOffset, which starts at zero.
			return (GetTick(idx) - TimeOffset.Tick).sec.ToString(Mask) ?? "";
		}

		/// <summary>
		/// Converts the complete value into a string
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Idx is never assigned here, so it stays 0 and this formats index 0.
			return ToStringIdxMask(Math.Max(0, Idx - 1), "F4");
		}
	}


	/// <summary>
	/// Defines a SlowDataBuffer, where Slowdata equals double, and is usually used, when memory is not an issue
	/// </summary>
	public class DRM_SlowDataBuffer<T> : IDRM_SlowBuffer
	{
		/// <summary>
		/// Current index in array D, increment after add function used
		/// </summary>
		private int idx;
		public readonly T[] D;
        /// <summary>
		/// Lenght of Data
		/// </summary>
		public int Lenght { get; }

        /// <summary>
		/// Actual IDX to write
		/// </summary>
		public int Idx { get { return idx; } }
        /// <summary>
		/// Idx of last written data, according to Idx
		/// </summary>
		public int IdxlastResult { get { if (Idx > 0) return idx - 1; else return 0; } }

		public string Caption { get; }
		public string Unit { get; }

		/// <summary>
		/// Defines a slow Data Buffer of size length
		/// </summary>
		/// <param name="length"></param>
		public DRM_SlowDataBuffer(int length, string caption, string unit)
		{
			Lenght = length;
			D = new T[length];
			idx = 0;
			Caption = caption;
			Unit = unit;
		}

		/// <summary>
		/// Add s to internal array
		/// </summary>
		/// <param name="s"></param>
		/// <returns>actual written idx of internal array</returns>
		public int Add(T s)
		{
			// Writes wrap modulo Lenght while idx keeps counting, so idx tells how many values
			// were ever added.
			int ret = idx % Lenght;
			D[ret] = s;
			idx++;
			return ret;
		}

		/// <summary>
		/// Clears all data in the buffer, set internal array content to default
		/// </summary>
		public void Clear()
		{
			idx = 0;
			Array.Clear(D, 0, D.Length);
		}


		/// <summary>
		/// Return the actual value of buffer at position i% 
		/// </summary>
		/// <param name="i"></param>
		/// <returns></returns>
		public T GetValue(int i)
		{
			// Indexes never written return default(T), 0 for numbers, instead of throwing.
			if (i < 0 || i >= idx)
				return default;
			// Once the buffer has wrapped, i and i+Lenght land on the same slot.
			return D[i % Lenght];
		}

		/// <summary>
		/// Converts the value at i into a string
		/// </summary>
		/// <param name="i"></param>
		/// <param name="Mask">string String Mask param</param>
		/// <returns></returns>
		public virtual string ToStringIdxMask(int i, string Mask)
		{
			// The base type ignores Mask; the float and double subclasses apply it.
			return GetValue(i).ToString();
		}
	}

	public class DRM_SlowDataBuffer_int : DRM_SlowDataBuffer<int>
	{
		/// <summary>
		/// Defines a slow Data Buffer of size length
		/// </summary>
		/// <param name="length"></param>
		public DRM_SlowDataBuffer_int(int length, string caption, string unit) : base(length, caption, unit) { }
		public override string ToString()
		{
			return ToStringIdxMask(IdxlastResult, "F3");
		}
	}

	public class DRM_SlowDataBuffer_dbl : DRM_SlowDataBuffer<double>
	{
		/// <summary>
		/// Defines a slow Data Buffer of size length
		/// </summary>
		/// <param name="length"></param>
		public DRM_SlowDataBuffer_dbl(int length, string caption, string unit) : base(length, caption, unit) { }
		public override string ToStringIdxMask(int i, string Mask)
		{
			double value = GetValue(i);
			return value.ToString(Mask) ?? "";
		}
	}

	public class DRM_SlowDataBuffer_flt : DRM_SlowDataBuffer<float>
	{
		/// <summary>
		/// Defines a slow Data Buffer of size length
		/// </summary>
		/// <param name="length"></param>
		public DRM_SlowDataBuffer_flt(int length, string caption, string unit) : base(length, caption, unit) { }

		public override string ToStringIdxMask(int i, string Mask)
		{
			float value = GetValue(i);
			return value.ToString(Mask) ?? "";
		}

		public override string ToString()
		{
			return ToStringIdxMask(IdxlastResult, "F3");
		}

		/// <summary>
		/// Negative ticks are skipped but still count in the divisor; a zero-length range divides
		/// by zero.
		/// </summary>
		public float Avg(DRM_TickRange r)
		{
			float Sum = 0;
			for (int i = r.From.Tick; i <= r.To.Tick; i++)
			{
				if (i >= 0)
					Sum += D[i % Lenght];
			}
			return Sum / r.Length.Tick;
		}
	}
}
