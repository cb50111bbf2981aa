// Second copy of DeviceControlDev.MAtosFlgs (flags keyed with Key([...]) and 0x80 bytes).
// Left out of the build (see the csproj): DeviceControlDev.MAtosFlgs.cs holds the copy that is built; ResetFail stays in DeviceControlDev.RelayCombinations.cs.
using Peldetix.Device.Driver.Lib.DeviceControl;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
	public partial class DeviceControlDev
	{
		public static partial class MAtosFlgs
		{
			/// <summary>
			/// The first byte of every key below is one of these three constants and matches the
			/// flag's prefix: WR_ flags use Main, TR_ flags use TR, and the single BB_ flag uses
			/// BB. The groups AllWRFlag and AllTRFlag are listed by hand, not built from this byte,
			/// so a new flag must be added to a group explicitly.
			/// </summary>
			const byte Main = 0, TR = 1, BB = 2;
			/// <summary>
			/// Each flag is one static BoolFlag built from a three-byte collection expression
			/// passed to Key, and every caller shares that same instance. In every WR_ and TR_ key,
			/// both trailing bytes have 0x80 ORed in, so none of those bytes is below 0x80.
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
			/// WR_TC_K1 opens the run that AllWRFlag takes over in declaration order, down to
			/// WR_LineVolt. The WR flags above this line are not in that group, and neither are
			/// WR_WarnLamp, WR_OverTemp and WR_UUOffsetX below it.
			/// </summary>
			public static readonly BoolFlag WR_TC_K1 = new(Key([Main, (byte)(0x80 | 0x80), (byte)(0x80 | 0x20)]));
			public static readonly BoolFlag WR_TC_K2 = new(Key([Main, (byte)(0x80 | 0x80), (byte)(0x80 | 0x10)]));
			/// <summary>
			/// (byte)(0x80 | 0x80) evaluates to 0x80, the same byte as a plain (byte)0x80, so both
			/// trailing bytes of this key come out as 0x80.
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
			/// <summary>
			/// The TR_ flags start here, all with TR as the first byte. AllTRFlag takes 18 of them
			/// in declaration order. It leaves out TR_ACSigOn, TR_ACSigRamp, TR_Test,
			/// TR_Emergency_pressed, TR_Prt_XOff, TR_NorInvAuto, and TR_RelCalib through
			/// TR_AdcFraming.
			/// </summary>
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
			/// BB_TempProbeMissing is the only BB flag and belongs to neither group. Its middle
			/// byte is a plain 0, which makes it the one key here whose middle byte lacks 0x80.
			/// Static readonly fields of one type declaration are initialized in textual order, so
			/// AllWRFlag, declared next, finds every WR_ field above it already built. Moving the
			/// group above a member it lists would hand the group that member's unbuilt default
			/// value. The object initializer sets Name to "AllWRFlag" after the constructor runs.
			/// </summary>
			public static readonly BoolFlag BB_TempProbeMissing = new(Key([BB, 0, 0x80]));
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
			/// AllTRFlag also lists its flags by field and must stay below all of them so they are
			/// initialized first. Its Name comes from nameof, so it is "AllTRFlag" and follows a
			/// rename of the field. The group takes no WR_ or BB_ flag.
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
		}
	}
}
