/*
 * Records demagnetisation runs as a tree. A header per run owns its cycles, created through
 * NewCycle. Each cycle owns its sample details, created through AddData. Details refer back to
 * their cycle, and cycles to their header, for shared values. Integrals inside a cycle are
 * relative; absolute values add the cycle's start integral. ToCSV renders the tree as
 * tab-separated text: one summary row per cycle, then a details block showing up to 20 cycles side
 * by side.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

using static Peldetix.Device.Driver.DrabeDex.Devices.DrabeDexFormatter;

using Peldetix.Device.Driver.DrabeDex.Devices;


namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
	/// <summary>
	/// Common base for the header, cycle and detail records.
	/// </summary>
	public class GotResultWRDemag : GotResult
	{
	}


	/// <summary>
	/// Raw Result für die Entmagnetisierung
	/// </summary>
	[DebuggerDisplay("RelTime_s={this.RelTime_s.ToString(\"F2\")},IntUi_dt={IntUi_dt.ToString(\"F4\")},Uavg={Uavg.ToString(\"F4\")}, Iavg={Iavg }, Flags={MeasFlgs}")]
	public class GotResultWRDemagResults : GotResultWRDemag
	{

		public DemagStage DemagStage;
		public double Iavg;
		public double It_end;
		public double Uavg;
		public double Ui;
		public double IntUi_dt;
		public double IntIi_dt;
		/// <summary>
		/// Adds the cycle's start integral, so a start of 0.5 and a local 0.2 give 0.7.
		/// </summary>
		public double IntUi_dt_abs	{ get { return IntUi_dt + Cycle.IntUdt_Astart;  } }
		public mAtosMeasurementFlgs MeasFlgs;

		/// <summary>
		/// Aktueller Zyklus um gemeinsame Daten (für Summenberechnung) abzufragen.
		/// </summary>
		public GotResultWRDemagCycleResults Cycle { get; }

		/// <summary>
		/// Normally created through AddData so that it is also listed in its cycle.
		/// </summary>
		public GotResultWRDemagResults(GotResultWRDemagCycleResults cycle)
		{
			this.Cycle = cycle;
			this.DemagStage = DemagStage.Charging_AB;
			MeasFlgs = new mAtosMeasurementFlgs();
		}

		/// <summary>
		/// Bildet den Header-Abschnitt für eine Sequenz.
		/// Mit mehrfachem Aufruf wird eine Header-Zeile erzeugt
		/// </summary>
		/// <param name="n">Sequenz Nr</param>
		public static string ToStringCSVRHeader(int n)
		{
			// Four tab-terminated columns per cycle number, matching the four columns of
			// ToStringCSVR.
			return $"Iact({n})\tUact({n})\tUi({n})\tIntUidt({n})\t";
		}

		/// <summary>
		/// Bildet die Spalten eines Detail-Eintrags
		/// </summary>
		public static string ToStringCSVR(GotResultWRDemagResults res)
		{
			// A null or skipped sample gives four empty columns so that the later columns stay
			// aligned.
			if (res != null && !res.MeasFlgs.bSkipDemag)
			{
				return $"{res.It_end:F6}\t{res.Uavg:F6}\t{res.Ui:F6}{(res.MeasFlgs.bSkipDemag ? "*" : "")}\t{res.IntUi_dt_abs:F6}\t";
			}
			return $"\t\t\t\t";
		}
	}


	public class GotResultWRDemagHeader : GotResultWRDemag
	{

		public double Rdc_B0;
		public double TR_AB0;
		public int NumOfCycles;
		public double BRem_Start;
		public double BRem_End;

		public WRDemagMode Mode { get; }
		public WRDemagSteps Steps { get; }
		public WRPSTestCurrent StartCurrent { get; }
		public List<GotResultWRDemagCycleResults> demagResultsCycle { get; }
		
		public GotResultWRDemagHeader(WRDemagMode mode, WRDemagSteps steps, WRPSTestCurrent startCurrent)
		{
			this.Mode = mode;
			this.Steps = steps;
			this.StartCurrent = startCurrent;
			demagResultsCycle = new List<GotResultWRDemagCycleResults>();
			this.TR_AB0=Double.NaN;
			this.Rdc_B0 = 0;
			this.BRem_End= Double.NaN;
			this.BRem_Start = Double.NaN;

		}


		/// <summary>
		/// Cycles are listed in call order; the Cycle argument is only stored as a label.
		/// </summary>
		public GotResultWRDemagCycleResults NewCycle(int Cycle)
		{
			GotResultWRDemagCycleResults c = new GotResultWRDemagCycleResults(this, Cycle); ;
			demagResultsCycle.Add(c);
			return c;
		}


		/// <summary>
		/// Unlike the detail formatter, this one adds a caller-given offset to the relative
		/// integral and does not filter skipped samples.
		/// </summary>
		public static string ToStringCSVR(GotResultWRDemagResults res,double IntUdtOffset=0)
		{
			if (res != null)
			{
				return $"{res.It_end:F6}\t{res.Uavg:F6}\t{res.Ui:F6}\t{res.IntUi_dt+IntUdtOffset:F6}\t";
			}
			return $"\t\t\t\t";
		}

		public List<string> ToCSV()
		{
			List<string> sb = new List<string>();

			sb.Add("");
			sb.Add($"Summary  {this.Mode} - {Steps.Caption}");
			sb.Add($"=======");
			sb.Add(GotResultWRDemagCycleResults.ToStringCSVHeader());
			// Always writes 20 summary rows; rows past the recorded cycles show only their number,
			// and cycles beyond 20 are not written.
			for (int i = 0; i < 20; i++)
			{
				if (i < demagResultsCycle.Count)
				{
					sb.Add(demagResultsCycle[i].ToStringCSV());
				}
				else
				{
					sb.Add($"{i + 1}");
				}
			}

			sb.Add("");
			sb.Add($"Details");
			sb.Add($"=======");
			// max counts all details, skipped ones included, while rows are filled from the
			// filtered arrays, so trailing rows can be blank.
			int max = 0;
			StringBuilder sbHeader = new StringBuilder();
			for (int i = 0; i < 20; i++)
			{
				if (i < demagResultsCycle.Count)
				{
					max = Math.Max(max, demagResultsCycle[i].demagResultsDetails.Count);
				}
				sbHeader.Append(GotResultWRDemagResults.ToStringCSVRHeader(i + 1));
			}
			sb.Add($"{sbHeader.ToString()}");
			for (int i = 0; i < max; i++)
			{
				StringBuilder sbLine = new StringBuilder();
				for (int k = 0; k < 20; k++)
				{
					if (k < demagResultsCycle.Count)
					{
						GotResultWRDemagResults[] a = demagResultsCycle[k].demagResultsDetails.Where(e=>!e.MeasFlgs.bSkipDemag).ToArray();
						if (i < a.Length)
						{
							sbLine.Append(GotResultWRDemagResults.ToStringCSVR(a[i]));
						}
						else
						{
							sbLine.Append(GotResultWRDemagResults.ToStringCSVR(null));
						}
					}
					else
					{
						sbLine.Append(GotResultWRDemagResults.ToStringCSVR(null));
					}
				}
				sb.Add( sbLine.ToString());
			}

			// Ends the block with a lone carriage return entry.
			sb.Add("\r");
			return sb;
		}
	}

	public class GotResultWRDemagCycleResults : GotResultWRDemag
	{
		public GotResultWRDemagHeader Header { get; }

		/// <summary>
		/// Index des demagnetisierungs Zyklus
		/// </summary>
		public int Cycle { get; }
		public double Isoll;
		public double Umax;
		public double I_Bc;
		public bool PolNeg;
		public readonly List <GotResultWRDemagResults> demagResultsDetails;
		/// <summary>
		/// Gives -1 for negative polarity and 1 otherwise, as written in the CSV Pol column.
		/// </summary>
		public double Sign { get {return PolNeg ? -1 :1 ; } }

		/// <summary>
		/// Integral Udt am Anfang
		/// </summary>
		public double IntUdt_Astart { get; set; }
		public double IntUdt_AB { get; set; }
		/// <summary>
		/// BC is derived as AB minus AC, so AB 3 and AC 1 give 2; the 0A, 0B and 0C values add the
		/// start integral.
		/// </summary>
		public double IntUdt_BC { get { return IntUdt_AB - IntUdt_AC; } }
		public double IntUdt_AC { get; set; }

		public double IntUdt_0A { get { return IntUdt_Astart; } }
		public double IntUdt_0B { get { return IntUdt_Astart + IntUdt_AB; } }
		public double IntUdt_0C { get { return IntUdt_Astart + IntUdt_AC; } }
		public double IntUdt_AB_soll { get; set; }
		public char Phase;

		public GotResultWRDemagCycleResults(GotResultWRDemagHeader header,int cycle)
		{
			this.Cycle = cycle;
			this.Header = header;
			demagResultsDetails = new List<GotResultWRDemagResults>();
		}

		public GotResultWRDemagResults AddData()
		{
			GotResultWRDemagResults res = new GotResultWRDemagResults(this);
			this.demagResultsDetails.Add(res);
			return res;
		}

		public override string ToString()
		{
			return $"{this.Cycle}, {this.Isoll:F4}, {this.I_Bc:F4}, {this.Header.Rdc_B0:F6}";
		}
		public static string ToStringCSVHeader()
		{
			return $"N  \tTime[s]\t   \tIsoll\tI_Bc\tIntUdt_AB_soll\tUmax\t Rdc_B0\tPol\tTR_0  \tIntUdt_AB\tIntUdt_BC\tIntUdt_AC\tIntUdt_0A\tIntUdt_0B\tIntUdt_0C";
		}

		public string ToStringCSV()
		{
			// Column order matches ToStringCSVHeader; Time comes from the base class, and Rdc_B0
			// and TR_AB0 from the header.
			return $"{Cycle,2}\t{Time:F2}\t \t{Isoll:F3}\t{I_Bc:F4}\t{IntUdt_AB_soll:F2}\t{Umax:F3}\t{Header.Rdc_B0:F6}\t{this.Sign,0}\t{Header.TR_AB0:F2}\t{IntUdt_AB:F2}\t{IntUdt_BC:F2}\t{IntUdt_AC:F2}\t{IntUdt_0A:F2}\t{IntUdt_0B:F2}\t{IntUdt_0C:F2}";
		}

	}
}
