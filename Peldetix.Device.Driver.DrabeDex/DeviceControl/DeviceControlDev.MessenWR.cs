/*
 * Runs winding-resistance (WR) work on the device: StartWRMeasure checks the device state and
 * queues a command sequence on QueCmd, WRMessen runs one measurement job for a TrafoWR, and
 * MessenWR_Demag runs the demagnetisation cycles. MakeCalibWR runs device calibrations, and
 * StartBooster with its timer and flag handler manages a temporary high protection level. The
 * methods share ActState sub-states: WRPowerOn while measuring, WRTest while calibrating, and
 * WRReady restored in every finally block. InitMessenWR wires the flag events and creates the
 * booster timer, so it must run before a booster flag change can arm that timer.
 */
#pragma warning disable IDE0042 // Variable deklarieren

using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Joins;
using System.Reactive.Subjects;
using System.Runtime;
using System.Runtime.Intrinsics.X86;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.ExCept;
using Peldetix.Device.Driver.Lib;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.Lib.SerialDriver;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.Parameters;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl;

public partial class DeviceControlDev : IDisposable, IDeviceControl
{
	/// <summary>
	/// Returns false, after sending an info message, on emergency, when the device is not ready, on
	/// an unusable combination or on an unsupported mode. Emergency is checked before readiness.
	/// Otherwise it queues time sync, master mode, Start, the measurement and Finish, in that
	/// order. combikz is only read by the Trafo_VG and Demag modes.
	/// </summary>
	public bool StartWRMeasure(eWRMeasureMode measureMode, WRMeasureParameter measureParameters,
		Transformer.TrafoCombinationsKZ combikz = null!)
	{
		if (ActState.isErrorEmergency())
		{
			SendInfo(DCMessage.ExcEmergencyPressed);
			return false;
		}

		if (!ActState.isAnyReady())
		{
			SendInfo(MAtosMessage.ExcmAtosNotReady);
			return false;
		}

		switch (measureMode)
		{
			case eWRMeasureMode.RelH_RelX:
				LogMessage($"StartWRMeasure() RelH_RelX: Start {DateTime.Now:hh:mm:ss.fff}");
				QueCmd.NewCmd(MATOSCommands.eCommands.WR_SyncTime, measureParameters.TimeOffset);
				MasterModeWR();
				QueCmd.NewCmd(MATOSCommands.eCommands.Start);
				// Relative mode measures without transformer identification, so TrafoKZ stays
				// null.
				var trafoRelHX = new TrafoWR
				{
					TrafoKZ = null,
					MeasParameter = measureParameters,
					WRMeasureMode = measureMode
				};

				QueCmd.NewCmd(MATOSCommands.eCommands.WR_Messe, trafoRelHX);
				QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
				break;


			case eWRMeasureMode.Trafo_VG:
				// A missing or unknown vector group rejects the request before anything is queued.
				if (combikz == null || combikz.VG == null || combikz.VG.isUnk)
				{
					SendInfo(DCMessage.ErrTRUnknKZ);
					return false;
				}

				LogMessage($"StartWRMeasure() Trafo_VG: Start {DateTime.Now:hh:mm:ss.fff}");
				QueCmd.NewCmd(MATOSCommands.eCommands.WR_SyncTime, measureParameters.TimeOffset);
				MasterModeWR();
				QueCmd.NewCmd(MATOSCommands.eCommands.Start);
				var trafo = new TrafoWR
				{
					TrafoKZ = combikz,
					MeasParameter = measureParameters,
					WRMeasureMode = measureMode
				};
				// With tap-controller parameters, the controller restarts with them and
				// GoParameter is rebuilt from the current one. Its single flag comes from whether
				// MeasureTime is a WRMeasureSingle.
				if (measureParameters.TapControllerParameter != null)
				{
					TapController.Restart(measureParameters.TapControllerParameter);

					measureParameters.GoParameter = new mAtosGoParameter(measureParameters.GoParameter.Caption,
						measureParameters.GoParameter.AllSteps + " ",
						measureParameters.MeasureTime is WRMeasureSingle);

					switch (TapController.Parameter.ChangerType)
					{
						// One WR_Messe is queued per tap, with a WR_TapWait only between
						// measurements. Example: 3 taps gives ii = 2, 1, 0, so the queue is Messe,
						// Wait, Messe, Wait, Messe. A count of 0 queues no measurement.
						case TapChangerType.DeTC:
							var ii = TapController.Parameter.NumberOfTapsToMeasure;
							while (--ii >= 0)
							{
								QueCmd.NewCmd(MATOSCommands.eCommands.WR_Messe, trafo);
								if (ii > 0) QueCmd.NewCmd(MATOSCommands.eCommands.WR_TapWait);
							}

							break;
						case TapChangerType.OLTC:
							// The interval per tap is the longer of measure time and stability
							// time span. For example, 5000 ms and 8000 ms give 8000 ms, repeated
							// for NumberOfTapsToMeasure with a tap change after each store, all in
							// one WR_Messe.
							var timespan = Math.Max(measureParameters.MeasureTime.MeasureTime_ms,
								measureParameters.StabilityAssistant.TimeSpan_ms);

							measureParameters.MeasureTime = new WRMeasureIntervall("GoTap",
								timespan,
								TapController.Parameter.NumberOfTapsToMeasure,
								measureParameters.MeasureTime.AverageTime_ms)
							{
								ChangeTap_after_Store = true,
								isModeSingle = measureParameters.MeasureTime is WRMeasureSingle
							};
							QueCmd.NewCmd(MATOSCommands.eCommands.WR_Messe, trafo);

							break;
					}
				}
				else
				{
					// Restarting with null clears any earlier tap-controller setup before a plain
					// single measurement.
					TapController.Restart(null);
					QueCmd.NewCmd(MATOSCommands.eCommands.WR_Messe, trafo);
				}

				QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
				break;

			case eWRMeasureMode.Demag_TrafoVG:
				if (combikz == null || combikz.VG == null || combikz.VG.isUnk)
				{
					SendInfo(DCMessage.ErrTRUnknKZ);
					return false;
				}

				// Demag is refused up front when the relay table has no combination for this
				// winding, vector group and D13. MessenWR_Demag repeats the check when it runs.
				if (Transformer.TablesWRDemag.FindRelaisCombinationDemag(
					    combikz.TrafoCombi.WindingCombi,
					    combikz.VG,
					    combikz.D13) == null)
				{
					SendInfo(MAtosMessage.DemagNotAllowed);
					return false;
				}

				LogMessage($"StartWRMeasure() Demag: Start  {combikz} {DateTime.Now:hh:mm:ss.fff}");

				QueCmd.NewCmd(MATOSCommands.eCommands.WR_SyncTime, measureParameters.TimeOffset);
				MasterModeWR();
				QueCmd.NewCmd(MATOSCommands.eCommands.Start);
				var trafoDemag = new TrafoWR
				{
					TrafoKZ = combikz,
					MeasParameter = measureParameters,
					WRMeasureMode = measureMode
				};
				// Earlier results are cleared by a queued command before the demag measurement
				// runs.
				QueCmd.NewCmd(MATOSCommands.eCommands.WR_ClearResult, trafoDemag);
				QueCmd.NewCmd(MATOSCommands.eCommands.WR_Messe, trafoDemag);
				QueCmd.NewCmd(MATOSCommands.eCommands.Finish);
				break;

			case eWRMeasureMode.SyncOnly:
				LogMessage($"StartWRMeasure() Sync: Start {DateTime.Now:hh:mm:ss.fff}");
				// This mode only syncs time and sets master mode. It returns early, so
				// OnMeasureStarted is not raised.
				GetInstance().QueCmd.NewCmd(MATOSCommands.eCommands.WR_SyncTime, measureParameters.TimeOffset);
				MasterModeWR();
				return true;

			default:
				SendInfo(MAtosMessage.ExcmAtosNotReady);
				return false;
		}

		// Raised once the commands are queued, not when they finish.
		OnMeasureStarted(EventArgs.Empty);
		return true;
	}

