/*
 * Holds nested helper types of DeviceControlDev for WR and DRM measurements: option values kept as
 * high/low-side pairs, a static tap-changer controller driven by a one-second timer, and
 * per-winding test-current correction state. TapController keeps a TapControllerParameter,
 * NextTap_, TcState and a tick countdown in static state. Calls to ActionAfterStore,
 * StartTapAction, ThreadAction and TapInPosition move it from idle to waiting to InPosition, and
 * WRMeasureTime.EndHold is false while a change is pending. TestObject keeps a static
 * TestobjectData whose Wdg entries learn an offset or gain from measured versus set current and
 * apply it to later set points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Timers;
using Peldetix.Device.Driver.Lib.DeviceControl;
using static Peldetix.Device.Driver.Lib.DeviceControl.DCMessage;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
	public partial class DeviceControlDev
	{
		public static partial class MAtosFlgs
		{
			private static void ExceptionInScan(Exception obj)
			{
			}
		}

		#region AdjustCurrent

		/// <summary>
		/// The first non-null result clears Refresh and reads GetInstance().Device once; later
		/// calls do nothing until Refresh is set true again.
		/// </summary>
		public class CorrValues
		{
			public bool Refresh = true;

			public void UpdateValues(GotResultTR results)
			{
				if (results == null) return;
				if (Refresh)
				{
					Refresh = false;
					_ = GetInstance().Device;
				}
			}
		}
		#endregion

		#region Option
		/// <summary>
		/// Pairs a high-side (H) and low-side (L) value; + adds each side separately, so the
		/// default Rcable (0.08, 0.08) plus Rmux (0.04, 0.04) gives Rtot (0.12, 0.12).
		/// </summary>
		public struct HL
		{
			public double H;
			public double L;
			public HL(double h, double l)
			{
				H = h;
				L = l;
			}
			public static HL operator +(HL left, HL right) => new HL(left.H + right.H, left.L + right.L);

			public double SelHL(bool SelectH) => SelectH ? H : L;
		}

		public struct HLbool
		{
			public bool H;
			public bool L;
			public HLbool(bool h, bool l)
			{
				H = h;
				L = l;
			}

			public bool SelHL(bool SelectH) => SelectH ? H : L;
		}




		public class Options
		{
			/// <summary>
			/// Nullable so that null can mean "not given": LoadOptions copies only non-null fields.
			/// </summary>
			public bool? AdjustCurrentAtChargingOnce;
			public double? AdjustMaxDevToSkipCorrection;
			public bool? AdjustCurrentAfterMeasurement;
			public bool? AdjustCurrent;
			public bool? CheckOvercurrentHX;
			public bool? RestartWithoutBooster;
			public double? Uhmax_hx;
			public double? Uhmax_x;
			public double? Uxmin_hx;
			public bool? DemagUsePreviousRH;
			public HL Rcable = new HL(0.08, 0.08);
			public HL Rmux = new HL(0.04, 0.04);

			public HL Rtot => Rcable + Rmux;

			/// <summary>
			/// Reads Option rather than this object; the mux part is chosen by WR_H and the cable
			/// part by WR_U1valid, so with default values the result is 0.12 in every mode.
			/// </summary>
			public double RtotCalc(mAtosMeasMode measmode)
			{
				return Option.Rmux.SelHL(measmode.WR_H) + Option.Rcable.SelHL(measmode.WR_U1valid);
			}

			public HLbool WR_SmoothStart;
			public HL WR_H_SmoothStart_Ilim = new HL(5, 30);
			public bool? WR_TrafoH_with_ProtectHigh;

			public HL DRM_PSImax = new HL(6.3, 24);
			public double? Demag_Booster_when_HigherThan_Vs;
			public bool? DRM_MonitorTriggerSequence;

			/// <summary>
			/// Without defaults every nullable field stays null, while the HL fields keep their
			/// initializers.
			/// </summary>
			public Options(bool DefaultValues = false)
			{
				if (DefaultValues)
					DefaultOptions();
			}

			/// <summary>
			/// Gives every nullable field a value; Rmux, WR_H_SmoothStart_Ilim and DRM_PSImax keep
			/// their initializers.
			/// </summary>
			public void DefaultOptions()
			{
				AdjustMaxDevToSkipCorrection = 0.03;
				Uhmax_hx = 50;
				Uhmax_x = 300;
				Uxmin_hx = 0.3;
				Rcable = new HL(0.08, 0.08);
				WR_TrafoH_with_ProtectHigh = false;
				DemagUsePreviousRH = false;
				Demag_Booster_when_HigherThan_Vs = 300;
				WR_SmoothStart = new HLbool(false, false);
				AdjustCurrentAtChargingOnce = false;
				AdjustCurrentAfterMeasurement = false;
				AdjustCurrent = false;
				RestartWithoutBooster = false;
				CheckOvercurrentHX = false;
				DRM_MonitorTriggerSequence = false;
			}


			/// <summary>
			/// Walks all fields of this type through reflection, copies each non-null value from
			/// opt into this object and logs it as name='value'. HL and HLbool fields are structs,
			/// never null, so they are always copied.
			/// </summary>
			public void LoadOptions(Options opt, Action<string> msg)
			{
				if (opt == null) return;
				var sb = new StringBuilder();
				sb.Append("Option: ");
				var t = GetType();
				foreach (var (fld, Val) in from fld in t.GetRuntimeFields()
										   let Val = fld.GetValue(opt)
										   where Val != null
										   select (fld, Val))
				{
					sb.Append($"{fld.Name}='{Val}';");
					fld.SetValue(this, Val);
				}
				msg?.Invoke(sb.ToString());

			}

			/// <summary>
			/// Formats a message for each field of this object whose value is still null.
			/// </summary>
			public void CheckConfig()
			{
				var t = GetType();
				foreach (var fld in t.GetRuntimeFields().Where(fld => fld.GetValue(this) is null))
				{
					_ = $"Option '{fld.Name}' has no default Value";
				}
			}

			/// <summary>
			/// Caps Itest at the side's limit only when smooth start is on for that side. With
			/// smooth start on for H, Itest 10 on 'H' becomes 5; on 'L' the limit is 30, so 10
			/// passes. Any Side other than 'H' selects L.
			/// </summary>
			public double WR_H_SmoothStartCurrentCorrection(char Side, double Itest)
			{
				return WR_SmoothStart.SelHL(Side == 'H') && Itest > Option.WR_H_SmoothStart_Ilim.SelHL(Side == 'H') ? Option.WR_H_SmoothStart_Ilim.SelHL(Side == 'H') : Itest;
			}

		}
		#endregion


		#region TapController

		public class TapControllerParameter
		{
			public double Delay_s;
			public double PulseDuration;
			public double MovingTime;
			public TapControllerType ControllerType;
			public TapChangerType ChangerType;
			public TapControllerDir Direction;
			public bool AutoReverse;
			public MeasureType MeasureType;
			public bool AutoStepOrder;
			public int ActualTap;
			public int TapCount;
			public bool DiscontinuityCheck;
			/// <summary>
			/// Parse1 defaults give 0 + 5 = 5 s, which callers round to timer ticks.
			/// </summary>
			public double TotalTime => Delay_s + MovingTime;
			public int RecoveryTime { get; set; }

			/// <summary>
			/// Counts taps from ActualTap (zero-based) to the end of travel inclusive: with
			/// TapCount 10 and ActualTap 3, Up gives 7 (3..9) and Dn gives 4 (3..0).
			/// </summary>
			private int _NumberOfTapsToMeasure
			{
				get
				{
					if (Direction == TapControllerDir.Up)
					{
						return TapCount - ActualTap;
					}
					else
					{
						return ActualTap + 1;
					}
				}
			}

			/// <summary>
			/// AutoReverse adds one full pass over all taps: 7 + 10 = 17 in the example above.
			/// </summary>
			public int NumberOfTapsToMeasure
			{
				get
				{
					var np = _NumberOfTapsToMeasure;
					if (AutoReverse)
					{
						np = np + TapCount;
					}
					return np;
				}
			}

			/// <summary>
			/// Each pass has one transition fewer than taps: 6 + 9 = 15 in the same example.
			/// </summary>
			public int NumberOfTransistionsToMeasure
			{
				get
				{
					var np = _NumberOfTapsToMeasure - 1;
					if (AutoReverse)
					{
						np = np + TapCount - 1;
					}
					return np;
				}
			}

			/// <summary>
			/// Lists the same zero-based taps that _NumberOfTapsToMeasure counts, without the
			/// AutoReverse pass.
			/// </summary>
			public List<int> TapsToMeasure
			{
				get
				{
					var li = new List<int>();
					if (Direction == TapControllerDir.Up)
					{
						for (int i = ActualTap; i < TapCount; i++)
						{
							li.Add(i);
						}
					}
					else
					{
						for (int i = ActualTap; i >= 0; i--)
						{
							li.Add(i);
						}
					}
					return li;
				}
			}

			public static IEnumerable<object> StepOrder(IEnumerable<object> steps, TapControllerParameter para)
			{
				// A null parameter keeps the given order.
				if ((para != null) && (para.isReverseStepOrder))
				{
					return steps.Reverse();
				}
				else
				{
					return steps;
				}
			}

			/// <summary>
			/// Alternates with tap parity: ActualTap 3 (shown as tap 4) reverses, ActualTap 2 does
			/// not.
			/// </summary>
			public bool isReverseStepOrder => this.AutoStepOrder && ((this.ActualTap & 1) != 0);

			/// <summary>
			/// Expects "tap,count,..." with a 1-based tap; each flag is found as a substring
			/// anywhere in the uppercased text. A command with fewer than two fields or a
			/// non-numeric tap or count returns null. Because the check is for the single letter A,
			/// a command containing AR also sets AutoStepOrder. MeasureType is left at its default.
			/// </summary>
			public static TapControllerParameter Parse1(string cmd)
			{
				if (string.IsNullOrEmpty(cmd)) return null;
				try
				{
					var ret = new TapControllerParameter();
					var scmd = cmd.ToUpper();
					var Lpara = scmd.Split(',');
					ret.ActualTap = int.Parse(Lpara[0]) - 1;
					ret.TapCount = int.Parse(Lpara[1]);
					ret.Direction = scmd.Contains("UP") ? TapControllerDir.Up : TapControllerDir.Dn;
					ret.ControllerType = scmd.Contains("GU") ? TapControllerType.GUI : TapControllerType.RelTap;
					ret.ChangerType = scmd.Contains("OL") ? TapChangerType.OLTC : TapChangerType.DeTC;
					ret.AutoStepOrder = scmd.Contains('A');
					ret.DiscontinuityCheck = scmd.Contains("DC");
					ret.AutoReverse = scmd.Contains("AR");
					ret.Delay_s = 0;
					ret.PulseDuration = 1;
					ret.MovingTime = 5;
					ret.RecoveryTime = 5;
					return ret;
				}
				catch (Exception)
				{

					return null;
				}
			}

			public override string ToString()
			{
				// Writes the tap back 1-based and shortens the controller type name to its first
				// three letters.
				return $"{ActualTap + 1},{TapCount},{Direction},{ControllerType.ToString().Substring(0, 3),3},{ChangerType,4},{(AutoStepOrder ? "AUTO" : "-")},{(DiscontinuityCheck ? "DC" : "--")}{(AutoReverse ? ",AR" : "")}";
			}

			public string ToString(bool shrt)
			{
				if (!shrt)
				{
					return ToString();
				}
				// Short form drops changer type, step order and DC.
				return $"{ActualTap + 1},{TapCount},{Direction},{ControllerType.ToString().Substring(0, 3),3}{(AutoReverse ? ",AR" : "")}";
			}

			public double Discontinuity_TestLevel = 0.5;

		}

		public static class TapController
		{
			public enum TCState
			{
				idle,
				waiting,
				InPosition
			}
			public static TapControllerParameter Parameter { get; private set; } = null;
			/// <summary>
			/// Ticks once a second on a thread-pool thread, which is why ActivateTapUpDn checks the
			/// current thread name.
			/// </summary>
			private static System.Timers.Timer TapUpDnTimer { get; } = new System.Timers.Timer(1000) { AutoReset = true };
			/// <summary>
			/// Seconds left in a countdown; -1 marks a countdown whose end action has already run.
			/// RemainingTime clamps it at 0.
			/// </summary>
			private static int TimerEvents = 0;
			private static int RemainingTime => Math.Max(0, TimerEvents);
			/// <summary>
			/// Zero-based tap and direction of the next move.
			/// </summary>
			public static (int Tap, TapControllerDir dir) NextTap_ = (0, TapControllerDir.Up);
			public static TCState TcState { get; set; }
			private static void SendInfo(DeviceMessage err, params object[] p) => GetInstance().SendInfo(err, p);

			static TapController()
			{
				TapUpDnTimer.Elapsed += Timer_1s_Tick;
			}

			/// <summary>
			/// A null parameter turns tap control off: the other methods then only set EndHold and
			/// return.
			/// </summary>
			public static void Restart(TapControllerParameter para)
			{
				TcState = TCState.idle;
				Parameter = para;
				if (para == null)
				{
					NextTap_ = (0, TapControllerDir.Up);
				}
				else
				{
					NextTap_ = (para.ActualTap, para.Direction);
					CalcNextTap();
					SendInfo(MAtosMessage.DataTapInPosition, para.ActualTap, $"{para.ActualTap + 1}");
				}
			}

			private static void SendClearMessageGUI(string cmd)
			{
				// All three commands send the same message; only RECOVERY carries the remaining
				// seconds, and any other text sends nothing.
				var ctype = Parameter.ControllerType == TapControllerType.GUI ? "GUI" : "REL";
				switch (cmd)
				{
					case "RECOVERY":
						SendInfo(MAtosMessage.GUIDoChangeTap, Parameter.ActualTap, NextTap_.Tap, cmd,
											 RemainingTime, ctype, $"{Parameter.ActualTap + 1}", $"{NextTap_.Tap + 1}");
						break;

					case "DRM":
						SendInfo(MAtosMessage.GUIDoChangeTap, Parameter.ActualTap, NextTap_.Tap, cmd,
											 0, ctype, $"{Parameter.ActualTap + 1}", $"{NextTap_.Tap + 1}");
						break;

					case "CLEAR":
						SendInfo(MAtosMessage.GUIDoChangeTap, Parameter.ActualTap, NextTap_.Tap, cmd,
											 0, ctype, $"{Parameter.ActualTap + 1}", $"{NextTap_.Tap + 1}");
						break;
				}
			}

			/// <summary>
			/// Counts down once per tick and stops the timer on the tick after the count is already
			/// 0 or -1. With WR and TimerEvents 5, four ticks send progress (4..1), the fifth
			/// reaches 0 and calls TapInPosition, and the sixth stops the timer. With DRM each tick
			/// refreshes the prompt and, at 0, only RelTap pulses the relay.
			/// </summary>
			private static void Timer_1s_Tick(object sender, EventArgs args)
			{

				if (TimerEvents > 0)
				{
					TimerEvents--;
				}
				else
				{
					TapUpDnTimer.Stop();
				}
				switch (Parameter.MeasureType)
				{
					case MeasureType.WR:
						switch (TimerEvents)
						{
							case > 0:
								SendInfoGUI_WR();
								break;

							case 0:
								TapInPosition(true);
								TimerEvents = -1;
								break;

						}
						break;

					case MeasureType.DRM:
						SendInfoGUI_DRM();

						if (TimerEvents == 0)
						{
							if (Parameter.ControllerType == TapControllerType.RelTap)
								ActivateTapUpDn();
							TimerEvents = -1;
						}
						break;
				}

			}

			/// <summary>
			/// Tracks whether the DRM prompt is showing, so that calls alternate between showing
			/// and clearing it.
			/// </summary>
			private static bool MessageShowed = false;
			/// <summary>
			/// For DRM, a first call with showDRM shows the prompt; a call with false while none is
			/// showing completes the tap at once; a call with false while it is showing clears it;
			/// a repeated true does nothing. For WR each call sends QueryChangeTap.
			/// </summary>
			public static void SendQueryChangeTap(bool showDRM)
			{
				switch (Parameter.MeasureType)
				{
					case MeasureType.DRM:
						if (!MessageShowed)
						{
							if (showDRM)
							{
								SendClearMessageGUI("DRM");
								MessageShowed = true;
							}
							else
								TapInPosition(true);
						}
						else
						{
							if (showDRM)
							{ }
							else
							{
								SendClearMessageGUI("CLEAR");
								MessageShowed = false;
							}
						}
						break;

					case MeasureType.WR:
						SendInfo(MAtosMessage.QueryChangeTap, Parameter.ActualTap, NextTap_.Tap, $"{Parameter.ActualTap + 1}", $"{NextTap_.Tap + 1}");
						MessageShowed = false;
						break;
				}
			}

			public static void DRMTriggerFound()
			{
				// Ignored for WR; for DRM the detected trigger counts as the move, so ActualTap
				// advances to NextTap_.
				if (Parameter.MeasureType == MeasureType.DRM)
				{
					TapInPosition(true);
					// The timer stops and TimerEvents is set to -1 so that a pending recovery
					// countdown cannot move the tap a second time.
					TapUpDnTimer.Stop();
					TimerEvents = -1;
				}
			}

			private static void SendInfoGUI_WR()
			{
				// GUI asks the user; RelTap reports the seconds left of the relay move.
				switch (Parameter.ControllerType)
				{
					case TapControllerType.GUI:
						SendQueryChangeTap(true);
						break;

					case TapControllerType.RelTap:
						SendInfo(MAtosMessage.DataTapMoving, Parameter.ActualTap, NextTap_.Tap, TimerEvents, $"{Parameter.ActualTap + 1}", $"{NextTap_.Tap + 1}");
						break;
				}

			}

			private static void SendInfoGUI_DRM()
			{
				if (RemainingTime > 0)
				{
					SendClearMessageGUI("RECOVERY");
				}
				else
				{
					SendClearMessageGUI("DRM");
				}
			}

			/// <summary>
			/// With UpdateNextTap true, NextTap_ becomes the current tap and direction; with false
			/// (from Stop) ActualTap stays and only NextTap_ is recomputed. OLTC also releases
			/// EndHold; DeTC leaves it for ThreadAction. The GUI prompt is cleared in both cases.
			/// </summary>
			public static void TapInPosition(bool UpdateNextTap)
			{
				if (Parameter == null)
				{
					TcState = TCState.idle;
					WRMeasureTime.EndHold = true;
					return;
				}

				if (UpdateNextTap)
				{
					Parameter.ActualTap = NextTap_.Tap;
					Parameter.Direction = NextTap_.dir;
				}
				CalcNextTap();
				switch (Parameter.ChangerType)
				{
					case TapChangerType.DeTC:
						TcState = TCState.InPosition;
						break;
					case TapChangerType.OLTC:
						WRMeasureTime.EndHold = true;
						TcState = TCState.InPosition;
						break;
				}
				SendInfo(MAtosMessage.DataTapInPosition, Parameter.ActualTap, (Parameter.ActualTap + 1).ToString());

				SendClearMessageGUI("CLEAR");

			}

			/// <summary>
			/// Reads only Parameter, so repeated calls give the same result. With AutoReverse and
			/// TapCount 5, Up at 4 gives (3, Dn) and Dn at 0 gives (1, Up); without it Up at 4
			/// stays 4. In the other cases NextTap_.dir keeps its earlier value.
			/// </summary>
			private static void CalcNextTap()
			{
				if (Parameter.AutoReverse)
				{
					switch (Parameter.Direction)
					{

						case TapControllerDir.Up:
							if (Parameter.ActualTap == (Parameter.TapCount - 1))
							{
								NextTap_ = (Parameter.ActualTap - 1, TapControllerDir.Dn);
							}
							else
							{
								NextTap_.Tap = Parameter.ActualTap + 1;
							}
							break;

						case TapControllerDir.Dn:
							if (Parameter.ActualTap == 0)
							{
								NextTap_ = (1, TapControllerDir.Up);
							}
							else
							{
								NextTap_.Tap = Parameter.ActualTap - 1;
							}
							break;
					}
				}
				else
				{
					NextTap_.Tap = Parameter.Direction == TapControllerDir.Up ? Math.Min(Parameter.TapCount - 1, Parameter.ActualTap + 1) : Math.Max(0, Parameter.ActualTap - 1);
				}
			}
			/// <summary>
			/// Resumes ticking from the current TimerEvents.
			/// </summary>
			public static void RestartDownTimer()
			{
				TapUpDnTimer.Start();
			}

			/// <summary>
			/// Pulses the relay in NextTap_.dir. Off the DeviceHandler thread, for example from a
			/// timer tick, the command is queued; on that thread it runs directly.
			/// </summary>
			private static void ActivateTapUpDn()
			{
				var Device = new mAtosTapUpDn("Tap", NextTap_.dir == TapControllerDir.Up, Parameter.Delay_s, Parameter.PulseDuration);

				if (Thread.CurrentThread.Name != "DeviceHandler")
				{
					_this.AsyncCommand.NewCmd(Device.Cmd);
				}
				else
				{
					Device.ExecCommand();
				}
			}


			/// <summary>
			/// Runs after a WR result is stored. With no parameter or with DRM, the hold is
			/// released. An already pending change is left alone, so a second move is not started.
			/// Only OLTC acts here; DeTC changes are started by ThreadAction.
			/// </summary>
			public static void ActionAfterStore()
			{
				if (Parameter == null || Parameter.MeasureType == MeasureType.DRM)
				{
					WRMeasureTime.EndHold = true;
					return;
				}
				if (TcState == TCState.waiting)
				{
					return;
				}

				switch (Parameter.ChangerType)
				{
					case TapChangerType.OLTC:
						{

							switch (Parameter.ControllerType)
							{
								case TapControllerType.GUI:
									// GUI sets no countdown and starts no timer; the wait ends
									// through TapInPosition.
									TcState = TCState.waiting;
									WRMeasureTime.EndHold = false;
									CalcNextTap();
									TimerEvents = 0;
									SendInfoGUI_WR();
									break;

								case TapControllerType.RelTap:
									TcState = TCState.waiting;
									WRMeasureTime.EndHold = false;
									CalcNextTap();
									ActivateTapUpDn();
									// Math.Round rounds halves to even, so 2.5 s gives 2 ticks;
									// the timer calls TapInPosition when the count reaches 0.
									TimerEvents = (int)Math.Round(Parameter.TotalTime);
									SendInfoGUI_WR();
									TapUpDnTimer.Start();
									break;

							}
						}
						break;

					case TapChangerType.DeTC:
						break;
				}
			}

			/// <summary>
			/// DRM only. When First is true the count is 0 and the relay fires on the first tick,
			/// about 1 s later. Otherwise RecoveryTime seconds (5 after Parse1) are shown as
			/// RECOVERY first; a negative value is clamped to 0.
			/// </summary>
			public static void StartTapAction(bool First)
			{
				if (Parameter == null || Parameter.MeasureType == MeasureType.WR)
				{
					WRMeasureTime.EndHold = true;
					return;
				}
				if (TcState != TCState.waiting)
				{
					{
						TcState = TCState.waiting;

						WRMeasureTime.EndHold = false;
						CalcNextTap();
						TimerEvents = Math.Max(0, First ? 0 : Parameter.RecoveryTime);
						SendInfoGUI_DRM();
						TapUpDnTimer.Start();
					}
				}
			}

			/// <summary>
			/// Returns true when measuring may go on: no parameter, or a position just reached,
			/// which is consumed by going back to idle. In idle, DeTC starts a change (GUI prompts;
			/// RelTap pulses the relay on this thread and starts the countdown) and returns false;
			/// any other combination returns false without changing state.
			/// </summary>
			public static bool ThreadAction()
			{
				if (Parameter == null) return true;

				switch (TcState)
				{
					case TCState.idle:
						if (Parameter.ControllerType == TapControllerType.GUI && Parameter.ChangerType == TapChangerType.DeTC)
						{
							TcState = TCState.waiting;
							CalcNextTap();
							SendInfoGUI_WR();
						}
						else if (Parameter.ControllerType == TapControllerType.RelTap && Parameter.ChangerType == TapChangerType.DeTC)
						{
							TcState = TCState.waiting;
							// Here the relay moves in NextTap_.dir, as in ActivateTapUpDn, so an
							// AutoReverse turn is followed.
							CalcNextTap();
							var Device = new mAtosTapUpDn("Tap", NextTap_.dir == TapControllerDir.Up, Parameter.Delay_s, Parameter.PulseDuration);
							Device.ExecCommand();
							CalcNextTap();
							TimerEvents = (int)Math.Round(Parameter.TotalTime);
							SendInfoGUI_WR();
							TapUpDnTimer.Start();
						}
						return false;

					case TCState.waiting:
						return false;

					case TCState.InPosition:
						TcState = TCState.idle;
						break;
				}

				return true;
			}

			public static void Stop()
			{
				// Only a GUI wait is ended: ActualTap is kept, the state becomes InPosition and
				// the prompt is cleared.
				if (Parameter?.ControllerType == TapControllerType.GUI && TcState == TCState.waiting)
				{
					TapUpDnTimer.Stop();
					TapInPosition(false);
				}
			}
		}

		#endregion

		#region TestObject


		/// <summary>
		/// Per test object state: correction for each winding, turns ratio, booster flag and demag
		/// values.
		/// </summary>
		public class TestobjectData
		{
			public Wdg H;
			public Wdg L;

			public TestobjectData()
			{
				H = new Wdg('H');
				L = new Wdg('L');
			}


			public bool DisableHBooster { get; private set; } = false;

			/// <summary>
			/// NaN until one of the WR_TR_SetValue overloads sets it.
			/// </summary>
			public double TR = double.NaN;
			public double TRSiFactor = double.NaN;
			public bool TRfromNamePlate;


			public void Booster(bool disableBooster, string Msg)
			{

				this.DisableHBooster = disableBooster;


			}

			public DemagInfo Demag = new();

			/// <summary>
			/// SetICorrection records set versus measured current after a measurement; the next
			/// GetICorrection folds that pending record into Iofs or Icorr once (Imeas_last_NEW)
			/// and applies the result.
			/// </summary>
			public class Wdg
			{
				public char CH;

				public bool CorrectedOnce;

				public bool Imeas_last_NEW;
				public double Imeas_last;
				public double Iset_last;

				public double R;
				public double Icorr;
				public double Iofs;
				public double FactorLimitU;


				public Wdg(char ch)
				{
					CH = ch;
					Reset();
				}

				public bool Valid { get; set; }

				public void Reset()
				{
					Valid = false;
					Imeas_last_NEW = false;
					Imeas_last = double.NaN;
					Iset_last = double.NaN;
					Icorr = 1;
					FactorLimitU = double.NaN;
					R = 0;
					Iofs = 0;
					CorrectedOnce = false;
				}

				public double UmaxLim => (CH == 'H') ? 38.400000000000006 : 9.600000000000001;


				/// <summary>
				/// Offset changes smaller than this are ignored: 0.003 for H and 0.01 for L.
				/// </summary>
				private double MinOfsDiff => (CH == 'H') ? 0.003 : 0.01;
				/// <summary>
				/// Grows with resistance, capped at R = 25: R 0 gives 1, R 10 gives 1 + 10/50 =
				/// 1.2, and the largest is 1 + 25/65 ≈ 1.385.
				/// </summary>
				private double FactorRcomp
				{
					get
					{
						if (!Valid)
							return 1;
						var Rcomp = Math.Min(Math.Abs(R), 25);
						return 1 + Rcomp / (40 + Rcomp);
					}
				}

				private double LimitFactor(double f)
				{
					if (double.IsNaN(f))
						return 1;

					// Bounds the factor to [0.95, 0.25 + FactorRcomp], for example [0.95, 1.45] at
					// R 10; NaN gives 1.
					return Math.Max(Math.Min(f, 0.25 + FactorRcomp), 0.95);
				}

				private double LimitOffset(double f)
				{
					if (double.IsNaN(f))
						return 0;
					// Bounds the offset to [-0.015, 0.025]; NaN gives 0.
					return Math.Max(Math.Min(f, 0.025), -0.015);
				}

				/// <summary>
				/// The range is chosen by the new Itest. For 0.1 with Iset_last 0.1 and Imeas_last
				/// 0.095 on H, the offset becomes 0.005 and 0.105 is returned. For 10 with
				/// Imeas_last 9, mdev is 0.111; at R 10 fact = 1.133, so 11.33 is returned. A null
				/// AdjustMaxDevToSkipCorrection makes the comparison false, so Icorr is left as it
				/// is.
				/// </summary>
				public double GetICorrection(double Itest)
				{
					if (!Valid)
						return Itest;

					switch (Itest)
					{
						case < 0.02:
							return Itest;

						case < 0.2:
							if (Imeas_last_NEW)
							{
								var IofsNew = Iset_last - Imeas_last;
								if (Math.Abs(IofsNew) > MinOfsDiff)
									Iofs += IofsNew;
								Imeas_last_NEW = false;
							}
							Iofs = LimitOffset(Iofs);
							return Itest + Iofs;

						default:
							if (Imeas_last_NEW)
							{
								var mdev = (Iset_last / Imeas_last - 1);
								if (Math.Abs(mdev) > Option.AdjustMaxDevToSkipCorrection)
								{
									var fact = 1 + (mdev * FactorRcomp);
									if (!double.IsNaN(FactorLimitU) && fact > FactorLimitU)
										fact = FactorLimitU;
									Icorr *= fact;
								}
								Imeas_last_NEW = false;
							}
							Icorr = LimitFactor(Icorr);

							return Itest * Icorr;
					}
				}

				/// <summary>
				/// Stores the pending record and returns Imeas/Iset - 1 for the gain range, or 0
				/// otherwise. A zero Iact makes R infinite, which FactorRcomp caps at 25.
				/// FactorLimitU caps one step of Icorr growth at Uset/Uact, for example 38/30 ≈
				/// 1.267.
				/// </summary>
				public double SetICorrection(double iset, double Iact, double Uset, double Uact)
				{
					switch (iset)
					{
						case < 0.02:
							return 0;

						case < 0.2:
							R = Math.Abs(Uact / Iact);
							Imeas_last = Iact;
							Iset_last = iset;
							Imeas_last_NEW = true;
							Valid = true;
							FactorLimitU = 1;
							return 0;

						default:
							R = Math.Abs(Uact / Iact);
							Imeas_last = Iact;
							Iset_last = iset;
							Imeas_last_NEW = true;
							Valid = true;
							FactorLimitU = Uset / Uact;
							return (Imeas_last / Iset_last) - 1;
					}

				}

				/// <summary>
				/// Set currents below 0.02 are never recorded, so the text shows the last recorded
				/// range.
				/// </summary>
				public string CorrString()
				{
					if (!Valid)
						return $"I{CH} -";
					if (Iset_last < 0.2)
						return $"I{CH}={Imeas_last:F3} Ofs={Iofs:F3}";
					else
						return $"I{CH}={Imeas_last:F3} Corr={Icorr:F3}";
				}

			}

			public class DemagInfo
			{
				public double LastMaxFlux;
				public double LastRh;
			}
		}



		public partial class TestObject
		{


			public static string NameplateID;

			/// <summary>
			/// Shared by all static members below; it is replaced as a whole by Clear.
			/// </summary>
			public static TestobjectData DUT = new();

			public static void Clear()
			{
				DUT = new();

			}

			/// <summary>
			/// A missing nameplate or a different ID creates a new DUT; a null nameplate does so on
			/// every call. A winding is then reset when the requested current differs from the last
			/// set current by more than 0.01: 10 to 10.005 is kept, 10 to 10.5 resets. After a
			/// reset Iset_last is NaN, so the comparison is false and no further reset follows.
			/// </summary>
			public static void ClearCond(WRMeasureParameter para)
			{
				if (para.Nameplate == null || para.Nameplate.NameplateID != NameplateID)
				{
					Clear();
					NameplateID = para.Nameplate?.NameplateID;
				}

				if (para.ItestH != null && Math.Abs(para.ItestH.Itest - DUT.H.Iset_last) > 0.01)
				{ DUT.H.Reset(); }
				if (para.ItestL != null && Math.Abs(para.ItestL.Itest - DUT.L.Iset_last) > 0.01)
				{ DUT.L.Reset(); }
			}

			#region Booster
			public static bool isHBoosterDisabled
			{
				get
				{
					// RestartWithoutBooster true forces false; null counts as not true.
					if (Option.RestartWithoutBooster == true || DUT is null)
						return false;
					else
						return DUT.DisableHBooster;
				}
			}

			#endregion


			#region AdjustCurrent

			/// <summary>
			/// Returns the corrected current itself, not a factor. With AdjustCurrent off or null,
			/// or an unknown side, Itest comes back unchanged.
			/// </summary>
			public static double WR_Iset_GetCorrectionFactor(char ps, double Itest)
			{
				if (Option.AdjustCurrent != true || DUT is null)
					return Itest;

				var Icor = ps switch
				{
					'H' => DUT.H.GetICorrection(Itest),
					'L' => DUT.L.GetICorrection(Itest),
					_ => Itest,
				};

				return Icor;
			}

			public static void WR_Iact_SetValues(GotResultWR res, GotResultStatus stat)
			{
				// Only results flagged to store, or the last one, are used, for each winding
				// measured.
				if (res.MeasFlgs.bStore || res.MeasFlgs.bLast)
				{
					if (res.MeasParameter.MeasMode.WR_H)
					{
						WR_SET_IactH_Corr(res, stat);
					}

					if (res.MeasParameter.MeasMode.WR_L)
					{
						WR_SET_IactL_Corr(res, stat);
					}
				}
			}

			public static bool WR_SET_IactH_Corr(GotResultWR res, GotResultStatus stat)
			{
				// With AdjustCurrentAtChargingOnce, only the first result after a reset or a new
				// DUT is learned.
				if (Option.AdjustCurrentAtChargingOnce == true && DUT.H.CorrectedOnce)
					return false;

				DUT.H.CorrectedOnce = true;


				var Wdgstat = stat.Status['H'];
				// Records Itest after the smooth-start cap against the CH_1 current, with
				// UtestH.Umax and the H output voltage for the limit. Returns true when the
				// deviation exceeds the skip threshold, and never for the offset range, where 0 is
				// returned.
				var corr = DUT.H.SetICorrection(Option.WR_H_SmoothStartCurrentCorrection('H', res.MeasParameter.ItestH.Itest), res.CH_1.I, res.MeasParameter.UtestH.Umax, Wdgstat.Uout);
				return Math.Abs(corr) > Option.AdjustMaxDevToSkipCorrection;

			}

			public static bool WR_SET_IactL_Corr(GotResultWR res, GotResultStatus stat)
			{
				if (Option.AdjustCurrentAtChargingOnce == true && DUT.L.CorrectedOnce)
					return false;
				DUT.L.CorrectedOnce = true;

				var Wdgstat = stat.Status['L'];
				// Same as the H side, using CH_2, ItestL and UtestL.
				var corr = DUT.L.SetICorrection(Option.WR_H_SmoothStartCurrentCorrection('L', res.MeasParameter.ItestL.Itest), res.CH_2.I, res.MeasParameter.UtestL.Umax, Wdgstat.Uout);
				return Math.Abs(corr) > Option.AdjustMaxDevToSkipCorrection;
			}
			#endregion

			#region TR
			public static void WR_TR_SetValue(double VR, Peldetix.Device.TransformerTable.Transformer.TrafoCombinationsKZ tr)
			{
				// A null combination leaves all values unchanged.
				if (tr is null)
					return;

				// Without a nameplate value only the factor is set: 1 for PPPP, otherwise 2.
				if (double.IsNaN(VR))
				{
					DUT.TRSiFactor = tr.PPPN == Transformer.ePPPN.PPPP ? 1 : 2;
				}
				else
				{
					DUT.TR = VR / tr.TrafoCombi.Fak_TR_to_VR;
					DUT.TRfromNamePlate = true;
					DUT.TRSiFactor = tr.TrafoCombi.WindingCombi.TypPrim.Terminals == 4 ? 2 : 1;

					LogMessage($"TR={DUT.TR:F3} from Nameplate");
				}
			}
			/// <summary>
			/// A measured ratio replaces the nameplate one and clears TRfromNamePlate; NaN is
			/// ignored.
			/// </summary>
			public static void WR_TR_SetValue(double TR)
			{
				if (double.IsNaN(TR))
					return;
				if (DUT == null)
					return;
				DUT.TR = TR;
				DUT.TRfromNamePlate = false;


			}
			#endregion

		}
		#endregion




	}
}
