/*
 * Runs primary-side demagnetisation cycles for a transformer test. DemagSteps picks source
 * settings for a step, sets the relays, opens a new cycle record in the shared demagData and
 * starts a measurement. Its results go to NewResultDemag, which flags the last charging sample,
 * and to MessenWRDemag_ongotresult, which turns each raw result into a sign-corrected data row.
 * That callback closes the AB integral at the last charging sample and the AC integral at the end,
 * then moves the stage to discharging. The remaining helpers work out the next or final step's
 * flux integral from recorded rows, using crossings and linear interpolation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldetix.Device.Driver.DrabeDex;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
	public partial class DeviceControlDev : IDisposable, IDeviceControl
	{

		GotResultWRDemagCycleResults DemagSteps(
			TrafoWR trafo,
			WRDemagSteps.Step step,
			DemagSide mode,
			Char Phase,
			bool CopyAstart = true
		)
		{
			// The cycle count drives polarity: with Cycle 1 the reverser is inverse, with Cycle 2
			// it is normal, and so on. The PolNeg and Sign of the cycle record follow from this.
			demagData.Cycle++;

			demagData.ActualStep = step;
			trafo.MeasParameter.RelaisReverser = (demagData.Cycle % 2 == 0) ?
				WRRelaisReverser.AlwaysNormal : WRRelaisReverser.AlwaysInvers;

			// Both branches use the same measure time and differ only in the stability assistant:
			// a fixed no-test assistant with 5.0 when Rdc is measured, otherwise WRQual_Demag.
			if (step.bMeasure_Rdc)
			{
				trafo.MeasParameter.MeasureTime = DemagSingle;
				trafo.MeasParameter.StabilityAssistant = new WRStabilityAssistantNoTest(5.0);
			}
			else
			{
				trafo.MeasParameter.MeasureTime = DemagSingle;
				trafo.MeasParameter.StabilityAssistant = WRQual_Demag;
			}


			// Any side other than primary throws. On the primary side, source settings and gains
			// are only set up for symmetrical mode.
			if (mode == DemagSide.Prim)
			{
				if (demagData.Header.Mode.Mode == DemagMode.Symmetrical)
				{
					demagData.DemagSide = DemagSide.Prim;
					demagData.Settings = PACalcOptimial_U_t_PSH(demagData.Header.Steps, step);


					demagData.Umax = demagData.Settings.ChargePSVolt;

					// With UsePSL the low source charges and the high-source current is zeroed.
					// Otherwise the high source, with the booster if selected, charges and the low
					// current is zeroed.
					if (demagData.Settings.UsePSL)
					{
						trafo.MeasParameter.MeasMode = mAtosMeasMode._Lh_;
						trafo.MeasParameter.UtestL = new WRPSUtest_L {Utest = demagData.Settings.ChargePSVolt };
						trafo.MeasParameter.ItestL = new WRPSTestCurrent_L(demagData.Settings.Isoll);
						trafo.MeasParameter.ItestH = WRPSTestCurrent_H.Zero;
						new WRPSDUUmaxL(demagData.Settings.ChargeDUVolt).ExecCommand();
					}
					else
					{
						trafo.MeasParameter.MeasMode = mAtosMeasMode.H_h_;
						trafo.MeasParameter.UtestH = new WRPSUtest_H(booster: demagData.Settings.ChargeUseBooster)
						{
							Utest = demagData.Settings.ChargePSVolt,
							TimeRampEnd_s = demagData.Cycle <= 2 ? 7.400 : 0.0
						};
						trafo.MeasParameter.ItestH = new WRPSTestCurrent_H(demagData.Settings.Isoll);
						trafo.MeasParameter.ItestL = WRPSTestCurrent_L.Zero;
						new WRPSDUUmaxH(demagData.Settings.ChargeDUVolt).ExecCommand();
					}

					// The voltage channel gain gets 0.5 V of headroom above the charge voltage, so
					// a 48 V charge selects the gain for 48.5 V.
					trafo.MeasParameter.UU1Gain = WRUU1Gain.GetOptimalGain(demagData.Settings.ChargePSVolt + 0.5);
					trafo.MeasParameter.UU2Gain = WRUU2Gain.Gain_U0___;
				}
			}
			else { throw new NotSupportedException(); }


			// The relay pair depends on the winding combination, VG, D13 and the requested phase.
			// Prim drives the H relays and Sec drives the X relays.
			var Relais = Transformer.TablesWRDemag.FindRelaisCombinationDemag(
				trafo.TrafoKZ.TrafoCombi.WindingCombi,
				trafo.TrafoKZ.VG,
				trafo.TrafoKZ.D13).PrimSec.Phase(Phase);

			trafo.MeasParameter.RelH = new WRRelaisH(Relais.Prim.Value);
			trafo.MeasParameter.RelX = new WRRelaisX(Relais.Sec.Value);

			demagData.DemagStage = DemagStage.Charging_AB;
			// The previous cycle record is kept before being replaced, because
			// SetReference_IntUdt_Astart reads its IntUdt_0C for this cycle's start reference.
			demagData.DemagCycle_last = demagData.DemagCycle_act; 
			demagData.DemagCycle_act = demagData.Header.NewCycle(demagData.Cycle);
			demagData.DemagCycle_act.Isoll = demagData.Settings.Isoll;
			demagData.DemagCycle_act.Umax = demagData.Umax;
			demagData.DemagCycle_act.PolNeg = trafo.MeasParameter.RelaisReverser == WRRelaisReverser.AlwaysInvers;
			demagData.DemagCycle_act.IntUdt_AB_soll = step.Calc_IntUdt(demagData.IntUdt_start);
			demagData.DemagCycle_act.Phase = Phase;

			// This uses the automatic variant, so Astart becomes the previous cycle's IntUdt_0C.
			// It does nothing on the first cycle, when there is no previous record.
			if (CopyAstart)
			{
				SetReference_IntUdt_Astart(false, demagData.DemagCycle_act, demagData.DemagCycle_last);
			}

			var dr = demagData.DemagCycle_act.AddData();
			dr.DemagStage = DemagStage.Charging_AB;

			SendInfo(MAtosMessage.DataDemag, "Start",demagData.Header.demagResultsCycle);


			// Reset here because NewResultDemag counts charging results against
			// ChargingCyclesMax_100ms for this cycle.
			demagData.ChargingCyclesCounter_100ms = 0;
			trafo.MeasParameter.PSH=new WRPS_H()
			{
				DU =demagData.Settings.UseDUZero ? WRPSDU.PSH_DU_Zero: WRPSDU.PSH_DU_Low,
				Diode=demagData.Settings.UseDiodeBypass ? WRPSDiode.PSH_Diode_Byp: WRPSDiode.PSH_Diode_Auto ,
				Comp= WRPSComp.PSH_Comp_Med
			};
			trafo.MeasParameter.PSL = new WRPS_L() 
			{
				DU =demagData.Settings.UseDUZero ? WRPSDU.PSL_DU_Zero: WRPSDU.PSL_DU_Low,
				Diode =demagData.Settings.UseDiodeBypass ? WRPSDiode.PSL_Diode_Byp: WRPSDiode.PSL_Diode_Auto ,
				Comp = WRPSComp.PSL_Comp_Med
			};

			LogMessage($"Demag Start Cylce={demagData.Cycle} ");
			GotResultWR dummy;
			WRMessen_Generic(WRMeas.Demag, trafo, new mAtosGoStep(Phase), out dummy, MessenWRDemag_ongotresult);
			return demagData.DemagCycle_act;
		}


		/// <summary>
		/// Filters each raw result by stage. While charging in symmetrical mode it sets bLast once
		/// the pulse state contains 'S' or the result count exceeds the limit. Results in the
		/// discharge stage pass unchanged, and any other stage throws.
		/// </summary>
		public GotResultWR NewResultDemag(GotResultWR result)
		{
			if (result == null) { return null; }

			switch (demagData.DemagStage)
			{
				case DemagStage.Charging_AB:

					if (demagData.Header.Mode.Mode == DemagMode.Symmetrical)
					{
						if (result.Integrate.PulseState.Contains('S')) result.MeasFlgs.bLast = true;

						demagData.ChargingCyclesCounter_100ms++;
						if (demagData.ChargingCyclesCounter_100ms > demagData.Settings.ChargingCyclesMax_100ms)
							result.MeasFlgs.bLast = true;
					}
					return result;

				case DemagStage.DischaringBC:
					return result;

				default: throw new NotImplementedException();
			}
		}


		void MessenWRDemag_ongotresult(GotResultWR result)
		{
			// Results flagged bClear, or carrying no parameters, add no data row.
			if (result?.MeasParameter == null || result.MeasFlgs.bClear) { return; }

			var dr = demagData.DemagCycle_act.AddData();


			var resWR = GetAct_R(result);


			// Sign makes inverse-polarity cycles comparable with normal ones in the stored rows
			// and integrals.
			var sign = demagData.DemagCycle_act.Sign;
			dr.Iavg = sign * resWR.I;
			dr.Uavg = sign * resWR.U;

			dr.It_end = sign * result.Integrate.I_A;
			dr.Ui = sign * result.Integrate.Ui_V;


			if (demagData.ActualStep.bMeasure_Rdc)
			{
				// The turns ratio is captured only once, when TR_AB0 is still NaN, and only on a
				// sample with at least 10 V on channel 1 and more than 2 mA.
				if (demagData.DemagSide == DemagSide.Prim && double.IsNaN(demagData.Header.TR_AB0) &&
					result.CHR_1.U >= 10 && (resWR.I > 0.002))
				{
					demagData.Header.TR_AB0 = result.CHR_1.U / result.CHR_2.U;
				}

				dr.IntIi_dt = sign * result.Integrate.IntIi_dt;
				dr.IntUi_dt = sign * result.Integrate.IntUi_dt;
			}
			else
			{
				dr.IntUi_dt = sign * result.Integrate.IntUi_dt;
				dr.IntIi_dt = 0.0;
			}


			// On the last charging sample, AB is closed. When the pulse state holds 'S', the
			// integrals are read from the pulse unit instead of this result.
			if (result.MeasFlgs.bLast)
			{
				var ri = result.Integrate.PulseState.Contains('S') ? WRPSPulse.ReadResultsB() : result.Integrate;
				if (demagData.ActualStep.bMeasure_Rdc)
				{
					// The voltage integral is corrected by the resistance change against the
					// previous demag's Rdc_B0. For example, IntUi_dt 10, IntIi_dt 2 and drdc 0.5
					// give 10 − 1 = 9 before the sign is applied.
					var drdc = resWR.R - TestObject.Demag_Last_Rdc_B0;
					demagData.Header.Rdc_B0 = resWR.R;
					demagData.DemagCycle_act.IntUdt_AB = sign * (ri.IntUi_dt - ri.IntIi_dt * drdc);
				}
				else
				{
					demagData.DemagCycle_act.IntUdt_AB = sign * ri.IntUi_dt;
				}

				// I_Bc feeds the next Udt step's current limit in PACalcOptimial_U_t_PSH.
				demagData.I_Bc = ri.I_A;
				demagData.DemagCycle_act.I_Bc = ri.I_A;
			}

			// The stage is stamped before the switch at the bottom, so the last charging row still
			// carries Charging_AB.
			dr.DemagStage = demagData.DemagStage;
			dr.SetTime(result);

			if (result.MeasFlgs.bEnd)
			{
				demagData.DemagCycle_act.SetTime(result);

				if (demagData.ActualStep.bMeasure_Rdc)
				{
					// AC uses the Rdc_B0 stored when AB was closed, so it depends on bLast having
					// been seen in this cycle.
					var drdc = demagData.Header.Rdc_B0 - TestObject.Demag_Last_Rdc_B0;
					demagData.DemagCycle_act.IntUdt_AC = sign * (result.Integrate.IntUi_dt - result.Integrate.IntIi_dt * drdc);
				}
				else
				{
					demagData.DemagCycle_act.IntUdt_AC = sign * (result.Integrate.IntUi_dt);
				}

				SendInfo(MAtosMessage.DataDemag, "CycleEnd",demagData.Header.demagResultsCycle);
			}

			// The end row is always shown and carries zeroed instantaneous values. Other rows are
			// shown one in five: counter values 0, 5, 10 and so on.
			if (result.MeasFlgs.bEnd)
			{
				dr.Iavg = 0;
				dr.Uavg = 0;
				dr.Ui = 0;
				dr.It_end = 0;
				dr.MeasFlgs.bSkipDemag = false;
				dr.MeasFlgs.bShow = true;
			}
			else
			{
				dr.MeasFlgs.bShow = (demagData.ResultCounter++ % 5) == 0;
				dr.MeasFlgs.bSkipDemag = result.MeasFlgs.bSkipDemag;

			}

			// The derived row is raised before the raw result.
			OnGotResult(dr);
			OnGotResult(result);

			if (result.MeasFlgs.bLast)
				demagData.DemagStage = DemagStage.DischaringBC;


		}

		GotResultWR.ChR GetAct_R(GotResultWR resWR)
		{
			GotResultWR.ChR resWR_n;
			if (demagData.DemagSide == DemagSide.Prim) resWR_n = resWR.CHR_1;
			else throw new ArgumentOutOfRangeException();

			return resWR_n;
		}

		/// <summary>
		/// Removes the resistive part from every row. For example, Uavg 2, Iavg 0.5 and rdc 1 give
		/// Ui 1.5. Zeroing IntIi_dt means a second call leaves IntUi_dt unchanged.
		/// </summary>
		static void CalculateIntUdt(GotResultWRDemagCycleResults res, double rdc)
		{

			foreach (var r in res.demagResultsDetails)
			{
				r.Ui = r.Uavg - r.Iavg * rdc;
				r.IntUi_dt -= r.IntIi_dt * rdc;
				r.IntIi_dt = 0;
			}
		}

		WRDemagSteps.Step CalcFinalStep(GotResultWRDemagCycleResults last)
		{
			// The final integral scales 0C by the AB/AC ratio: 0C 3, AB 6 and AC 4 give 4.5, which
			// stays because it is below 6. A result that is not smaller than |AB|, including
			// infinity or NaN when AC is zero, falls back to two thirds of |AB|.
			double IntUdt_final = Math.Abs(last.IntUdt_0C * last.IntUdt_AB / last.IntUdt_AC);
			if (!(IntUdt_final < Math.Abs(last.IntUdt_AB)))
				IntUdt_final= Math.Abs(last.IntUdt_AB *2/3.0);
			
			return WRDemagSteps.Step.CreateStep_IntUdt_Pulse(IntUdt_final / demagData.IntUdt_start);
		}

		WRDemagSteps.Step CalcAdaptive_0B_Step(WRDemagSteps.Step step, GotResultWRDemagCycleResults last)
		{
			if (demagData.Header.Steps.DoAdaptive_0B)
			{
				// The step grows by the size of the last 0C. With IntUdt_start 10, a step integral
				// of 5 and 0C of −2, the new step factor is (5 + 2) / 10 = 0.7.
				var newstep = WRDemagSteps.Step.CreateStep_IntUdt_Pulse((step.Calc_IntUdt(demagData.IntUdt_start) +
					Math.Abs(last.IntUdt_0C)) / demagData.IntUdt_start);
				return newstep;
			}

			return step;
		}

		double PACalcNext_IntUdt_2(
			WRDemagSteps step,
			GotResultWRDemagCycleResults res)
		{


			if (step.DoAdaptive_0B)
			{
				return Math.Abs(res.IntUdt_0B);
			}



			// Finds the current where IntUi_dt first reaches −0A, then returns the integral where
			// the current reaches three times that value. A missing crossing yields 0 at either
			// stage.
			double res_intudt_ = FindFirstCrossing_IntUi_dt(res, -res.IntUdt_0A);
			return Math.Abs(FindFirstCrossing_I(res, res_intudt_ * 3));
		}


		void SetReference_IntUdt_Astart(bool Ref, GotResultWRDemagCycleResults cycle_n, GotResultWRDemagCycleResults cycle_n_1)
		{
			// With Ref set, both the current cycle and the previous cycle get their Astart.
			// Without it, only the current cycle copies the previous IntUdt_0C.
			if (cycle_n_1 == null) { return; }
			if (Ref)
			{
				// Flussnullpkt( nur einmal )
				cycle_n.IntUdt_Astart = -cycle_n.IntUdt_AC / 2;
				cycle_n_1.IntUdt_Astart = cycle_n.IntUdt_0A - cycle_n_1.IntUdt_AC;
			}
			else
			{
				// Automatik
				cycle_n.IntUdt_Astart = cycle_n_1.IntUdt_0C;
			}

		}


		void SetReference_IntUdt_Astart(GotResultWRDemagCycleResults cycle_n, double IntUdt_Astart)
		{
			cycle_n.IntUdt_Astart = IntUdt_Astart;
		}




		DemagData.sSettings PACalcOptimial_U_t_PSH(WRDemagSteps wrdemagsteps, WRDemagSteps.Step step)
		{
			DemagData.sSettings Settings;

			switch (step.PulseType)
			{
				case WRDemagSteps.PulseType.None:
					// Below 7 A the high source charges at 48 V. From 7 A upward the low source
					// charges at 12 V. ChargingCyclesMax int.MaxValue means the count limit in
					// NewResultDemag never ends charging.
					if (demagData.Header.StartCurrent.Itest < 7)
					{
						Settings = new DemagData.sSettings
						{
							Isoll = step.CalcI(demagData.Header.StartCurrent.Itest),
							ChargeDUVolt = 5,
							ChargePSVolt = 48,
							DischargeDUVolt = 48,
							ChargingCyclesMax_100ms = int.MaxValue,
							UsePSL = false,
							UseDUZero = false,
							UseDiodeBypass = false
						};
					}
					else
					{
						Settings = new DemagData.sSettings
						{
							Isoll = step.CalcI(demagData.Header.StartCurrent.Itest),
							ChargeDUVolt = 1,
							ChargePSVolt = 12,
							DischargeDUVolt = 12,
							ChargingCyclesMax_100ms = int.MaxValue,
							UsePSL = true,
							UseDUZero = false,
							UseDiodeBypass = false
						};
					}

					// Optimale Auswahl  BoosterSollAktiv / Demag_Booster_when_HigherThan_Vs
					// ist beim ersten 1.9.4 Start nicht vorhanden
					// n.D. der von steigende Automatik-verlässt man sich in diesem Fall
					// auf die den Charakter/Schwierigkeit des prüflings
					var ms = DeviceControlDev.TestObject.Demag_Last_MaxFlux;
					// With no usable previous max flux (0, NaN or above 200), the booster follows
					// the start current (on from 0.2 A). Otherwise it stays off.
					if ((ms == 0.0) || double.IsNaN(ms) || (ms > 200.0))
					{
						Settings.ChargeUseBooster = (demagData.Header.StartCurrent.Itest >= 0.2);
					}
					else
					{
						Settings.ChargeUseBooster = false;
					}

					break;
				case WRDemagSteps.PulseType.Udt:
					// The estimated time is at least 2, so tPast, the mean charge voltage Up/est,
					// never divides by less than 2.
					var est = Math.Max(2.0, wrdemagsteps.EstimatedDemagTime);
					var Up = Math.Abs(step.Calc_IntUdt(demagData.IntUdt_start));
					Settings = new DemagData.sSettings
					{
						ChargeDUVolt = 0,
						ChargeUseBooster = Up > Option.Demag_Booster_when_HigherThan_Vs,
						Isoll = Math.Min(demagData.Header.StartCurrent.Itest, Math.Max(0.15, demagData.I_Bc * 2.0)), // I_Bc ist letzter genauer Ibc-Messwert
						UsePSL = false,
					};


					double tPast = Up / est;

					// Settings is a struct, so a tPast of exactly 0.5 is handled by the last branch
					// together with the smaller values.
					if (tPast > 4.0)
					{// bis 48V von der Prim-Seite laden; für die zweite Hälfte des Pulses mit 1/3 U und Diodenbypass
						Settings.ChargePSVolt = Math.Min(48, tPast);
						Settings.DischargeDUVolt = Math.Min(48, Math.Max(1.5, tPast * 0.33333));
						var chargeTime = Up / Settings.ChargePSVolt;
						// For example, Up 200 and est 2 give tPast 100, a charge voltage of 48,
						// DischargeDUVolt 33.33 and chargeTime 4.17. The limit is then (int)(4.17
						// × 20) + 48 = 131.
						Settings.ChargingCyclesMax_100ms = (int)(Math.Max(est, chargeTime) * 20) + 48;
						Settings.ChargeDUVolt = 0;
						Settings.UsePSL = false;
						Settings.UseDUZero = true;
						Settings.UseDiodeBypass = true;

					}
					else if (tPast > 0.5)
					{ // bis etwa 1.5V vorspannung laden und n.D. von der sek. seite fertig laden ( mit diodenbypass )
					  // Wird hoher Mag-Fluss erwartet, kann gleich mit der PSL geladen werden
						Settings.ChargePSVolt = tPast;
						// In this middle band the charge voltage equals tPast and the low source
						// charges with a fixed limit of 100.
						Settings.DischargeDUVolt = Math.Max(0.5, tPast * 0.3333333);
						Settings.ChargingCyclesMax_100ms = 100;
						Settings.UsePSL = true;
						Settings.ChargeDUVolt = 0;
						Settings.UseDUZero = true;
						Settings.UseDiodeBypass = true;
					}
					else if (tPast <= 0.5)
					{
						// Fast kein Zustand
						Settings.ChargePSVolt = 0.9;
						Settings.DischargeDUVolt = 0.5;
						Settings.ChargingCyclesMax_100ms = 100;
						Settings.UsePSL = true;
						Settings.ChargeDUVolt = 0;
						Settings.UseDUZero = true;
						Settings.UseDiodeBypass = false;
					}

					break;


				case WRDemagSteps.PulseType.Ix:
					// Ix pulses use fixed 48 V high-source charging at the full start current,
					// without the booster or a count limit.
					Settings = new DemagData.sSettings
					{
						DischargeDUVolt = 48,
						ChargeDUVolt = 5,
						ChargeUseBooster = false,
						Isoll = demagData.Header.StartCurrent.Itest,
						ChargePSVolt = 48,
						ChargingCyclesMax_100ms = int.MaxValue,
						UseDUZero = false,
						UseDiodeBypass = false
					};
					break;

				default: throw new NotImplementedException();
			}


			return Settings;
		}

		double FindFirstCrossing_IntUi_dt(GotResultWRDemagCycleResults cycle, double valy)
		{
			// A negative index means no crossing. Otherwise the index is at least 1, so the
			// preceding row exists.
			var id_i1 = FindIndexFirstCrossing_IntUi_dt(cycle.demagResultsDetails, valy);
			if (id_i1 < 0) { return 0.0; }

			var p1 = cycle.demagResultsDetails[id_i1 - 1]; var p2 = cycle.demagResultsDetails[id_i1];

			// Returns the It_end interpolated at the IntUi_dt level valy.
			return Interpolate(valy,
			   p1.IntUi_dt, p1.It_end,
			   p2.IntUi_dt, p2.It_end);
		}

		int FindIndexFirstCrossing_IntUi_dt(List<GotResultWRDemagResults> data, double value)
		{
			// Each row is compared with the side of the first row, not with its neighbour. A row
			// exactly equal to value gives a product of 0 and does not count. The list needs at
			// least one row, because data[0] is read unconditionally.
			double pr = data[0].IntUi_dt - value;
			for (int i = 1; i < data.Count; i++)
			{
				if ((pr * (data[i].IntUi_dt - value)) < 0.0) return i;
			}

			return -1;
		}

		double Interpolate(double x, double x1, double y1, double x2, double y2)
		{
			// Straight line through two points. For example, x 5 between (4, 1) and (6, 3) gives
			// 2.
			return y1 + (y2 - y1) / (x2 - x1) * (x - x1);
		}

		/// <summary>
		/// This mirrors FindFirstCrossing_IntUi_dt with the axes swapped: it returns the IntUi_dt
		/// interpolated where It_end reaches valy.
		/// </summary>
		double FindFirstCrossing_I(GotResultWRDemagCycleResults cycle, double valy)
		{
			var id_i1 = FindIndexFirstCrossing_I(cycle.demagResultsDetails, valy);
			if (id_i1 < 0) { return 0.0; }

			var p1 = cycle.demagResultsDetails[id_i1 - 1]; var p2 = cycle.demagResultsDetails[id_i1];

			return Interpolate(valy,
			   p1.It_end, p1.IntUi_dt,
			   p2.It_end, p2.IntUi_dt);
		}

		int FindIndexFirstCrossing_I(List<GotResultWRDemagResults> data, double value)
		{
			double pr = data[0].It_end - value;
			for (int i = 1; i < data.Count; i++)
			{
				if ((pr * (data[i].It_end - value)) < 0.0) return i;
			}

			return -1;
		}
					



		/// <summary>
		/// A restart request is retried once when restart is true, and a second restart request
		/// propagates. Without restart, the request is turned into a test-setup exception.
		/// </summary>
		void WRMessen_Generic(bool restart, WRMeas wrmeas, TrafoWR trafo, mAtosGoStep step, out GotResultWR results, Action<GotResultWR> ongotresult)
		{
			try
			{
				WRMessen_Generic(wrmeas, trafo, step, out results, ongotresult);
			}
			catch (ExCept.ExcRestartMeasurement)
			{
				if (restart)
				{
					LogMessage("Restart WRMessen_Generic()");
					WRMessen_Generic(wrmeas, trafo, step, out results, ongotresult);
				}
				else throw new ExCept.ExcTestSetup();

			}

		}






	}




}
