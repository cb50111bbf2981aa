/*
 * GotResultWR holds one two-channel measurement: voltage and current per channel (Ch), resistance
 * per channel (ChR), temperatures, flags and the measurement parameters. Average reduces a list of
 * results. It averages each channel through Ch.Avg and ChR.Avg and takes the remaining context
 * from the first element. ToString writes a comma-separated line in which values the measurement
 * mode marks as invalid are left empty. Every instance snapshots the latest temperatures on
 * construction, so creating one depends on TemperatureReader and on DeviceControlDev's current
 * parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using static Peldetix.Device.Driver.Lib.Extensions.Color.Extension;
using static Peldetix.Device.Driver.Lib.Mathematics.Statistics;
using static Peldetix.Device.Driver.DrabeDex.Devices.DrabeDexFormatter;

using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.Temperature;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
	public class GotResultWR : GotResult
	{
		public class Ch
		{
			public char Name;
			public double I;
			public double U;
			public char GainU=' ';
			public char GainI=' ';
			public double QualI;
			public double QualU;

			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("U{0}={1} I{0}={2}  ({3}/{4})",Name,U,I,QualU,QualI);
				return sb.ToString();
			}


			public static Ch Avg(ICollection<GotResultWR> lst, Func<GotResultWR, Ch> ch)
			{
				if (lst == null || lst.Count == 0)
				{
					return new Ch();
				}

				Ch sample = ch.Invoke(lst.First());
				Ch ch_avg = new Ch { Name = sample.Name, GainU = sample.GainU, GainI = sample.GainI };
				foreach (var e in lst)
				{
					var c = ch.Invoke(e);

					ch_avg.U += c.U;
					ch_avg.I += c.I;
				}
				ch_avg.QualU = StdDev_ResoDigits<GotResultWR>(lst, l => ch.Invoke(l).U);
				ch_avg.QualI = StdDev_ResoDigits<GotResultWR>(lst, l => ch.Invoke(l).I);
				ch_avg.U /= lst.Count;
				ch_avg.I/= lst.Count;

				return ch_avg;
			}
		}
		public class ChR
		{
			public char Name;
			public double U;
			public double I;
			public double R;
			public char Isrc;
			public double QualR;

			public string Relais;
			public Transformer.RelaisCodeBase RelCode;
			public eQualityColor Stability;

			public double ConvertVal = Double.NaN;
			public string ConvertUnit = string.Empty;
			public override string ToString()
			{
				StringBuilder sb = new StringBuilder();
				sb.AppendFormat("R{0}{1}={2}", Name, Isrc, R);
				return sb.ToString();
			}
			public static ChR Avg(ICollection<GotResultWR> lst, Func<GotResultWR, ChR> ch)
			{
				if (lst == null || lst.Count == 0)
				{
					return new ChR();
				}

				ChR sample = ch.Invoke(lst.First());
				ChR ch_avg = new ChR { Name = sample.Name , Isrc= sample.Isrc};
				foreach(var e in lst)
				{
					var c = ch.Invoke(e);
				
					ch_avg.U += c.U;
					ch_avg.I += c.I;
				}
				var (stdDev, avg, reso, Max) = Peldetix.Device.Driver.Lib.Mathematics.Statistics.StdDev_Avg_Reso<GotResultWR>(lst, r => ch.Invoke(r).R);
				var R = avg;
				double QualR = Max;
				ch_avg.QualR = QualR;
				ch_avg.R = R;

				ch_avg.Relais = sample.Relais;
				ch_avg.RelCode = sample.RelCode;
				ch_avg.U /= lst.Count;
				ch_avg.I /= lst.Count;
				return ch_avg;
			}
		}


		public Ch CH_1;
		public Ch CH_2;
		public ChR CHR_1;
		public ChR CHR_2;
		public ResultIntegrate Integrate;
		public string Relais;
		/// <summary>
		/// Slot 0 takes the computed temperature from TempCalc and slots 1 to 5 take the first five
		/// reader values; all slots stay NaN until loaded.
		/// </summary>
		public double[] TempsMeasured = { Double.NaN, Double.NaN, Double.NaN, Double.NaN, Double.NaN, Double.NaN };
		public mAtosMeasurementFlgs MeasFlgs;

		public double Tempcalc;
		public Transformer.TrafoCombinationsKZ TrafoCombiKZ;
		public WRMeasureParameter MeasParameter;
		public string Phase { get; set; }
		/// <summary>
		/// Name of the result within a self-test point: "R1" first measurement, "R2" the one after
		/// the clean command.
		/// </summary>
		public string CauseName { get; set; }

		/// <summary>
		/// Runs LoadTemperaturValues, so every construction, including derived empty results, reads
		/// the global temperature reader.
		/// </summary>
		public GotResultWR()
		{
			CH_1 = new Ch() { Name = '1' };
			CH_2 = new Ch() { Name = '2' };
			CHR_1 = new ChR() { Name = '1' };
			CHR_2 = new ChR() { Name = '2' };
			MeasFlgs = new mAtosMeasurementFlgs();
			this.LoadTemperaturValues();
		}

		/// <summary>
		/// Berechnet Durchschnitt
		/// </summary>
		/// <param name="lst">Liste der Messungen</param>
		/// <param name="f">Selector für die zu mittelnde Eigenschaft z.B.: e=>e.CHR_1.R</param>
		public static double Avg(ICollection<GotResultWR> lst, Func<GotResultWR, double> f)
		{
			if (lst == null || lst.Count == 0)
			{
				return 0;
			}

			double val = 0;
			foreach (var e in lst)
			{
				val += f(e);
			}
			val /= lst.Count;
			return val;
		}

		/// <summary>
		/// Mittelwert aus einer Menge von Messungeng.
		/// </summary>
		public static GotResultWR Average(ICollection<GotResultWR> lst)
		{
			// The list must hold at least one element, because First throws otherwise.
			GotResultWR first = lst.First();

			GotResultWR lastRes = new GotResultWR
			{
				MeasParameter = first.MeasParameter,
				Phase = first.Phase,
				TrafoCombiKZ = first.TrafoCombiKZ,
				MeasFlgs = first.MeasFlgs,
				CH_1 = Ch.Avg(lst, e => e.CH_1),
				CH_2 = Ch.Avg(lst, e => e.CH_2),
				CHR_1 = ChR.Avg(lst, e => e.CHR_1),
				CHR_2 = ChR.Avg(lst, e => e.CHR_2),
				Tempcalc = first.Tempcalc
			};
			// The start time comes from the first element; the relative time is averaged and
			// truncated to whole milliseconds.
			lastRes.SetTime( lst.Count > 0 ? first.Time : 0, (int)Avg(lst, e => e.RelTime_ms));
			lastRes.Integrate = first.Integrate;

			// Values are copied into the new result's own array, while Integrate and MeasFlgs stay
			// shared references to the first element's objects.
			for (int i = 0; i < first.TempsMeasured.Length; i++)
			{
				lastRes.TempsMeasured[i] = first.TempsMeasured[i];
			}
			return lastRes;
		}


		/// <summary>
		/// Field order is R1, R2, U1, U2, I1, I2, then their qualities in the same order, then four
		/// gain characters. MeasParameter must be set; a null MeasMode falls back to HLhl.
		/// </summary>
		public StringBuilder ToString(StringBuilder sb)
		{
			if (sb == null)
			{
				sb = new StringBuilder();
			}

			mAtosMeasMode mode= MeasParameter.MeasMode ?? mAtosMeasMode.HLhl;
			sb.Append(mode.WR_R1valid ? $"{CHR_1.R}," : ",");
			sb.Append(mode.WR_R2valid ? $"{CHR_2.R}," : ",");
			sb.Append(mode.WR_U1valid ? $"{CH_1.U}," : ",");
			sb.Append(mode.WR_U2valid ? $"{CH_2.U}," : ",");
			sb.Append(mode.WR_I1valid ? $"{CH_1.I}," : ",");
			sb.Append(mode.WR_I2valid ? $"{CH_2.I}," : ",");

			sb.Append(mode.WR_R1valid ? $"{CHR_1.QualR}," : ",");
			sb.Append(mode.WR_R2valid ? $"{CHR_2.QualR}," : ",");
			sb.Append(mode.WR_U1valid ? $"{CH_1.QualU}," : ",");
			sb.Append(mode.WR_U2valid ? $"{CH_2.QualU}," : ",");
			sb.Append(mode.WR_I1valid ? $"{CH_1.QualI}," : ",");
			sb.Append(mode.WR_I2valid ? $"{CH_2.QualI}," : ",");
			// Each quality already ends with a comma, so the leading comma here produces one empty
			// column before the gain characters.
			sb.Append($",{CH_1.GainU}{CH_2.GainU}{CH_1.GainI}{CH_2.GainI}");

			return sb;
		}

		public override string ToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append($"{RelTime_s:F2}, ");
			this.ToString(sb);
			return sb.ToString();
		}
		public string TempToString()
		{
			StringBuilder sb = new StringBuilder();

			sb.Append($"Temp:({Fmt_Temp.Format(this.Tempcalc)})");
			for (int i = 0; i <= 5; i++)
			{
				sb.Append(",");
				sb.Append(Fmt_Temp.Format(this.TempsMeasured[i]));
			}
			return sb.ToString();
		}

		/// <summary>
		/// Marker result with NaN values and both bClear and bFirst set; its new flags object
		/// replaces the one the constructor made.
		/// </summary>
		public static GotResultWR GotResultWRClear(string ph)
		{
			return new GotResultWREmpty {
				Phase = ph, 
				MeasFlgs = new mAtosMeasurementFlgs { bClear = true,bFirst=true } 
			};
		}
		public static GotResultWR GotResultWRClear()
		{
			return GotResultWRClear("*");
		}

		/// <summary>
		/// Aus dem TemperaturReader die aktuellen Messwerte übernehmen
		/// </summary>
		public void LoadTemperaturValues()
		{
			this.LoadTemperaturValues(TemperatureReader.Instance.GetLastTemperatures().Temperatures);
		}

		/// <summary>
		/// Übernimmt die übergebenen Temperaturen in die lokalen Fields
		/// Achtung: DeviceControlDev.Instance.ActualParameterWR.TempCalc muss aktuall sein
		/// </summary>
		public void LoadTemperaturValues(double[] ActualTemperatures)
		{
			// With fewer than five values the previous contents stay unchanged, which is NaN on a
			// fresh instance; values beyond the fifth are ignored.
			if (ActualTemperatures == null || ActualTemperatures.Length < 5)
			{
				return;
			}
			// DeviceControlDev's ActualParameterWR must exist; TempE is taken only when its
			// TempCalc is set.
			WRTempCalc tempcalc = DeviceControlDev.GetInstance().ActualParameterWR.TempCalc;
			if (tempcalc != null)
			{
				TempsMeasured[0] = tempcalc.TempE;
			}
			else
			{
				TempsMeasured[0] = Double.NaN;
			}
			TempsMeasured[1] = ActualTemperatures[0];
			TempsMeasured[2] = ActualTemperatures[1];
			TempsMeasured[3] = ActualTemperatures[2];
			TempsMeasured[4] = ActualTemperatures[3];
			TempsMeasured[5] = ActualTemperatures[4];
		}
	}
}
