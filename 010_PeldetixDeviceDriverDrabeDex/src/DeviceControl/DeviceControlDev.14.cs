using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

using static Peldetix.Device.Driver.Lib.DeviceControl.DebouncingAssistant;

using Peldetix.Device.Driver.Lib.DeviceControl;
using TR = Peldetix.Device.TransformerTable.Transformer.RelaisCode;
using TRC = Peldetix.Device.TransformerTable.Transformer.RelaisCodeH;
using TRX = Peldetix.Device.TransformerTable.Transformer.RelaisCodeX;
using System.Diagnostics.CodeAnalysis;
using Peldetix.Device.Driver.DrabeDex.Devices;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.DeviceControlDev;
using Peldetix.Device.Driver.DrabeDex.Protocol;
using Peldetix.Device.TransformerTable.Transformer;
using static Peldetix.Device.Driver.Lib.DeviceControl.DebouncingAssistant.Values;
using static Peldetix.Device.TransformerTable.Transformer.FullConfigurationVerification;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
	public partial class DeviceControlDev : IDisposable, IDeviceControl
	{
		public static Options Option = new Options(true);
		public static TRC H1_H0_S2_0 = new("H1-0/S2-0", "H1-H0");
		public static TRC H2_H0_S3_0 = new("H2-0/S3-0", "H2-H0");
		/// <summary>
		/// Each three-phase code is built from two single-phase codes, so H1_H0_S2_0 and H2_H0_S3_0
		/// must be declared above it; a static field read before its initializer runs is still
		/// null.
		/// </summary>
		public static TRC H3_H0_S1_0 = new("H3-0/S1-0", "H3-H0", H1_H0_S2_0, H2_H0_S3_0);
		public static TRC H0_H1_S0_2 = new("H0-1/S0-2", "H0-H1");
		public static TRC H0_H2_S0_3 = new("H0-2/S0-3", "H0-H2");
		/// <summary>
		/// Same pattern as H3_H0_S1_0: the two component codes are declared on the two lines above
		/// so they are initialized first.
		/// </summary>
		public static TRC H0_H3_S0_1 = new("H0-3/S0-1", "H0-H3", H0_H1_S0_2, H0_H2_S0_3);
		public static TRC H1_H0_S3_0 = new("H1-0/S3-0", "H1-H0");
		public static TRC H2_H0_S1_0 = new("H2-0/S1-0", "H2-H0");
		public static TRC H3_H0_S2_0 = new("H3-0/S2-0", "H3-H0", H1_H0_S3_0, H2_H0_S1_0);
		public static TRC H0_H1_S0_3 = new("H0-1/S0-3", "H0-H1");
		public static TRC H0_H2_S0_1 = new("H0-2/S0-1", "H0-H2");
		public static TRC H0_H3_S0_2 = new("H0-3/S0-2", "H0-H3", H0_H1_S0_3, H0_H2_S0_1);
		public static TRC H1_H2_S1_2 = new("H1-2/S1-2", "H1-H2");
		public static TRC H1_H2_S3_2 = new("H1-2/S3-2", "H1-H2");
		public static TRC H2_H3_S1_3 = new("H2-3/S1-3", "H2-H3");
		/// <summary>
		/// The components here are H1-2/S3-2 and H2-3/S1-3, not the H1-2/S1-2 code declared above;
		/// field order still has to keep both before this line.
		/// </summary>
		public static TRC H1_H3_S1_2 = new("H1-3/S1-2", "H1-H3", H1_H2_S3_2, H2_H3_S1_3);
		public static TRC H1_H2_S1_3 = new("H1-2/S1-3", "H1-H2");
		public static TRC H2_H3_S2_1 = new("H2-3/S2-1", "H2-H3");
		public static TRC H1_H3_S2_3 = new("H1-3/S2-3", "H1-H3", H1_H2_S1_3, H2_H3_S2_1);
		public static TRC H2_H1_S3_1 = new("H2-1/S3-1", "H2-H1");
		public static TRC H3_H2_S1_2 = new("H3-2/S1-2", "H3-H2");
		public static TRC H3_H1_S3_2 = new("H3-1/S3-2", "H3-H1", H2_H1_S3_1, H3_H2_S1_2);
		public static TRC H2_H1_S2_3 = new("H2-1/S2-3", "H2-H1");
		public static TRC H3_H2_S3_1 = new("H3-2/S3-1", "H3-H2");
		public static TRC H3_H1_S2_1 = new("H3-1/S2-1", "H3-H1", H2_H1_S2_3, H3_H2_S3_1);
		/// <summary>
		/// T3 and T4 differ only in name; both pass 4 and null for the last two arguments.
		/// </summary>
		public static strWinding Winding_T3 = new("T3", "T3", "", "", 4, null);
		public static strWinding Winding_T4 = new("T4", "T4", "", "", 4, null);
		public static TRX X___ = new("", "", true);
		/// <summary>
		/// Both sides of the combination use the same winding, so these describe a single winding
		/// measured against itself.
		/// </summary>
		static readonly strWindingCombi Tr3 = new(Winding_T3, Winding_T3, 3, VectorGroups.Ukn);
		static readonly strWindingCombi Tr4 = new(Winding_T4, Winding_T4, 3, VectorGroups.Ukn);
		/// <summary>
		/// Each magnetic balance set has four relay combinations numbered 0, 1, 6 and 7, always
		/// with the empty X side X___.
		/// </summary>
		public static TrafoCombinations MagBalD12 = new(Tr3, measTR2TR.Meas_TR, eTR2VR.TR_12, new RelaisCombination[]
		{
			new(0, H1_H2_S3_2, X___), new(1, H1_H2_S1_3, X___), new(6, H2_H1_S2_3, X___), new(7, H2_H1_S3_1, X___)
		});
		public static TrafoCombinations MagBalD13 = new(Tr3, measTR2TR.Meas_TR, eTR2VR.TR_12, new RelaisCombination[]
		{
			new(0, H1_H3_S1_2, X___), new(1, H1_H3_S2_3, X___), new(6, H3_H1_S2_1, X___), new(7, H3_H1_S3_2, X___)
		});
		/// <summary>
		/// Entries 6 and 7 are the same codes as in MagBalD13; only entries 0 and 1 differ.
		/// </summary>
		public static TrafoCombinations MagBalY = new(Tr3, measTR2TR.Meas_TR, eTR2VR.TR_12, new RelaisCombination[]
		{
			new(0, H2_H3_S2_1, X___), new(1, H2_H3_S1_3, X___), new(6, H3_H1_S2_1, X___), new(7, H3_H1_S3_2, X___)
		});
		/// <summary>
		/// The four-terminal balance uses the Tr4 winding and H0-referenced codes instead of
		/// phase-to-phase codes.
		/// </summary>
		public static TrafoCombinations MagBal4 = new(Tr4, measTR2TR.Meas_TR, eTR2VR.TR_12, new RelaisCombination[]
		{
			new(0, H1_H0_S2_0, X___), new(1, H1_H0_S3_0, X___), new(6, H0_H1_S0_2, X___), new(7, H0_H1_S0_3, X___)
		});
		/// <summary>
		/// This combination is not part of any TrafoCombinations set declared in this file.
		/// </summary>
		static readonly RelaisCombination Cal_HiZ_1212 = new(0, H1_H2_S1_2, X___);
		/// <summary>
		/// Numbers 1 and 11 pair the H1-H23 code with X1-X2 and X1-X3, using three-phase induction
		/// and the 3P-3p search.
		/// </summary>
		public static TrafoCombinations Gen_Combi_TrafoGen = new(strWindingCombi.Combi_3P3p, measTR2TR.Meas_TR, eTR2VR.TR_12, new RelaisCombination[]
		{
			new(1, TRC.H1_H23, TRX.X1_X2),
			new(11, TRC.H1_H23, TRX.X1_X3)
		}, eFlux.Induction3Ph, Kennzahlsuche.KZS_3P_3p);
		/// <summary>
		/// The arguments 0.01 and 4 match the "1%/4s" label that describes the stability rule.
		/// </summary>
		public static WRStabilityAssistant WRQual_Demag { get; } = new(0.01, 4, "1%/4s");
		public static WRMeasureTime DemagSingle = new WRMeasureSingle("demag", 4000, 100, 100, 0);
		/// <summary>
		/// Both demagnetisation steps pass 1 to CreateStep_Itest and differ only in the flag: true
		/// for the premagnetising cycle, false for the measuring cycle.
		/// </summary>
		public static WRDemagSteps.Step Ref_Cycle_Premag = WRDemagSteps.Step.CreateStep_Itest(1, true);
		public static WRDemagSteps.Step Ref_Cycle_Meas = WRDemagSteps.Step.CreateStep_Itest(1, false);

		/// <summary>
		/// Ignore is never read in this method. request is passed by ref, but only its step and
		/// ongotresult are read here.
		/// </summary>
		void en([Optional, DefaultParameterValue(false)] bool Ignore, ref bi request)
		{
			// If the status handler yields no result, the method returns before Phase, the relay
			// settings or the callback are touched, so the callback never sees a null result.
			MainStatusHandlerWR(true, false, out var final);
			if (final is null) return;
			// Phase must be set before applySettings and the callback so both see the step this
			// result belongs to.
			final.Phase = request.step.Step;

			// When RelSettings is null the settings step is skipped and the result is still
			// delivered.
			RelSettings?.applySettings(final);

			request.ongotresult?.Invoke(final);
		}

		public static partial class MAtosFlgs
		{
			/// <summary>
			/// The first byte of every flag key selects the board: Main, TR or BB.
			/// </summary>
			const byte Main = 0, TR = 1, BB = 2;
			/// <summary>
			/// Key layout is board, then two bytes with bit 0x80 always set. A byte that holds only
			/// 0x80 carries no flag bit; the flag bit is ORed into the other byte.
			/// </summary>
			public static readonly BoolFlag WR_IIC_Fail = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x4)]));    /* Really an error: Not conditioned by any configuration parameter */
			public static readonly BoolFlag WR_E2PROM_Fail = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x2)]));  /* Really an error: Not conditioned by any configuration parameter */
			public static readonly BoolFlag WR_MUX_E2PROM_Fail = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x1)]));
			public static readonly BoolFlag WR_Fatal = new(Key([Main, (byte)(0x80 | 0x10), (byte)0x80]));
			public static readonly BoolFlag WR_POR = new(Key([Main, (byte)(0x80 | 0x04), (byte)0x80]));
			public static readonly BoolFlag WR_WatchdogMain = new(Key([Main, (byte)(0x80 | 0x08), (byte)0x80]));
			public static readonly BoolFlag WR_RD_Chain = new(Key([Main, (byte)(0x80 | 0x01), (byte)0x80]));     /* Really an error: Not conditioned by any configuration parameter */
			public static readonly BoolFlag WR_ProcResult = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x40)]));  /* When on we know the proc was ended successfully/unsuccessfully */
			public static readonly BoolFlag WR_ProtSenseH = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x20)]));  /* As combination with WR_ProtRelH shows what protection pin happened */
			public static readonly BoolFlag WR_ProtSenseX = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x10)]));  /* As combination with WR_ProtRelX shows what protection pin happened */
			public static readonly BoolFlag WR_ProcRunning = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x08)]));  /* Remote says measure started */
			public static readonly BoolFlag WR_EndOfProc = new(Key([Main, (byte)(0x80 | 0x02), (byte)0x80]));
			public static readonly BoolFlag WR_FanError = new(Key([Main, (byte)(0x80 | 0x40), (byte)0x80]));
			public static readonly BoolFlag WR_BoosterEn = new(Key([Main, (byte)(0x80 | 0x20), (byte)0x80]));
			/// <summary>
			/// Here both bytes carry flag bits. Several keys in this class are identical, for
			/// example WR_IIC_Fail, WR_TRACPwr and WR_ShBypL, so flags with the same key cannot be
			/// told apart by key alone.
			/// </summary>
			public static readonly BoolFlag WR_TC_K1 = new(Key([Main, (byte)(0x80 | 0x80), (byte)(0x80 | 0x20)]));
			public static readonly BoolFlag WR_TC_K2 = new(Key([Main, (byte)(0x80 | 0x80), (byte)(0x80 | 0x10)]));
			/// <summary>
			/// 0x80 | 0x80 equals 0x80, so this key's bytes match the plain 0x80 pattern used for
			/// the "no flag bit" byte in other keys.
			/// </summary>
			public static readonly BoolFlag WR_FanNotConnected = new(Key([Main, (byte)(0x80 | 0x80), (byte)(0x80 | 0x80)]));
			public static readonly BoolFlag WR_CurrentProbeAvailable = new(Key([Main, (byte)(0x80 | 0x80), (byte)(0x80 | 0x01)]));
			public static readonly BoolFlag WR_Unsafe = new(Key([Main, (byte)(0x80 | 0x80), (byte)(0x80 | 0x08)]));
			public static readonly BoolFlag WR_UnsafeIntern = new(Key([Main, (byte)(0x80 | 0x02), (byte)(0x80 | 0x80)]));
			public static readonly BoolFlag WR_ModeTest = new(Key([Main, (byte)(0x80 | 0x80), (byte)(0x80 | 0x40)]));
			public static readonly BoolFlag WR_ModeCalib = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x80)]));
			public static readonly BoolFlag WR_Emergency = new(Key([Main, (byte)(0x80 | 0x80), (byte)(0x80 | 0x02)]));
			public static readonly BoolFlag WR_Uncalib = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x02)]));
			public static readonly BoolFlag WR_TRACPwr = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x04)]));
			public static readonly BoolFlag WR_RampH = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x02)]));
			public static readonly BoolFlag WR_RampL = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x01)]));
			public static readonly BoolFlag WR_ShBypH = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x08)]));
			public static readonly BoolFlag WR_ShBypL = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x04)]));
			public static readonly BoolFlag WR_DiodeH = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x20)]));
			public static readonly BoolFlag WR_DiodeL = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x10)]));
			public static readonly BoolFlag WR_PS_ACOk = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x20)]));
			public static readonly BoolFlag WR_PS_Ready = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x10)]));
			public static readonly BoolFlag WR_PS_D = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x08)]));
			public static readonly BoolFlag WR_PS_C = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x04)]));
			public static readonly BoolFlag WR_PS_B = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x02)]));
			public static readonly BoolFlag WR_PS_A = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x01)]));
			public static readonly BoolFlag WR_ProtRel_H = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x20)]));
			public static readonly BoolFlag WR_ProtRel_X = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x10)]));
			public static readonly BoolFlag WR_LineVolt = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x02)]));
			public static readonly BoolFlag WR_WarnLamp = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x01)]));
			public static readonly BoolFlag WR_OverTemp = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x08)]));
			public static readonly BoolFlag WR_UUOffsetX = new(Key([Main, (byte)0x80, (byte)(0x80 | 0x04)]));
			public static readonly BoolFlag TR_IIC_fail = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x80)]));   /*Warning:something wrong,No errorhandling*/
			public static readonly BoolFlag TR_E2PROM_Fail = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x40)]));   /* Really an error: Not conditioned by any configuration parameter */
			public static readonly BoolFlag TR_RD_Chain = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x08)]));   /* Really an error: Not conditioned by any configuration parameter */
			public static readonly BoolFlag TR_Fatal = new(Key([TR, (byte)(0x80 | 0x10), (byte)0x80]));
			public static readonly BoolFlag TR_POR = new(Key([TR, (byte)(0x80 | 0x04), (byte)0x80]));
			public static readonly BoolFlag TR_Watchdog = new(Key([TR, (byte)(0x80 | 0x08), (byte)0x80]));
			public static readonly BoolFlag TR_EndOfProc = new(Key([TR, (byte)(0x80 | 0x02), (byte)0x80]));   /* When on we can start reading */
			public static readonly BoolFlag TR_ProcRunning = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x80)]));   /* Remote says measure started */
			public static readonly BoolFlag TR_ProcResult = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x40)]));   /* When on we know the proc was ended successfully/unsuccessfully */
			public static readonly BoolFlag TR_OverloadN = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x20)]));   /* MEASUREMENT overload */
			public static readonly BoolFlag TR_OverloadX = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x10)]));   /* Same as OverloadN */
			public static readonly BoolFlag TR_SyncExt = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x02)]));   /* Shows if the syncronization is done in local or remote*/
			public static readonly BoolFlag TR_ACSigOn = new(Key([TR, (byte)(0x80 | 0x80), (byte)(0x80 | 0x08)]));
			public static readonly BoolFlag TR_ACSigRamp = new(Key([TR, (byte)(0x80 | 0x80), (byte)(0x80 | 0x04)]));
			public static readonly BoolFlag TR_ACSigStby = new(Key([TR, (byte)(0x80 | 0x80), (byte)(0x80 | 0x02)]));
			public static readonly BoolFlag TR_ACClipping = new(Key([TR, (byte)(0x80 | 0x80), (byte)(0x80 | 0x01)]));
			public static readonly BoolFlag TR_SettingsChanged = new(Key([TR, (byte)(0x80 | 0x80), (byte)(0x80 | 0x20)]));
			public static readonly BoolFlag TR_NewResult1s = new(Key([TR, (byte)(0x80 | 0x80), (byte)(0x80 | 0x10)]));
			public static readonly BoolFlag TR_Uncalib = new(Key([TR, (byte)(0x80 | 0x20), (byte)(0x80 | 0x80)]));
			public static readonly BoolFlag TR_Test = new(Key([TR, (byte)(0x80 | 0x80), (byte)(0x80 | 0x02)]));
			public static readonly BoolFlag TR_Calibrating = new(Key([TR, (byte)(0x80 | 0x80), (byte)(0x80 | 0x40)]));
			public static readonly BoolFlag TR_Emergency_pressed = new(Key([TR, (byte)(0x80 | 0x40), (byte)(0x80 | 0x80)]));
			public static readonly BoolFlag TR_Prt_XOff = new(Key([TR, (byte)(0x80 | 0x80), (byte)(0x80 | 0x04)]));
			public static readonly BoolFlag TR_NorInvAuto = new(Key([TR, (byte)(0x80 | 0x80), (byte)(0x80 | 0x10)]));
			public static readonly BoolFlag TR_RelCalib = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x20)]));
			public static readonly BoolFlag TR_RelInvHX = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x80)]));
			public static readonly BoolFlag TR_RelGainH = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x10)]));
			public static readonly BoolFlag TR_RelGainX = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x08)]));
			public static readonly BoolFlag TR_AdcFraming = new(Key([TR, (byte)0x80, (byte)(0x80 | 0x04)]));
			/// <summary>
			/// Unlike the other keys, the middle byte here is 0 without the 0x80 bit.
			/// </summary>
			public static readonly BoolFlag BB_TempProbeMissing = new(Key([BB, 0, 0x80]));
			/// <summary>
			/// The group lists only part of the WR flags: the error, reset, watchdog, processing
			/// and fan flags, WR_WarnLamp, WR_OverTemp and WR_UUOffsetX are left out.
			/// </summary>
			public static readonly BoolFlagGroup AllWRFlag = new
			(
					WR_TC_K1,
					WR_TC_K2,
					WR_FanNotConnected,
					WR_CurrentProbeAvailable,
					WR_Unsafe,
					WR_UnsafeIntern,
					WR_ModeTest,
					WR_ModeCalib,
					WR_Emergency,
					WR_Uncalib,
					WR_TRACPwr,
					WR_RampH,
					WR_RampL,
					WR_ShBypH,
					WR_ShBypL,
					WR_DiodeH,
					WR_DiodeL,
					WR_PS_ACOk,
					WR_PS_Ready,
					WR_PS_D,
					WR_PS_C,
					WR_PS_B,
					WR_PS_A,
					WR_ProtRel_H,
					WR_ProtRel_X,
					WR_LineVolt
			)
			{ Name = nameof(AllWRFlag) };
			/// <summary>
			/// TR_ACSigOn, TR_ACSigRamp, TR_Test, TR_Emergency_pressed, TR_Prt_XOff, TR_NorInvAuto
			/// and the relay and ADC flags are not in this group.
			/// </summary>
			public static readonly BoolFlagGroup AllTRFlag = new
					(
							TR_IIC_fail,
							TR_E2PROM_Fail,
							TR_RD_Chain,
							TR_Fatal,
							TR_POR,
							TR_Watchdog,
							TR_EndOfProc,
							TR_ProcRunning,
							TR_ProcResult,
							TR_OverloadN,
							TR_OverloadX,
							TR_SyncExt,
							TR_ACSigStby,
							TR_ACClipping,
							TR_SettingsChanged,
							TR_NewResult1s,
							TR_Uncalib,
							TR_Calibrating
					)
			{ Name = nameof(AllTRFlag) };

			/// <summary>
			/// Reports a failed reset as an ErrRespNotOk message through the shared instance, with
			/// msg as the text and an empty third argument.
			/// </summary>
			static void ResetFail(string msg)
			{
				GetInstance().SendInfo(Peldetix.Device.Driver.Lib.DeviceControl.DCMessage.ErrRespNotOk, msg, "");
			}
		}
	}
}
