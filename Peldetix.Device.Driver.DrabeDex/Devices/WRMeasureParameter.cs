/*
 * Collects the instrument command objects for one winding resistance run into one object, which is
 * either reset to idle defaults by Invalidate or filled by type from a list of commands. The
 * timing part is a WRMeasureTime hierarchy. Its constructor turns millisecond times into tick
 * counts of the receive sampling interval. CreateMeasureTime parses a text command into single,
 * continuous, next-phase or interval modes, and the ToString overrides write strings that parse
 * back to the same times. Executing a timing mode runs only its sampling-interval command.
 */
using System;
using System.Linq;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.DeviceControlDev;
using Peldetix.Device.Driver.DrabeDex.DRM;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex.Devices
{
	public class WRMeasureParameter
	{
		public mAtosNameplate Nameplate;
		public mAtosTapChanger TapChanger;
		public WRMeasureTime MeasureTime;
		public WRTPFilter TPFilter;
		public WRStabilityAssistant StabilityAssistant;
		public mAtosMeasMode MeasMode;

		public WRRelaisReverser RelaisReverser;
		public WRRelaisH RelH;
		public WRRelaisX RelX;
		public WRPS_H PSH;
		public WRPS_L PSL;
		public WRPSUtest_H UtestH;
		public WRPSUtest_L UtestL;
		public WRPSTestCurrent_H ItestH;
		public WRPSTestCurrent_L ItestL;
		public WRTempCalc TempCalc;
		public WRConverterBase_H ConverterH;
		public WRConverterBase_L ConverterL;
		public WRUUAutoInvert UuAutoInvert;
		public WRTimeOffset TimeOffset;
		public WRUU1Gain UU1Gain;
		public WRUU2Gain UU2Gain;

		public mAtosGoParameter GoParameter;
		public mAtosGoStep GoStep;
		public mAtosCaption Caption;
		public WRDemag Demag;
		public WRRelByName RelaysByName;

		public TapControllerParameter TapControllerParameter;
		public DRM_Config DrmConfig;

		/// <summary>
		/// '1' divides 0.000005 by the H test current and '2' divides it by the L test current; any
		/// other character returns the bare constant. For example, an Itest of 2.0 with '1' gives
		/// 0.0000025.
		/// </summary>
		public double LimitAbs_R(char HL)
		{
			switch (HL)
			{
				case '1':
					return 0.000005 / ItestH.Itest;
				case '2':
					return 0.000005 / ItestL.Itest;
				default:
					return 0.000005;
			}
		}

		public WRMeasureParameter()
		{
			Invalidate();
		}

		/// <summary>
		/// Each command is stored in the field that matches its runtime type. Commands of other
		/// types are ignored, and a later command of the same type overwrites an earlier one.
		/// Invalidate is not called here, so every field not supplied keeps its default null or
		/// zero value.
		/// </summary>
		public WRMeasureParameter(params mATOSCommand[] cmds)
		{
			foreach (mATOSCommand c in cmds)
			  {
				switch (c)
				{
					case mAtosMeasMode m:							MeasMode = m;			break;
					case WRRelaisH m:								RelH = m;				break;
					case WRRelaisX m:								RelX = m;				break;
					case WRPS_H m:									PSH = m;				break;
					case WRPS_L m:									PSL = m;				break;
					case WRPSUtest_H m:								UtestH = m;				break;
					case WRPSUtest_L m:								UtestL = m;				break;
					case WRPSTestCurrent_H m:						ItestH = m;				break;
					case WRPSTestCurrent_L m:						ItestL = m;				break;
					case mAtosGoParameter m:						GoParameter = m;		break;
					case mAtosCaption m:							Caption = m;			break;
					case WRUU1Gain m:								UU1Gain = m;			break;
					case WRUU2Gain m:								UU2Gain = m;			break;
					case WRStabilityAssistant m:					StabilityAssistant = m;	break;
					case WRDemag m:									Demag = m;				break;
					case WRTempCalc m:								TempCalc = m;			break;
					case WRTimeOffset m:							TimeOffset = m;			break;
					case mAtosNameplate m:							Nameplate = m;			break;
				}
			 }
		}

		/// <summary>
		/// Nameplate, TapChanger, GoStep, RelaysByName, TapControllerParameter and DrmConfig are
		/// not touched here and keep their previous values. MeasureTime, Demag, GoParameter and
		/// both converters are left null.
		/// </summary>
		public void Invalidate()
		{
			MeasMode			= mAtosMeasMode.idle;

			RelaisReverser		= WRRelaisReverser.AlwaysNormal;
			RelH				= WRRelaisH.RelIdle;
			RelX				= WRRelaisX.RelIdle;
			PSH					= new WRPS_H();
			PSL					= new WRPS_L();
			ItestH				= new WRPSTestCurrent_H(1.0, false);
			ItestL				= new WRPSTestCurrent_L(1.0, false);
			UtestH				= new WRPSUtest_H(true);
			UtestL				= new WRPSUtest_L();
			UU1Gain				= WRUU1Gain.Gain_Uauto;
			UU2Gain				= WRUU2Gain.Gain_Uauto;
			Caption				= new mAtosCaption("");
			MeasureTime			= null;
			TPFilter			= WRTPFilter.TP_No;
			StabilityAssistant	= WRStabilityAssistant.WRQual_NoTest;
			Demag				= null;
			GoParameter			= null;
			TempCalc			= WRTempCalc.WRTemp_None;
			ConverterH			= null;
			ConverterL			= null;
			TimeOffset			= WRTimeOffset.SyncMeasurement;
			UuAutoInvert		= WRUUAutoInvert.PM_AutoInv_Off;
		}
	}

	public class WRMeasureTime : mATOSCommand
	{
		public int ReportingRate_ms { get; }
		public int ReportingRate_rxticks { get; }
		public int ReportingRate_ticks { get; }
		public int MeasureTime_ms { get; }
		public int AverageTime_ms { get; }
		public int AverageTime_ticks { get; }

		public int AverageTimeHalf_ticks { get; }
		public int StoreEvent_ReportTicks { get; }
		public int NumOfStores { get; }
		public int Stable2SampleDelay_ticks { get; }
		public int SlopeLength { get; }
		public bool ChangeTap_after_Store;
		public bool NextPhase { get; protected set; }
		public bool Intervall_Normal => this is WRMeasureIntervall && !ChangeTap_after_Store;
		public bool Intervall_GoTap => ChangeTap_after_Store;
		public bool FixIntervallTime { get; set; }
		public static bool EndHold { get; set; }

		public WRMeasureTime(string caption, int measureTime_ms, int averageTime_ms, int numOfStores, int rxAverageTime_ms = 0, int reportingRate_ms = 0)
		{
			// Zero or negative values fall back to 200 ms sampling and 1000 ms reporting, which
			// also keeps the divisors below nonzero.
			if (rxAverageTime_ms <= 0) rxAverageTime_ms = 200;
			if (reportingRate_ms <= 0) reportingRate_ms = 1000;
			ReportingRate_rxticks = reportingRate_ms / rxAverageTime_ms;
			ReportingRate_ms = reportingRate_ms;
			AverageTime_ms = averageTime_ms;
			RX_SmplTime = new WRMeasIntervall(rxAverageTime_ms);
			MeasureTime_ms = measureTime_ms;
			ReportingRate_ticks = ReportingRate_ms / rxAverageTime_ms;
			// All tick counts use integer division by the sampling interval. With the Single
			// defaults (5000 ms measure, 2000 ms average, 200 ms sampling), the half average is
			// 1000/200 = 5 ticks and the full average is 11 ticks; the full average is always odd.
			AverageTimeHalf_ticks = (averageTime_ms/2) / rxAverageTime_ms;
			AverageTime_ticks = (AverageTimeHalf_ticks * 2) + 1;
			Stable2SampleDelay_ticks = 1000 / rxAverageTime_ms;
			// Continuous modes pass int.MaxValue as the measure time, and that value is kept
			// rather than divided. Otherwise 5000 ms at 1000 ms reporting gives 5 report ticks.
			StoreEvent_ReportTicks = measureTime_ms == int.MaxValue ? int.MaxValue : (measureTime_ms / ReportingRate_ms);
			// The slope length is always odd and is taken from one second of samples: at 200 ms,
			// 1000/400 = 2, which gives 5.
			SlopeLength = ((1000 / (2 * rxAverageTime_ms)) * 2) + 1;
			NumOfStores = numOfStores;
			Set(caption);
		}

		public WRMeasIntervall RX_SmplTime { get; }

		#region mATOSCommandOverride
		/// <summary>
		/// Executing a timing mode runs only the interval command built from the receive sampling
		/// time.
		/// </summary>
		public override Peldetix.Device.Driver.Lib.SerialDriver.RYI_Responds ExecCommand()
			=> RX_SmplTime.ExecCommand();
		#endregion //mATOSCommandOverride

		public static WRMeasureTime CreateMeasureTime(string cmd)
		{
			// Tokens are upper-cased and split on single spaces. An "A" token sets the average in
			// seconds, a token containing "X" sets the number of stores, and a token containing
			// "S" sets the measure or interval time in seconds. Tokens that fail to parse, such as
			// "SINGLE" (which contains S), leave the defaults. For "I 10x 2s A1" this gives 10
			// stores of 2000 ms with a 1000 ms average.
			string[] parts = cmd.ToUpper().Split(' ');
			int averageTime_ms = 2000;
			int rzAvgCount = 1;
			int rxAvgTime_ms = 1000;
			foreach (string part in parts)
			{
				if (part.StartsWith("A"))
				{
					if (int.TryParse(part.Replace("A", ""), out int t))
						averageTime_ms = 1000 * t;
				}
				else if (part.Contains("X"))
				{
					if (int.TryParse(part.Replace("X", ""), out int c))
						rzAvgCount = c;
				}
				else if (part.Contains("S"))
				{
					if (int.TryParse(part.Replace("S", ""), out int s))
						rxAvgTime_ms = 1000 * s;
				}
			}
			// The first token picks the mode. "IF" sets a fixed interval time and "IH" sets a tap
			// change after each store. In single mode the "S" value becomes the measure time,
			// while sampling and reporting fall back to their defaults.
			switch (parts[0])
			{
				case "INT":
				case "IH":
				case "IF":
				case "I":    return new WRMeasureIntervall(cmd, rxAvgTime_ms, rzAvgCount, averageTime_ms)
				{
					FixIntervallTime      = parts[0] == "IF",
					ChangeTap_after_Store = parts[0] == "IH"
				};
				case "SINGLE":
				case "S":	return new WRMeasureSingle	(cmd, rxAvgTime_ms, averageTime_ms,0 ,0);
				case "GOCONT":return new WRMeasureSingleCont();
				case "CONT":
				case "C":	return new WRMeasureCont	(cmd, averageTime_ms);
				case "GONEXT":return new WRMeasureNext	();
			}
			// Unknown or empty commands return the shared GoNext instance instead of a new object.
			return GoNext;
		}

		/// <summary>
		/// These static instances are shared by every caller, so a settable member such as
		/// FixIntervallTime changed on one of them is seen by all.
		/// </summary>
		public static WRMeasureTime Single = new WRMeasureSingle("Single", 5000, 2000);
		public static WRMeasureSingleCont GoCont = new WRMeasureSingleCont();
		public static WRMeasureNext GoNext = new WRMeasureNext();

		public static object[] All = new object[] 
			{"Single", "Single 4s A1", "Single 10s A0", "S 10s A5", "Cont A2", "Cont A4", "Cont A10", "IF 20x 10s A2", "IF 20x 10s A10", "IF 10x 5s",  "I 5x 10s", "I 20x 5s", "I 10x 2s A1", "I 10x 2s A1",  "IH 5x 10s", "IH 5x 5s" };

		/// <summary>
		/// Rounds a count to the form n*10+1 with n at least 1: 5 and 11 give 11, and 25 gives 21.
		/// </summary>
		public int RoundTox1(int count)
		{
			return Round2sec(count) * 10 + 1;
		}
		public int Round2sec(int count)
		{
			if (count < 11)
				return 1;
			return (count -1 ) / 10;
		}
	}
	
	public class WRMeasureSingle : WRMeasureTime
	{
		public WRMeasureSingle(string Caption, int Measuretime_ms, int averagetime_ms, int RxSampling_ms = 0, int ReportingRate = 0): base(Caption, Measuretime_ms, averagetime_ms, 1, RxSampling_ms, ReportingRate) { }

		public WRMeasureSingle(): base("Single", 5000, 2000, 1, 0, 0) { }

		/// <summary>
		/// The result parses back through CreateMeasureTime; for example, the defaults give "S 5s
		/// A2". Sub-second parts are lost by integer division.
		/// </summary>
		public override string ToString()
		{
			return $"S {MeasureTime_ms/1000}s A{AverageTime_ms/1000}";
		}
	}

	public class WRMeasureCont : WRMeasureTime 
	{
		public WRMeasureCont() : base("Cont", int.MaxValue, 2000, 1, 0, 0) { }
		public WRMeasureCont(string Caption, int averageTime_ms): base (Caption, int.MaxValue, averageTime_ms, 1, 0, 0) { }
		/// <summary>
		/// Only the average time is copied from the given mode.
		/// </summary>
		public WRMeasureCont(WRMeasureTime single): base ("Cont", int.MaxValue, single.AverageTime_ms, 1, 0, 0) { }

		public override string ToString()
		{
			return $"Cont A{AverageTime_ms/1000}";
		}
	}

	public class WRMeasureSingleCont: WRMeasureCont{public WRMeasureSingleCont():base(){}}
	public class WRMeasureNext: WRMeasureCont
	{
		/// <summary>
		/// These are the only modes shown that set NextPhase.
		/// </summary>
		public WRMeasureNext():base(){NextPhase=true;}
		public WRMeasureNext(WRMeasureTime cont):base(cont){NextPhase=true;}
	}

	public class WRMeasureIntervall: WRMeasureTime
	{
		public bool isModeSingle = false;
		public WRMeasureIntervall(string Caption, int Intervall_ms, int NumOfMeasures, int averageTime_ms): base(Caption, Intervall_ms, averageTime_ms, NumOfMeasures, 0, 0) { }

		public override string ToString()
		{
			string m = "I";
			if (ChangeTap_after_Store) m = "IH";
			else if (FixIntervallTime) m = "IF";

			// The double space produces an empty token when parsed, which matches no prefix and is
			// ignored, so the string round-trips.
			return $"{m}  {NumOfStores}x {MeasureTime_ms/1000}s A{AverageTime_ms / 1000}";
		}
	}
}