	/// <summary>
	/// Vref/zero calibrations and checks are refused while any of the WR_PS_A to WR_PS_D flags is
	/// set. A run only happens in WR state, and only when forced or when WR_Uncalib is set.
	/// Otherwise it reports the last calibration date.
	/// </summary>
	private void MakeCalibWR(CalibWRParameter calpara)
	{
		var time = new CalibWRTimer();
		var RefCalib = false;

		switch (calpara.CalibType)
		{
			case CalibWRParameter.eCalibType.CalVref:
			case CalibWRParameter.eCalibType.CalZero:
			case CalibWRParameter.eCalibType.CheckVref:
			case CalibWRParameter.eCalibType.CheckZero:
				if (MAtosFlgs.WR_PS_A.Value || MAtosFlgs.WR_PS_B.Value || MAtosFlgs.WR_PS_C.Value ||
				    MAtosFlgs.WR_PS_D.Value)
				{
					SendInfo(DCMessage.Info, "Calib only in PSReady", "");
					return;
				}

				break;
		}

		time.TimeOut = 0;

		try
		{
			// Every exception, including this one, ends in the catch with ErrCalib. The finally
			// block always unsubscribes the result handler and returns to WRReady.
			if (!ActState.isWR()) throw new ExcError();
			if (calpara.Condition == CalibWRParameter.eCond.Forced || MAtosFlgs.WR_Uncalib.Value)
			{
				ActState.SetSubState(Status.WRTest);
				WRTPFilter.TP_No.ExecCommand();

				MAtosFlgs.WR_ProcResult.OnChange += time.OnProcResult;

				RYI_Responds res;
				switch (calpara.CalibType)
				{
					case CalibWRParameter.eCalibType.CalVref:
						res = WRMP.WRMP_Vref_Cal.ExecCommand();
						RefCalib = true;
						break;

					case CalibWRParameter.eCalibType.CalZero:
						res = WRMP.WRMP_Zero_Cal.ExecCommand();
						RefCalib = true;
						break;

					case CalibWRParameter.eCalibType.CheckVref:
						res = WRMP.WRMP_Vref_check.ExecCommand();
						break;

					case CalibWRParameter.eCalibType.CheckZero:
						res = WRMP.WRMP_Zero_Check.ExecCommand();
						break;

					// Both clear commands write and read back system info, then return at once.
					// The finally block still restores WRReady.
					case CalibWRParameter.eCalibType.ClearUU:
						mAtosMisc.WR_ClearUUCalib.ExecCommand();
						SetMAtosSysInfo(97);
						GetMAtosSysInfo(5);
						return;

					case CalibWRParameter.eCalibType.ClearPM:
						new WR_UU_PhotomosOffsetClear().ExecCommand();
						SetMAtosSysInfo(97);
						GetMAtosSysInfo(5);
						return;

					default: throw new NotImplementedException("eCalibType");
				}

				if (res.IfOk())
					switch (res.Code)
					{
						// The status is polled every 200 ms until WR_EndOfProc is set. TimeOut
						// grows by 200 after each sleep and is tested at the top of the loop, so
						// ErrCalib is sent once it reaches 10200, after 51 increments. Stop leaves
						// the loop and still runs the read-back and final report.
						case 0x01:
							SendInfo(MAtosMessage.InfoCalibWorking);
							MainStatusHandlerWR(false, false, out var res1);
							Thread.Sleep(200);
							while (!MAtosFlgs.WR_EndOfProc.Value)
							{
								MainStatusHandlerWR(false, false, out var res2);
								if (Stop) break;

								if (time.TimeOut > 10000)
								{
									SendInfo(DCMessage.ErrCalib);
									return;
								}

								Thread.Sleep(200);
								time.TimeOut += 200;
							}

							GetMAtosSysInfo(5);

							// Only CalVref and CalZero set RefCalib. After them, every gain
							// correction is marked changed before system info 5 and 97 are
							// written.
							if (RefCalib)
							{
								foreach (var item in Device.Parameter.GainKorr) item.Value.ValuesChanged = true;

								SetMAtosSysInfo(5);
								SetMAtosSysInfo(97);
							}

							// The final message depends on Device.IsCalibValid, not on the
							// response code.
							SendInfo(Device.IsCalibValid() ? MAtosMessage.InfoCalibEnd : DCMessage.ErrCalib);
							break;

						case 0x02:
							SendInfo(DCMessage.ErrCalib);
							break;

						case 0x03:
						// Code 0x03 and any other code share the not-ok report, which includes the
						// response.
						default:
							SendInfo(DCMessage.ErrRespNotOk, res);
							break;
					}
			}
			else
			{
				SendInfo(DCMessage.Info, "Calib not necessary, lastcalibdate= ", Device.Parameter.CalibInfo["Date"]);
			}
		}
		catch (Exception)
		{
			SendInfo(DCMessage.ErrCalib);
		}
		finally
		{
			MAtosFlgs.WR_ProcResult.OnChange -= time.OnProcResult;
			ActState.SetSubState(Status.WRReady);
		}
	}

