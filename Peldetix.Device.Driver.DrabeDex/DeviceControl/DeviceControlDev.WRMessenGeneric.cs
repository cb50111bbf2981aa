/*
 * Runs one step of a WR measurement or demagnetisation on a transformer, from device set-up
 * through a polling loop to shutdown. WRMessen_Generic first waits for both protect-release flags
 * to drop and loads the transformer's parameters into the device. It then switches on the sources
 * according to the TrafoMag mode and, for Demag, sends the step's pulse. Each loop pass reads one
 * status; on status code 13 it moves the shared wrMeasState through waiting, optional
 * switch-to-voltage-mode and measuring states, counting accepted results in ctr. Once the try
 * block is entered, finally makes sure a result flagged last reaches ongotresult, then discharges
 * and waits for the release flags again.
 */
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.TransformerTable;

namespace Peldetix.Device.Driver.DrabeDex.DeviceControl;

using Devices;
using static Devices.WRIntegrate;
using static Devices.mAtosMeasMode;
using static ExCept;






public partial class DeviceControlDev
{
	/// <summary>
	/// wrmeas selects a normal measurement or Demag, which changes the pulse set-up, result
	/// skipping, connection checks and shutdown. Each result this method itself passes to
	/// ongotresult carries step.Step as its phase. The out parameter holds the latest raw status
	/// result and is cleared after each code-13 pass, so it is not the shown result.
	/// </summary>
	private void WRMessen_Generic(WRMeas wrmeas,TrafoWR trafo, mAtosGoStep step, out GotResultWR results, Action<GotResultWR> ongotresult)
	{
		// Polls the WR status once and hands a result to ongotresult for this step.
		void en(bool Ignore) { var request = new bi { step = step, ongotresult = ongotresult }; this.en(Ignore, ref request); }


		results = null;
		// A null trafo returns before any device command. This return and the stop return inside
		// the start-up wait both happen outside the try block, so the shutdown in finally does not
		// run for them.
		if (trafo == null ) return;

		// A missing nameplate or tap changer is replaced by a newly constructed default, so
		// SetParameterWR always receives an object.
		var nameplate = trafo.MeasParameter.Nameplate ?? new mAtosNameplate();
		SetParameterWR(nameplate);
		var tapChanger = trafo.MeasParameter.TapChanger ?? new mAtosTapChanger();
		SetParameterWR(tapChanger);
		TestObject.ClearCond(trafo.MeasParameter);
		// The ratio is read through the Nameplate and TapChanger members, after the two
		// SetParameterWR calls above.
		TestObject.WR_TR_SetValue(Nameplate.VoltageRatio(TapChanger), trafo.TrafoKZ);
		// Switch2Umode is initialised with true only when the step caption text contains "DRM".
		Switch2Umode.Init(trafo.MeasParameter.Caption.Caption.Contains("DRM"));
		BoosterReInit();
		CurrentProbeMonitoring.Config(trafo.MeasParameter.DrmConfig, true);

		// TRmeasCharge is created on first use and then reused across calls, while Init runs on
		// every call. It collects every code-13 result, skipped ones included, and its Calc value
		// feeds the Trafo_HX ratio check.
		TRmeasCharge ??=new MeasureTR_charge();	
		TRmeasCharge.Init();

		// LastResult keeps the most recent shown result whose bShow flag was set. If it stays
		// null, finally sends an empty closing result instead.
		GotResultWR? LastResult = null ;

		// start-up	messung. protect release
		wrMeasState = WrMeasState.Off;
		// The state is forced to Off before the first poll.
		en(false);
		// Blocks until both protect-release flags have dropped, or until the operator requests a
		// stop. Each pass calls en(false).
		while(MAtosFlgs.WR_ProtRel_H.Value || MAtosFlgs.WR_ProtRel_X.Value)
		{
			if(Stop) return;
			LogMessage($"MessenWR2_ABC() WR_ProtRel_H={MAtosFlgs.WR_ProtRel_H.Value} WR_ProtRel_X={MAtosFlgs.WR_ProtRel_X.Value}");
			en(false);
		}

		// The protect-sense latches are cleared only after both release flags are down, so the
		// loop reacts only to senses raised after this point.
		WR_ProtSns_X = WR_ProtSns_H = false;

		// Direction optimisation, relay settings and switch-to-voltage relay settings depend on
		// trafo and step.Step. RelSettings is later applied to every raw result and every shown
		// result.
		WRTrafoMagOptimizer.OptimalDirection(trafo.TrafoKZ != null, trafo.MeasParameter, step.Step);
		RelSettings = CalcRelaisSettings(trafo, step);
		Switch2Umode.CalcRelaisSettings(trafo, step);

		// The discontinuity test goes through Prepare here, StartI1 or StartI2 when measuring
		// begins, and Stop in finally.
		DiscontuinityTest(eDiscontinuity.Prepare);

		int ctr = 0;
		LogMessage($"MessenWR2_ABC() Start Step:{step.Step} {trafo.WRMeasureMode}");
		LogMessage($"Trafo:{trafo.TrafoKZ}  ");
		LogMessage($"PSH:{trafo.MeasParameter.PSH}");
		LogMessage($"PSL:{trafo.MeasParameter.PSL}");
		LogMessage($"MeasureTime: {trafo.MeasParameter.MeasureTime}");

		// From here on, exceptions are reported via SendInfo and rethrown, and finally runs the
		// shutdown.
		try
		{
			// bLast ends the loop once a shown result is flagged last or the measure time asks for
			// the next phase.
			bool bLast = false;
			// Pending parameter changes are discarded and the cached actual parameter set is
			// invalidated before this step's parameters are sent.
			NewParameter.Clear();
			ActualParameterWR.Invalidate();
			SetParameterWR(step);
			SetParameterWR(trafo.MeasParameter.GoParameter);
			SetParameterWR(trafo.MeasParameter.MeasureTime);
			WRMeasCtr.SetTimeStab(null, trafo.MeasParameter.StabilityAssistant);
			// The two limits are looked up in ActualParameterWR for the measure mode's two
			// current-source settings.
			WRMeasCtr.Restart(ActualParameterWR.LimitAbs_R(trafo.MeasParameter.MeasMode.Isrc_R1), ActualParameterWR.LimitAbs_R(trafo.MeasParameter.MeasMode.Isrc_R2));
			SendWRProcDataHeader();
			mAtosUpsclr.WR_Ups_clr.ExecCommand();

			// An empty result with bClear and bFirst set opens the phase for the consumer. It
			// carries the phase, TrafoKZ, the parameters and, if recorded, the temperatures at T0.
			GotResultWREmpty resultsEmpty = new GotResultWREmpty { Phase = step.Step, TrafoCombiKZ = trafo.TrafoKZ, MeasFlgs = new mAtosMeasurementFlgs { bClear = true, bFirst = true }, MeasParameter = trafo.MeasParameter };
			if(TemperaturesAtT0 != null )resultsEmpty.LoadTemperaturValues(TemperaturesAtT0);
			ongotresult?.Invoke(resultsEmpty);
			RestartAdjust();
			// outsideRY13 counts results that get past the skip checks since the averaging buffer
			// was last cleared; range2 counts status-code-2 reports.
			int outsideRY13 = 0;
			int range2 = 0;
			CheckWRConnection(CheckConnectionTypeWR.Reset, ctr, null, wrMeasState);
			en(true);
			// For normal WR both voltage-channel gains are zeroed before the measure mode and
			// sources are set. They are raised again after source start, and only for valid
			// voltage channels.
			if(wrmeas == WRMeas.WR)
			{
				SetParameterWR(WRUU1Gain.Gain_U0___);
				SetParameterWR(WRUU2Gain.Gain_U0___);
			}
			en(true);
			SetParameterWR(trafo.MeasParameter.MeasMode);
			SetParameterWR(trafo.MeasParameter.PSH);
			SetParameterWR(trafo.MeasParameter.PSL);
			en(true);
			SetParameterWR(trafo.MeasParameter.UtestH);
			SetParameterWR(trafo.MeasParameter.UtestL);
			en(true);
			SetParameterWR(trafo.MeasParameter.TimeOffset);
			SetParameterWR(trafo.MeasParameter.ItestH);
			SetParameterWR(trafo.MeasParameter.ItestL);
			SetParameterWR(trafo.MeasParameter.Caption);
			SetParameterWR(trafo.MeasParameter.StabilityAssistant);
			SetParameterWR(trafo.MeasParameter.TempCalc);
			SetParameterWR(trafo.MeasParameter.ConverterH);
			SetParameterWR(trafo.MeasParameter.ConverterL);
			SetParameterWR(trafo.MeasParameter.UuAutoInvert);
			LogMessage("MessenWR2_ABC(2) START");
			SendInfo(MAtosMessage.SendHeaderInfo, ActualParameterWR.MeasMode);
			// Non-Demag runs start at 3. The check at the top of code 13 decrements until the
			// value is -1, so four results (at 3, 2, 1, 0) are dropped before any is shown. Demag
			// starts at -1 and skips none there.
			SkipNextResult = wrmeas == WRMeas.Demag ? -1 : 3;
			// Demag clears the integrator with demagData.Header.Rdc_B0 as its run value; other
			// runs use the plain clear.
			if(wrmeas== WRMeas.Demag) new WRIntegrateClearRun(demagData.Header.Rdc_B0).ExecCommand();
			else WRIntegrate.Clear.ExecCommand();

			// Two polls with true and one with false run before any source is switched on.
			en(true);
			en(true);
			en(false);

			// Source start-up by magnetisation mode. Any value not listed, Nothing included, takes
			// the Trafo_H path through default.
			switch(ActualParameterWR.MeasMode.TrafoMag)
			{
				case  mAtosMeasMode.eTrafoMag.Trafo_H:
				default:
				{
					// With smooth start for H, each valid source whose test current exceeds the
					// option limit is first set to that limit. For example, Itest 10 with a limit
					// of 2 sends 2, while smaller test currents are left as they are.
					if(Option.WR_SmoothStart.H)
					{
						if(ActualParameterWR.MeasMode.WR_I1valid && ActualParameterWR.ItestH.Itest > Option.WR_H_SmoothStart_Ilim.H )
							new WRPSTestCurrent_H(Option.WR_H_SmoothStart_Ilim.H).ExecCommand();
						if(ActualParameterWR.MeasMode.WR_I2valid && ActualParameterWR.ItestL.Itest > Option.WR_H_SmoothStart_Ilim.L )
							new WRPSTestCurrent_L(Option.WR_H_SmoothStart_Ilim.L).ExecCommand();
					}
					// Protect level H is forced high only when the option is true and the tap
					// changer is an OLTC. ProtectLevelAlwaysHigh records that this happened.
					if(Option.WR_TrafoH_with_ProtectHigh == true  &&
						trafo.MeasParameter.TapControllerParameter is { ChangerType: TapChangerType.OLTC })
					{
						LogMessage("TrafoH: ProtectLevelAlwaysHigh");
						WRProtectLevelH.High.ExecCommand();
						ProtectLevelAlwaysHigh = true;
					}

					// Each source is powered only if its current channel is valid, and the
					// channels are enabled from the measure mode.
					WRPSOn.PSH(ActualParameterWR.MeasMode.WR_I1valid);
					WRPSOn.PSL(ActualParameterWR.MeasMode.WR_I2valid);
					WRMeasCtr.EnableCh(trafo.MeasParameter.MeasMode);
				}
					break;
				case  mAtosMeasMode.eTrafoMag.Trafo_X:
				{
					// Smooth start for Trafo_X caps each valid source's current at 1 and sets
					// fixed test voltages of 5 for H and 2 for L. The full currents are sent by
					// the commands issued at ctr 1 in the loop.
					if(Option.WR_SmoothStart.L)
					{
						if(ActualParameterWR.MeasMode.WR_I1valid)
						{
							if(ActualParameterWR.ItestH.Itest > 1) new WRPSTestCurrent_H(1).ExecCommand();
							new WRPSTestVoltageH(5, 0, 0).ExecCommand();
						}
						if(ActualParameterWR.MeasMode.WR_I2valid)
						{
							if(ActualParameterWR.ItestL.Itest > 1) new WRPSTestCurrent_L(1).ExecCommand();
							new WRPSTestVoltageL(2, 0, 0).ExecCommand();

						}
					}

					WRPSOn.PSH(ActualParameterWR.MeasMode.WR_I1valid);
					WRPSOn.PSL(ActualParameterWR.MeasMode.WR_I2valid);
					WRMeasCtr.EnableCh(trafo.MeasParameter.MeasMode);
				}
					break;
				case  mAtosMeasMode.eTrafoMag.Trafo_HX:
				{
					// Under smooth start Trafo_HX caps the currents at 5 for H and 25 for L. Only
					// PSH and channel 1 start here; PSL is switched on when the Wait_PS1_stable
					// stage ends.
					if(Option.WR_SmoothStart.H)
					{
						if(ActualParameterWR.MeasMode.WR_I1valid && ActualParameterWR.ItestH.Itest > 5 )
							new WRPSTestCurrent_H(5).ExecCommand();
						if(ActualParameterWR.MeasMode.WR_I2valid && ActualParameterWR.ItestL.Itest > 25 )
							new WRPSTestCurrent_L(25).ExecCommand();
					}

					// Here the protect-high decision comes from isProtectH_HighAllowed instead of
					// the option and tap-changer check used for Trafo_H.
					if( isProtectH_HighAllowed(ActualParameterWR) )
					{
						LogMessage("TrafoH: ProtectLevelAlwaysHigh");
						WRProtectLevelH.High.ExecCommand();
						ProtectLevelAlwaysHigh = true;
					}
					WRPSOn.PSH(true);
					WRPSOn.PSL(false);
					WRMeasCtr.EnableCh(true, false);
				}
					break;
			}



			// Demag sends the actual step's pulse. Udt pulses use the integral computed from
			// IntUdt_start, Ix pulses pass 0 first and a current computed from the start current
			// second, and any other type sends a pulse reset.
			if(wrmeas == WRMeas.Demag)
			{
				switch(demagData.ActualStep.PulseType)
				{
					case WRDemagSteps.PulseType.Udt:
					{
						var actStep = demagData.ActualStep;
						new WRPSPulse(actStep.Calc_IntUdt(demagData.IntUdt_start), 0).ExecCommand();
					}
						break;

					case WRDemagSteps.PulseType.Ix:
					{
						double I2 = 0;
						var actStep = demagData.ActualStep;
						new WRPSPulse(I2,actStep.CalcI(demagData.Header.StartCurrent.Itest)).ExecCommand();
						break;
					}
					default:
						WRPSPulse.PulseReset.ExecCommand();
						break;
				}
			} else
			{
				// Normal runs zero both gains again and send a pulse reset.
				SetParameterWR(WRUU1Gain.Gain_U0___);
				SetParameterWR(WRUU2Gain.Gain_U0___);
				WRPSPulse.PulseReset.ExecCommand();
			}

			// The loop's state machine starts from Wait_PS1_stable. Gains are then set only for
			// the voltage channels the measure mode marks valid.
			wrMeasState = WrMeasState.Wait_PS1_stable;
			if(ActualParameterWR.MeasMode.WR_U1valid)
			{
				SetParameterWR(trafo.MeasParameter.UU1Gain);
			}
			if(ActualParameterWR.MeasMode.WR_U2valid)
			{
				SetParameterWR(trafo.MeasParameter.UU2Gain);
			}

			// The power-on substate is set only if it is not already set.
			if(!ActState.isSubState(Status.WRPowerOn))
			{
				ActState.SetSubState(Status.WRPowerOn);
			}

			// Forces one clear of the averaging buffer on the first result that reaches the
			// averaging step.
			bClrOnceAverageRamp = true;

			// While this is true, SetAllParameter runs at the end of each full pass.
			NewSettingsAllowed = true;
			LogMessage($"Start loop Cnt={ctr}");
			do
			{

				// Each pass reads one status. results is replaced every pass and may be null,
				// which the null-conditional reads below allow for.
				var ryState = MainStatusHandlerWR(true, false, out results);
				RelSettings?.applySettings(results);

				if(wrmeas != WRMeas.Demag)
				{
					// Connection checks run every pass for normal measurements but not for Demag.
					CheckWRConnection(CheckConnectionTypeWR.CheckHX, ctr, results, wrMeasState);
				}
				// A Stop already set ends the loop here, before any result handling.
				if(Stop) break;
				// The limits are 8.5 on channel 1 and 35 on channel 2, and a null results makes
				// both comparisons false. Exceeding either stops the measurement and sets Stop,
				// but the rest of the pass still runs, so a shown result is flagged last and the
				// do-while exits after it.
				if(Option.CheckOvercurrentHX == true)
				{
					if(results?.CH_1.I > 8.5)
					{
						LogMessage($"PSH: Overcurrent I1={results?.CH_1.I:F2}");
						SendInfo(MAtosMessage.ExcPSH_Overcurrent);
						StopMeasurement();
						Stop = true;
					}
					if(results?.CH_2.I > 35)
					{
						LogMessage($"PSL: Overcurrent I2={results?.CH_2.I:F2}");
						SendInfo(MAtosMessage.ExcPSL_Overcurrent);
						StopMeasurement();
						Stop = true;
					}
				}

				// AC loss and a latched emergency flag abort through exceptions, which pass the
				// catch blocks and then the finally shutdown.
				if(!MAtosFlgs.WR_PS_ACOk.Value)
				{
					throw new ExcPowerACLost();
				}
				if(MAtosFlgs.WR_Emergency.ValueLatched)
				{
					throw new ExcEmergenyPressed();
				}


				switch(ryState.Code)
				{

					// A third range-2 report aborts the run. range2 is reset only on passes where
					// the averaging buffer is empty.
					case 2:
						range2++;
						if(range2 > 2)
						{
							throw new ExcTestSetup();
						}
						WRMeasCtr.WR_AVG.Clear();
						break;

					case 4: // zh
						// Status 4 only pauses 20 ms before the next pass.
						Thread.Sleep(20);
						break;

					// Status 13 carries a result; a null result is ignored.
					case 13:
						if(results != null)
						{
							results.MeasParameter = ActualParameterWR;
							// Every result, skipped ones included, is passed to TRmeasCharge
							// before the skip check.
							TRmeasCharge.AddResult(results);
							if(SkipNextResult != -1)
							{
								SkipNextResult--;
								LogMessage($"Skip Result");
								// In a do-while, continue jumps to the loop condition, so a
								// skipped pass also bypasses SetAllParameter at the end.
								continue;
							}
							GotResultWR ShowResult;
							// Demag steps with a non-zero pulse type build the shown result with
							// NewResultDemag. All others go through WRMeasCtr.NewResults with the
							// current ResultStatus.
							if(wrmeas == WRMeas.Demag && (int)demagData.ActualStep.PulseType != 0)
							{
								ShowResult = NewResultDemag(results);
							}
							else
							{
								ShowResult = WRMeasCtr.NewResults(results, ResultStatus);
							}

							// Select probes for avg temp
							ActualParameterWR.TempCalc.CalcAvgTemp(ShowResult);
							// Check for missing probes
							if(ActualParameterWR.TempCalc.CheckProbesAvailable(ShowResult, out var probelocations))
							{
								MAtosFlgs.BB_TempProbeMissing.sTextPos = probelocations;
								MAtosFlgs.BB_TempProbeMissing.SetValue(true);
							}
							else
							{
								MAtosFlgs.BB_TempProbeMissing.sTextNeg = "";
								MAtosFlgs.BB_TempProbeMissing.SetValue(false);
							}

							// Voltage converter does need temperature, therefore it must be called after temp calculation

							ActualParameterWR.ConverterH?.Convert(ShowResult);
							ActualParameterWR.ConverterL?.Convert(ShowResult);
							// ctr counts results that get past the first skip check. The states
							// below compare it against fixed counts, and most transitions reset it
							// so the next state counts from its own start.
							ctr++;
							LogMessage($"Cnt={ctr}");

							switch(ActualParameterWR.MeasMode.TrafoMag)
							{
								case eTrafoMag.Nothing:
									break;

								case eTrafoMag.Trafo_H:
								{
									// In Trafo_H, the Off, retry, PS2 and discharge states are not
									// expected. They report ErrLogic and still run the protect and
									// source checks.
									switch(wrMeasState)
									{
										case WrMeasState.Off:
										case WrMeasState.Wait_PS1_retry:
										case WrMeasState.Wait_PS2_stable:
										case WrMeasState.DischargePS2:
										case WrMeasState.DischargePS2_1:
										case WrMeasState.DischargePS1:
											SendInfo(MAtosMessage.ErrLogic);
											if(WR_ProtSns_H || WR_ProtSns_X) throw new ExcTestSetup();
											CheckPSOnAB_Exception();
											CheckPSOnCD_Exception();
											break;

										// In Wait_PS1_stable the booster starts at the 5th counted
										// result (the 20th for Demag). At the 50th, a channel 1
										// current below 0.00025 starts measuring directly and
										// resets ctr.
										case WrMeasState.Wait_PS1_stable:
											if(wrmeas == WRMeas.Demag)
											{
												if(ctr == 20)
												{
													StartBooster(results.CH_1.I);
												}
											}
											else
											{
												if(ctr == 5)
												{
													StartBooster(results.CH_1.I);
												}
											}
											if(ctr == 50 && results.CH_1.I < 0.00025)
											{
												StartMeasure(trafo.MeasParameter, WrMeasState.measure);
												DiscontuinityTest(ActualParameterWR.MeasMode.WR_I1valid ? eDiscontinuity.StartI1 : eDiscontinuity.StartI2);
												SetParameterWR(trafo.MeasParameter.TPFilter);

												ctr = 0;
											}
											// After more than 5 results, once Change2Show is set,
											// the run either switches to voltage mode if either
											// test current asks for it, or corrects the current
											// and starts measuring. Both branches reset ctr.
											if(ctr > 5 && WRMeasCtr.Change2Show.isSet)
											{
												if(ActualParameterWR.ItestH.Change2Usource ||
												   ActualParameterWR.ItestL.Change2Usource)
												{
													Switch2Umode.Start(results, trafo.MeasParameter.DrmConfig);
													StartMeasure(trafo.MeasParameter, WrMeasState.Switch2Umode1);
													SetParameterWR(trafo.MeasParameter.TPFilter);
													ctr = 0;
												}
												else
												{
													CorrectCurrent.CorrectHL(this, results);
													StartMeasure(trafo.MeasParameter, WrMeasState.measure);
													DiscontuinityTest( ActualParameterWR.MeasMode.WR_I1valid ? eDiscontinuity.StartI1 : eDiscontinuity.StartI2);
													SetParameterWR(trafo.MeasParameter.TPFilter);
													ctr = 0;
												}
											}

											// An H protect sense turns the booster on and restarts
											// via ExcRestartMeasurement, unless the H booster is
											// disabled, which raises a setup error. An X sense is
											// always a setup error in this state.
											if(WR_ProtSns_H)
											{
												if(TestObject.isHBoosterDisabled) throw new ExcTestSetup();
												TestObject.DUT?.Booster(true, "Trafo_H: WR_ProtSns_H");
												throw new ExcRestartMeasurement();
											}
											if(WR_ProtSns_X) throw new ExcTestSetup();

											CheckPSOnAB_Exception();
											CheckPSOnCD_Exception();
											break;

										case WrMeasState.Switch2Umode1:
											// Until Next returns true, the state stays
											// Switch2Umode1 and each result goes to Next again.
											if(Switch2Umode.Next(results))
											{
												StartMeasure(trafo.MeasParameter, WrMeasState.measure);
												ctr = 6; // give UU1Gain one more sec to settle
											} else
											{
												
											}
											break;

										case WrMeasState.measure:

											// While measuring, any protect sense is a setup error.
											// At the 4th counted result the actual currents are
											// stored if channel 1 is valid. After the switch-over,
											// ctr resumes at 6, so this call is not reached on
											// that path.
											if(WR_ProtSns_H || WR_ProtSns_X) throw new ExcTestSetup();

											if(ctr == 4 && ActualParameterWR.MeasMode.WR_I1valid)
											{
												TestObject.WR_Iact_SetValues(results, ResultStatus);
											}

											Switch2Umode.Next(results);
											CheckPSOnAB_Exception();
											CheckPSOnCD_Exception();
											break;

									}
								}
									break;

								case eTrafoMag.Trafo_X:
								{
									switch(wrMeasState)
									{
										// Trafo_X handles Wait_PS1_retry as a working state,
										// unlike Trafo_H and Trafo_HX.
										case WrMeasState.Off:
										case WrMeasState.Wait_PS2_stable:
										case WrMeasState.DischargePS2:
										case WrMeasState.DischargePS2_1:
										case WrMeasState.DischargePS1:
											SendInfo(MAtosMessage.ErrLogic);
											if(WR_ProtSns_H || WR_ProtSns_X) throw new ExcTestSetup();
											CheckPSOnAB_Exception();
											CheckPSOnCD_Exception();
											break;

										case WrMeasState.Wait_PS1_stable:
											// At the first counted result under smooth start L,
											// each valid source gets its real target. H uses the
											// UduCurve.H_Low value for ItestH plus TestObject's
											// maximum set voltage; L uses the maximum alone. Both
											// voltage ramps end at 2, and the H current command
											// also ramps with end 2.
											if(ctr == 1 && Option.WR_SmoothStart.L)
											{
												if(ActualParameterWR.MeasMode.WR_I1valid)
												{
													double uSet = UduCurve.H_Low.CalcU(ActualParameterWR.ItestH.Itest);
													uSet = TestObject.WR_GetUset_Max('H', eTrafoMag.Trafo_X) + uSet;

													LogMessage($"MessenWR2_ABC TrafoX PSH On UL={uSet}");
													WRPSDU.PSH_DU_PS.ExecCommand();

													var cmd1 = new WRPSUtest_H(true)
													{
														Utest = uSet,
														Rcomp_Ohm = Option.Rtot.H * 1000,
														TimeRampEnd_s = 2
													};
													SetParameterWR(cmd1);
													var cmd2 = new WRPSTestCurrent_H(ActualParameterWR.ItestH.Itest)
													{
														TimeRampEnd = 2,
														Change2Usource = ActualParameterWR.ItestH.Change2Usource
													};
													SetParameterWR(cmd2);
												}
												if(ActualParameterWR.MeasMode.WR_I2valid)
												{
													double uSet = TestObject.WR_GetUset_Max('L', eTrafoMag.Trafo_X);
													LogMessage($"MessenWR2_ABC TrafoX PSL On UL={uSet:F2}");
													WRPSDU.PSL_DU_PS.ExecCommand();
													var cmd1 = new WRPSUtest_L()
													{
														Utest = uSet,
														Rcomp_Ohm = Option.Rtot.L,
														TimeRampEnd_s = 2,
													};
													SetParameterWR(cmd1);
													var cmd2 = new WRPSTestCurrent_L(ActualParameterWR.ItestL.Itest)
													{
														Change2Usource = ActualParameterWR.ItestL.Change2Usource,
													};
													SetParameterWR(cmd2);

												}
											}
											// The Change2Show transition follows the same choice
											// as in Trafo_H.
											if(ctr > 5 && WRMeasCtr.Change2Show.isSet)
											{
												if(ActualParameterWR.ItestH.Change2Usource ||
												   ActualParameterWR.ItestL.Change2Usource)
												{
													Switch2Umode.Start(results, trafo.MeasParameter.DrmConfig);
													StartMeasure(trafo.MeasParameter, WrMeasState.Switch2Umode1);
													SetParameterWR(trafo.MeasParameter.TPFilter);
													ctr = 0;
												}
												else
												{
													CorrectCurrent.CorrectHL(this, results);
													StartMeasure(trafo.MeasParameter, WrMeasState.measure);
													DiscontuinityTest(ActualParameterWR.MeasMode.WR_I1valid ? eDiscontinuity.StartI1 : eDiscontinuity.StartI2);
													SetParameterWR(trafo.MeasParameter.TPFilter);
												}

											}

											// An H sense is recovered here instead of aborting.
											// Each valid source is limited to 90% of its read
											// maximum but at least 2 (40 gives 36; 1.5 gives 2),
											// switched off and zeroed with a short beep. The state
											// then moves to Wait_PS1_retry and the stored maxima
											// are cleared.
											if(WR_ProtSns_H)
											{

												var (aupsh, aupsl) = mAtosUpsmax.WR_Ups_max.AskResult();
												if(ActualParameterWR.MeasMode.WR_I1valid)
												{
													LogMessage($"MessenWR2_ABC UPSH max {aupsh}");
													var cmd1 = new WRPSUtest_H(true)
													{
														Utest = Math.Max(2, aupsh * .9)
													};
													SetParameterWR(cmd1);
													WRPSOn.PSH(false);
													WRPSDU.PSH_DU_Zero.ExecCommand();
													mAtosBeep.mAtosBeep_VeryShort.ExecCommand();
												}
												if(ActualParameterWR.MeasMode.WR_I2valid)
												{
													LogMessage($"MessenWR2_ABC UPSL max {aupsl}");
													var cmd1 = new WRPSUtest_L()
													{
														Utest = Math.Max(2, aupsl * .9)
													};
													SetParameterWR(cmd1);
													WRPSOn.PSL(false);
													WRPSDU.PSL_DU_Zero.ExecCommand();
													mAtosBeep.mAtosBeep_VeryShort.ExecCommand();
												}

												ctr = 0;
												wrMeasState = WrMeasState.Wait_PS1_retry;
												mAtosUpsclr.WR_Ups_clr.ExecCommand();
											}
											else
											{
												if(WR_ProtSns_X) throw new ExcTestSetup();

												CheckPSOnAB_Exception();
												CheckPSOnCD_Exception();
											}
											break;

										case WrMeasState.Wait_PS1_retry:
											// Each pass with ProtSenseH active restarts ctr. Once
											// ProtRel_H has dropped and more than 5 results have
											// passed, the sources come back on, the L drive goes
											// to auto and the stable wait starts again.
											if(MAtosFlgs.WR_ProtSenseH.Value)
											{
												ctr = 0;
											}
											else if(!MAtosFlgs.WR_ProtRel_H.Value && ctr > 5)
											{
												ctr = 0;
												WRPSOn.PSH(ActualParameterWR.MeasMode.WR_I1valid);
												WRPSOn.PSL(ActualParameterWR.MeasMode.WR_I2valid);
												WRPSDU.PSL_DU_Auto.ExecCommand();
												wrMeasState = WrMeasState.Wait_PS1_stable;
												WR_ProtSns_H = false; // clear pending ProtectSense
											} else
											{
												// Waiting for release
											}
											break;

										case WrMeasState.Switch2Umode1:
											if(Switch2Umode.Next(results))
											{
												StartMeasure(trafo.MeasParameter, WrMeasState.measure);
											}
											else
											{
												
											}
											break;

										case WrMeasState.measure:

											if(WR_ProtSns_H || WR_ProtSns_X)
											{
												throw new ExcTestSetup();
											}

											Switch2Umode.Next(results);

											CheckPSOnAB_Exception();
											CheckPSOnCD_Exception();
											break;
									}
								}
									break;

								case eTrafoMag.Trafo_HX:
								{
									switch(wrMeasState)
									{
										case WrMeasState.Wait_PS1_stable:
											// At the 5th result the booster starts. If the
											// nameplate ratio is not valid, the charge-based
											// estimate is used when channel 1 reached under 80% of
											// ItestH or the estimate is below 130. For example,
											// 3.5 A of 5 A gives 0.70, so the estimate is used
											// whatever its value.
											if(ctr == 5)
											{
												StartBooster(results.CH_1.I);

												if(!Nameplate.isVRValid(TapChanger))
												{
													double trvalue = TRmeasCharge.Calc();
													double current1 = results.CH_1.I / ActualParameterWR.ItestH.Itest;
													if(current1 < .8 || trvalue < 130)  TestObject.WR_TR_SetValue(trvalue);
													LogMessage($"TR={TestObject.DUT!.TR:F3} I1={current1 :P0}");
												}
												if(Option.WR_SmoothStart.L)
												{
													new WRPSTestVoltageL(2, 0, 0).ExecCommand();
												}
											}

											if(WR_ProtSns_H)
											{
												if(TestObject.isHBoosterDisabled) throw new ExcTestSetup();
												TestObject.DUT?.Booster(true, "Trafo_HX: WR_ProtSns_H");
												LogMessage("Trafo_HX: WR_ProtSns_H");
												throw new ExcRestartMeasurement();
											}
											if(WR_ProtSns_X) throw new ExcTestSetup();

											// After more than 5 results with Change2Show set, only
											// the H current is corrected. PSL then starts,
											// measurement control restarts, the channels follow
											// the measure mode, and the max-voltage query discards
											// stale values.
											if(ctr > 5 && WRMeasCtr.Change2Show.isSet)
											{

												CorrectCurrent.CorrectHL(this, results, true, false);
												if(Option.WR_SmoothStart.L)
												{
													SmoothHXChargeX.Start();
												}
												WRPSOn.PSL(true);
												WRMeasCtr.Restart();
												WRMeasCtr.EnableCh(trafo.MeasParameter.MeasMode);
												mAtosUpsmax.WR_Ups_max.AskResult(); // Clear on Voltages on Start of Charge
												wrMeasState = WrMeasState.Wait_PS2_stable;
											}

											CheckPSOnAB_Exception();
											break;

										case WrMeasState.Wait_PS2_stable:
											// In the PS2 wait an H sense raises ExcTestSetup2PS
											// rather than a restart.
											if(WR_ProtSns_H)
											{
												LogMessage("MessenWR2_ABC Protect H 2PS");
												throw new ExcTestSetup2PS();
											}

											if(WR_ProtSns_X) throw new ExcTestSetup();

											// With smooth start L, Ramp is fed each result and
											// measuring waits while it returns false; without
											// smooth start nothing is awaited.
											bool bWaitForRmpEnd = Option.WR_SmoothStart.L ? !SmoothHXChargeX.Ramp(results) : false;

											if(ctr > 5 && WRMeasCtr.Change2Show.isSet && !bWaitForRmpEnd)
											{
												CorrectCurrent.CorrectHL(this, results, false);
												StartMeasure(trafo.MeasParameter, WrMeasState.measure);
												SetParameterWR(trafo.MeasParameter.TPFilter);
												DiscontuinityTest(eDiscontinuity.StartI1);
											}
											break;

										case WrMeasState.Switch2Umode1:
											// Results in Switch2Umode1 cause no action for
											// Trafo_HX.
											break;

										case WrMeasState.measure:
											if(WR_ProtSns_H || WR_ProtSns_X)
											{
												throw new ExcTestSetup();
											}
											CheckPSOnAB_Exception();
											CheckPSOnCD_Exception();
											break;

										case WrMeasState.Off:
										case WrMeasState.Wait_PS1_retry:
										case WrMeasState.DischargePS2:
										case WrMeasState.DischargePS2_1:
										case WrMeasState.DischargePS1:
											SendInfo(MAtosMessage.ErrLogic);
											if(WR_ProtSns_H || WR_ProtSns_X) throw new ExcTestSetup();
											CheckPSOnAB_Exception();
											CheckPSOnCD_Exception();
											break;

									}
								}
									break;
							}
							// Clearing results makes the out value null after a code-13 pass.
							// ShowResult then gets its phase and TrafoKZ from this call.
							results = null;
							ShowResult.Phase = step.Step;
							ShowResult.TrafoCombiKZ = trafo.TrafoKZ;

							// The averaging buffer is cleared on every pass while bClrAverageRamp
							// is set, and once after the loop starts; outsideRY13 restarts with
							// each clear.
							if(bClrAverageRamp | bClrOnceAverageRamp)
							{
								WRMeasCtr.WR_AVG.Clear();
								outsideRY13 = 0;
								bClrOnceAverageRamp = false;
							}


							// A SkipNextResult still positive here drops the result after
							// averaging is handled but before it is counted or shown.
							if(SkipNextResult > 0)
							{
								SkipNextResult--;
								continue;
							}

							outsideRY13++;

							// On the second result after a clear, a negative CHR_1.QualR discards
							// the average again.
							if(outsideRY13 == 2)
							{
								// zero current detection could be wrong because U,I old values
								if(ShowResult.CHR_1.QualR < 0) WRMeasCtr.WR_AVG.Clear();
							}

							// An empty averaging buffer means nothing is shown and range2 resets.
							// Otherwise the result gets the relay settings, is flagged last if
							// Stop is set, updates the actual currents and is sent.
							int nothingtoshow = WRMeasCtr.WR_AVG.NumOfValuesInAvgBuffer;

							if(nothingtoshow > 0)
							{
								RelSettings?.applySettings(ShowResult);
								if(Stop)
								{
									ShowResult.MeasFlgs.bLast = true;
								}
								{
									TestObject.WR_Iact_SetValues(ShowResult, ResultStatus);
									// if last RY13 results shall not be shown
									if(ShowResult.MeasFlgs.bShow)
									{
										LastResult = ShowResult;
									}
									ongotresult?.Invoke(ShowResult);
								}
							}
							else
							{
								range2 = 0;
							}


							// A last-flagged result, or a measure time asking for the next phase,
							// raises EventNewSettings with no button and ends the loop after this
							// pass.
							if(ShowResult.MeasFlgs.bLast || ActualParameterWR.MeasureTime.NextPhase)
							{
								EventNewSettings(this,
									new NewSettingsButtonEventArgs(NewSettingsButtonEventArgs.Buttoncontrol
										.None));
								bLast = true;
							}
						}


						break;


					default:
						// Any other status code is reported as not OK with the status name, and
						// the loop continues.
						SendInfo(MAtosMessage.ErrRespNotOk, "?m1", ryState.Name);
						break;
				}


				// Passes left through continue do not reach this point.
				if(NewSettingsAllowed)
				{
					SetAllParameter();
				}

			} while(!bLast && !Stop);

			// Cleared only on a normal loop exit; an exception leaves NewSettingsAllowed as it
			// was.
			NewSettingsAllowed = false;
		}
		catch(ExCept e)
		{
			// Driver exceptions report their own message via SendInfo, while other exceptions are
			// sent as a generic error with their text. Both kinds are rethrown, and finally runs
			// before they leave the method.
			e.SendDrabeDexMessage(SendInfo);
			throw;
		}
		catch(Exception e)
		{
			SendInfo(MAtosMessage.Error, e.Message);
			throw;
		}
		finally
		{
			// bStoreD is false only when MeasureTime is a WRMeasureIntervall with
			// ChangeTap_after_Store false; a null or any other MeasureTime gives true.
			var bStoreD = (ActualParameterWR.MeasureTime is not WRMeasureIntervall {ChangeTap_after_Store: false} );
			DiscontuinityTest(eDiscontinuity.Stop);

			// With no shown result, the consumer gets an empty last result with bStore false.
			// Otherwise the last shown result is resent as last, with bStore taken from bStoreD,
			// unless it already had both bLast and bStore set; in that case nothing is sent.
			if(LastResult == null)
			{
				ongotresult?.Invoke(new GotResultWREmpty {MeasFlgs = new mAtosMeasurementFlgs {bLast = true, bStore = false,bShow = true}, Phase = step.Step});
		
			} else
			{
				if(!LastResult.MeasFlgs.bLast || !LastResult.MeasFlgs.bStore)
				{
					LastResult.MeasFlgs.bLast = true;
					LastResult.MeasFlgs.bStore = bStoreD;
					TestObject.WR_Iact_SetValues(LastResult, ResultStatus);
					LogMessage($"MessenWR2_ABC(Adjust)  IH={TestObject.DUT!.H.Imeas_last} C={TestObject.DUT.H.Icorr}");
					LogMessage($"MessenWR2_ABC(Adjust)  IL={TestObject.DUT!.L.Imeas_last} C={TestObject.DUT.L.Icorr}");
					ongotresult(LastResult);
				}
			}
			// For WR both gains are zeroed, and for Demag the PSH drive goes to zero; any other
			// wrmeas value does neither.
			switch(wrmeas)
			{
				case WRMeas.WR:
					SetParameterWR(WRUU1Gain.Gain_U0___);
					SetParameterWR(WRUU2Gain.Gain_U0___);
					break;

				case WRMeas.Demag:
					WRPSDU.PSH_DU_Zero.ExecCommand();
					break;
			}
			LogMessage($"MessenWR2_ABC() STOP");
			// The discharge call receives LastResult, which may be null.
			WRDischarge(wrmeas, trafo, ongotresult, step.Step,LastResult);

			// Unlike the start-up wait, this wait has no Stop check and loops until both
			// protect-release flags drop.
			while(MAtosFlgs.WR_ProtRel_H.Value || MAtosFlgs.WR_ProtRel_X.Value)
			{
				en(false);
			}

			// After discharge both drives are set to Umax and, for non-Demag runs, the interval is
			// stopped. The integrator is then cleared and a final en(true) poll is made.
			WRPSDUUmaxH.PSH_DU_Umax.ExecCommand();
			WRPSDUUmaxL.PSL_DU_Umax.ExecCommand();


			if(wrmeas != WRMeas.Demag)
				WRMeasIntervall.WRMeasInterval_stop.ExecCommand();
			WRIntegrate.Clear.ExecCommand();
			en(true);
		}
	}
}