	/// <summary>
	/// Both ramp flags share this handler, so bClrAverageRamp holds the value from whichever ramp
	/// flag changed last.
	/// </summary>
	private void Evnt(object bf, bool val)
	{
		bClrAverageRamp = val;
	}

	private void InitMessenWR()
	{
		MAtosFlgs.WR_RampH.AddEvent(Evnt);

		MAtosFlgs.WR_RampL.AddEvent(Evnt);


		// Gives EventNewSettings a handler, so the direct Invoke in WRMessen's finally block does
		// not hit a null delegate.
		EventNewSettings += (s, e) => { };

		Flag_NoAdjustment = true;

		// An emergency flag that is set while power is on stops the running measurement.
		MAtosFlgs.WR_Emergency.OnChangeSet += (s, e) =>
		{
			if (ActState.isSubState(Status.WRPowerOn)) StopMeasurement();
		};

		MAtosFlgs.WR_ProtSenseH.OnChange += WR_ProtSense_H_OnChange;
		MAtosFlgs.WR_ProtSenseX.OnChange += WR_ProtSense_L_OnChange;
		MAtosFlgs.WR_BoosterEn.OnChange += WR_Booster_OnChange;

		InitBooster();
	}

	/// <summary>
	/// Sets WR_ProtSns_H on any change of the flag while in WR state, whatever the new value e is.
	/// </summary>
	private void WR_ProtSense_H_OnChange(object sender, bool e)
	{
		if (!ActState.isWR()) return;
		WR_ProtSns_H = true;
		if (ActState.isSubState(Status.WR, Status.WRPowerOn))
			switch (ActualParameterWR.MeasMode.TrafoMag)
			{
				case mAtosMeasMode.eTrafoMag.Nothing:
					break;
				case mAtosMeasMode.eTrafoMag.Trafo_H:
					break;
				case mAtosMeasMode.eTrafoMag.Trafo_X:
					break;
				case mAtosMeasMode.eTrafoMag.Trafo_HX:
					break;
			}
	}

	/// <summary>
	/// Sets WR_ProtSns_X on any change of the X sense flag while in WR state, whatever the new
	/// value is.
	/// </summary>
	private void WR_ProtSense_L_OnChange(object sender, bool e)
	{
		if (!ActState.isWR()) return;
		WR_ProtSns_X = true;
		if (ActState.isSubState(Status.WR, Status.WRPowerOn))
		{
		}
	}


	/// <summary>
	/// Fills only the power-supply settings that are still null; values already given are kept by
	/// ??=. Main hardware below 3.10 gets explicitly built compensation objects. PS hardware below
	/// 2.0 gets LowMed instead of Low for the H-side DU.
	/// </summary>
	private void CheckVersion(WRMeasureParameter wrpara)
	{
		var old_main = Device.HWMain.Vers < new Version(3, 10);
		var old_ps = Device.HWPS.Vers < new Version(2, 0);
		wrpara.PSH ??= new WRPS_H();
		wrpara.PSH.Comp ??= old_main
			? new WRPSComp('H', 'z')
			: WRPSComp.PSH_Comp_Med;
		wrpara.PSH.Diode ??= WRPSDiode.PSH_Diode_Auto;
		wrpara.PSH.DU ??= old_ps ? WRPSDU.PSH_DU_LowMed : WRPSDU.PSH_DU_Low;

		wrpara.PSL ??= new WRPS_L();
		wrpara.PSL.Comp ??= old_main
			? new WRPSComp('L', 'r')
			: WRPSComp.PSL_Comp_Med;
		wrpara.PSL.Diode ??= WRPSDiode.PSL_Diode_Auto;
		wrpara.PSL.DU ??= WRPSDU.PSL_DU_Low;
	}

	private void WRMessen(TrafoWR trafo)
	{
		// Returns silently when trafo, MeasParameter, GoParameter or Steps is null, before any
		// power or state change.
		if (trafo?.MeasParameter?.GoParameter?.Steps == null) return;
		CheckVersion(trafo.MeasParameter);

		try
		{
			var wrtime = trafo.MeasParameter.MeasureTime;
			ActState.SetSubState(Status.WRPowerOn);
			MAtosFlgs.BB_TempProbeMissing.SetValue(false);

			switch (trafo.WRMeasureMode)
			{
				case eWRMeasureMode.RelH_RelX:
					// The round time is reset only without an offset or when the offset marks
					// measurement start. Otherwise the existing time base is kept.
					if (trafo.MeasParameter.TimeOffset == null
					    || trafo.MeasParameter.TimeOffset.isMeasurementStart) InitRoundTime();

					SetOptions(OptionsWR, LogMessage);
					WRMessen_Generic(WRMeas.WR, trafo, mAtosGoStep.Step_A, out _, OnGotResult);
					break;


				case eWRMeasureMode.Trafo_VG:
					SendInfo(MAtosMessage.DataTrafo, trafo.TrafoKZ);

					// Before measuring, one empty result flagged clear and store is emitted per
					// element of AllSteps, with that element as Phase text.
					foreach (var item in trafo.MeasParameter.GoParameter.AllSteps)
					{
						OnGotResult(new GotResultWREmpty
						{
							Phase = item.ToString(),
							TrafoCombiKZ = trafo.TrafoKZ,
							MeasFlgs = new mAtosMeasurementFlgs { bClear = true, bStore = true },
							MeasParameter = trafo.MeasParameter
						});
					}


					if (trafo.TrafoKZ.VG == null || trafo.TrafoKZ.VG.isUnk) throw new Exception("Vectorgroup unknown");

					// Forced here and set back to Auto in the finally block.
					mAtosMisc.WR_Unsafe_Force.ExecCommand();

					SetOptions(OptionsWR, LogMessage);
					// StepOrder fixes the step sequence from the tap parameters. MeasureTime is
					// reset to the requested value before each step, and Stop ends the loop after
					// the current step.
					foreach (mAtosGoStep item in TapControllerParameter.StepOrder(
						         trafo.MeasParameter.GoParameter.Steps,
						         trafo.MeasParameter.TapControllerParameter))
					{
						ActualParameterWR.MeasureTime = wrtime;
						if (trafo.MeasParameter.TimeOffset == null
						    || trafo.MeasParameter.TimeOffset.isMeasurementStart) InitRoundTime();

						WRMessen_Generic(true, WRMeas.WR, trafo, item, out _, OnGotResult);
						if (Stop) break;
					}

					break;


				case eWRMeasureMode.Demag_TrafoVG:
					mAtosMisc.WR_Unsafe_Force.ExecCommand();
					MessenWR_Demag(trafo);
					break;
			}
		}
		catch (ExcTestSetup)
		{
		}
		catch (ExcTestSetup2PS)
		{
		}
		catch (Exception)
		{
			// For exceptions other than the two setup exceptions, which are swallowed, the pending
			// queue is cleared so the queued Finish does not run, and the exception is rethrown.
			QueCmd.Clear();
			throw;
		}
		finally
		{
			// Runs after success, a swallowed exception or a rethrow: power off, relays idle,
			// unsafe mode back to Auto, then WRReady.
			EventNewSettings.Invoke(this, new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol.Go));
			WRPower(WRPowerStates.Off);
			WRRelaisH.RelIdle.ExecCommand();
			WRRelaisX.RelIdle.ExecCommand();

			mAtosMisc.WR_Unsafe_Auto.ExecCommand();
			if (NewParameter.Count > 0) NewParameter.Clear();

			ActState.SetSubState(Status.WRReady);
		}
	}

	private void InitBooster()
	{
		// Due time and period of -1 create the timer disarmed. WR_Booster_OnChange arms it later.
		CallBackTimer = new Timer(BoosterDelayCallBackTimer, null, -1, -1);
	}

	private void BoosterReInit()
	{
		ProtectLevel2Default = false;
		ProtectLevelAlwaysHigh = false;
	}

	/// <summary>
	/// Restores the default H protection level only if a restore is still pending when the timer
	/// fires.
	/// </summary>
	private void BoosterDelayCallBackTimer(object state)
	{
		if (ProtectLevel2Default)
		{
			AsyncCommand.NewCmd(WRProtectLevelH.Default.Cmd);
			LogMessage("Booster ProtLevel default");
		}
	}

	// Event-handler for the WR_Booster-Flag
	private void WR_Booster_OnChange(object sender, bool b)
	{
		// The non-short-circuit | still returns when the flag is true or no restore is pending. A
		// false transition with a pending restore arms a one-shot 4000 ms timer, and each rearm
		// restarts the countdown.
		if (b | !ProtectLevel2Default) return;
		CallBackTimer.Change(4000, -1);
		LogMessage("Booster ProtLevel Timer started");
	}

	/// <summary>
	/// Clears any pending restore first. It then raises the protection level and fires the booster
	/// only when i1 is below 0.05 and neither the DUT nor the parameters disable it. For example,
	/// i1 = 0.03 boosts, while 0.05 only logs OFF.
	/// </summary>
	private void StartBooster(double i1)
	{
		ProtectLevel2Default = false;
		if (TestObject.isHBoosterDisabled)
		{
			LogMessage("Booster Disable DUT");
			return;
		}

		if (!ActualParameterWR.UtestH.Booster.BoosterOn)
		{
			LogMessage("Booster Disable");
			return;
		}

		if (i1 < 0.05)
		{
			LogMessage($"Booster I1={i1:F3} ON");
			// With ProtectLevelAlwaysHigh set, no restore is marked, so the level stays high.
			if (!ProtectLevelAlwaysHigh) ProtectLevel2Default = true;
			WRProtectLevelH.High.ExecCommand();
			Thread.Sleep(20);
			ActualParameterWR.UtestH.Booster?.ExecCommand();
		}
		else
		{
			LogMessage($"Booster I1={i1:F3} OFF");
		}
	}


	/// <summary>
	/// Validates the demag data, mode, vector group and relay combination, each failure ending in
	/// an exception. It then overrides the power-supply settings, caption, Go parameter and
	/// stability settings for demag. PrimFlux runs a premag reference cycle, a measurement
	/// reference cycle, every step and an optional final step. The finally block always reports the
	/// last detail and the header, even after Stop or an exception.
	/// </summary>
	private void MessenWR_Demag(TrafoWR trafo)
	{
		try
		{
			var dm = trafo.MeasParameter.Demag ?? throw new Exception("Demag Info missing");
			if (trafo.WRMeasureMode != eWRMeasureMode.Demag_TrafoVG)
				throw new NotImplementedException("eWRMeasureMode unknown");

			if (trafo.TrafoKZ.VG == null || trafo.TrafoKZ.VG.isUnk) throw new Exception("Vectorgroup unknown");

			if (Transformer.TablesWRDemag.FindRelaisCombinationDemag(
				    trafo.TrafoKZ.TrafoCombi.WindingCombi,
				    trafo.TrafoKZ.VG,
				    trafo.TrafoKZ.D13) == null)
			{
				SendInfo(MAtosMessage.DemagNotAllowed);
				throw new Exception("Demag not possible");
			}

			SendInfo(MAtosMessage.DataTrafo, trafo.TrafoKZ);

			SetOptions(OptionsDemag, LogMessage);
			OnGotResult(new GotResultWREmpty
			{
				Phase = trafo.MeasParameter.GoParameter.AllSteps,
				TrafoCombiKZ = trafo.TrafoKZ,
				MeasFlgs = new mAtosMeasurementFlgs { bClear = true },
				MeasParameter = trafo.MeasParameter
			});

			trafo.MeasParameter.PSH = new WRPS_H
			{
				Diode = WRPSDiode.PSH_Diode_Auto,
				DU = WRPSDU.PSH_DU_Auto,
				Comp = WRPSComp.PSH_Comp_Med
			};
			trafo.MeasParameter.PSL = new WRPS_L
			{
				Diode = WRPSDiode.PSL_Diode_Auto,
				DU = WRPSDU.PSL_DU_Auto,
				Comp = WRPSComp.PSL_Comp_Med
			};
			trafo.MeasParameter.Caption = new mAtosCaption("Demag");
			WRIntegrate.Clear.ExecCommand();
			trafo.MeasParameter.GoParameter = mAtosGoParameter.Go_B;

			trafo.MeasParameter.StabilityAssistant = WRQual_Demag;

			demagData.Header = new GotResultWRDemagHeader(dm.Mode, dm.Steps, dm.StartCurrent);
			demagData.Header.Rdc_B0 = TestObject.Demag_Last_Rdc_B0;
			demagData.Cycle = 0;

			InitRoundTime();

			switch (demagData.Header.Mode.Mode)
			{
				case DemagMode.PrimFlux:
					LogMessage(
						$"MessenWR_Demag({demagData.Header.Mode.Caption}- {demagData.Header.Steps.Caption}) {demagData.Header.StartCurrent:F2}A");
					var skip12 = demagData.Header.Mode.Skip_Cycle_12;

					demagData.Header.demagResultsCycle.Clear();

					// main Cylces
					demagData.DemagSide = DemagSide.Prim;
					demagData.IntUdt_start = double.NaN;
					demagData.DemagCycle_act = null;
					demagData.DemagCycle_last = null;
					// For example, 5 steps plus the 2 reference cycles, plus 1 when adaptive,
					// gives 8 cycles.
					demagData.Header.NumOfCycles = demagData.Header.Steps.AllSteps.Count + 2 // steps + preZyklen
					                                                                      + (demagData.Header.Steps
						.DoAdaptive_0B
						? 1
						: 0);

					var cycleRes1 = DemagSteps(trafo, Ref_Cycle_Premag, DemagSide.Prim,
						demagData.Phase, false);

					// Header.Rdc_B0 was just set to the stored value, so this difference is
					// non-zero only if the first DemagSteps call changed Header.Rdc_B0. The new
					// value is then stored for the next run.
					CalculateIntUdt(cycleRes1,
						demagData.Header.Rdc_B0 - TestObject.Demag_Last_Rdc_B0);
					TestObject.Demag_Last_Rdc_B0 = demagData.Header.Rdc_B0;

					if (Stop) return;

					var cycleMeasRes = DemagSteps(trafo, Ref_Cycle_Meas, DemagSide.Prim,
						demagData.Phase, false);
					TestObject.Demag_Last_MaxFlux = cycleMeasRes.IntUdt_AB;
					// Both reference cycles feed the reference set here, and the measurement
					// cycle's IntUdt_AB is kept as the last maximum flux.
					SetReference_IntUdt_Astart(true, cycleMeasRes, cycleRes1);

					demagData.Header.BRem_Start = cycleRes1.IntUdt_0A;

					demagData.IntUdt_0Bmax = cycleMeasRes.IntUdt_0B;
					var cycleResult = cycleMeasRes;

					demagData.IntUdt_start = PACalcNext_IntUdt_2(demagData.Header.Steps, cycleMeasRes);

					if (Stop) return;

					foreach (var item in demagData.Header.Steps.AllSteps)
					{
						var result = cycleResult;
						var nextStep = item;
						// In adaptive mode each step is recomputed from the previous cycle's
						// result instead of being taken as listed.
						if (demagData.Header.Steps.DoAdaptive_0B) nextStep = CalcAdaptive_0B_Step(item, result);

						cycleResult = DemagSteps(trafo, nextStep,
							DemagSide.Prim, demagData.Phase);
						if (Stop) break;
					}

					if (Stop) return;

					if (demagData.Header.Steps.DoFinalStep)
					{
						var lastStep = CalcFinalStep(cycleResult);
						cycleResult = DemagSteps(trafo, lastStep, DemagSide.Prim, demagData.Phase);
					}

					demagData.Header.BRem_End = demagData.Header.demagResultsCycle.Last().IntUdt_0C;

					break;

				default: throw new ArgumentOutOfRangeException();
			}
		}
		finally
		{
			// Marks the last detail of the current cycle as shown, last and stored, so the final
			// state is published even when Stop cut the run short.
			var r = demagData.DemagCycle_act?.demagResultsDetails.LastOrDefault();
			if (r != null)
			{
				r.MeasFlgs.bShow = true;
				r.MeasFlgs.bLast = true;
				r.MeasFlgs.bStore = true;
				OnGotResult(r);
			}

			SendInfo(MAtosMessage.DataDemag, "End", demagData.Header);
			Thread.Sleep(20);
			mAtosBeep.mAtosBeep_Short2x.ExecCommand();
			WRMeasIntervall.WRMeasInterval_stop.ExecCommand();
		}
	}
}
