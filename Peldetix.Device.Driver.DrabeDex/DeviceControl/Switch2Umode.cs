/*
 * Drives the power supply into voltage mode for a DRM measurement as a static state machine. Init
 * subscribes to the DRM fast handler's trigger and record events, and Stop removes them and marks
 * the sequence inactive. CalcRelaisSettings prepares the X sense and short relay objects. Start
 * then sets the supply voltage, diode and DU stage for the H or L side and sets SubState to 0.
 * Each later Next call advances one step through current limiting, the tap actions and the
 * per-transition measurements. RecordFinished signals the end of each record through
 * NextTransition.
 */
using System;
using System.Linq;
using Peldetix.Device.Driver.DrabeDex.DRM;
using Peldetix.Device.Driver.DrabeDex.Devices;
using Peldetix.Device.TransformerTable;
using static Peldetix.Device.Driver.DrabeDex.DeviceControl.MAtosMessage;


namespace Peldetix.Device.Driver.DrabeDex.DeviceControl
{
  /// <summary>
  /// Switches the power supply to voltage mode for the DRM measurement
  /// </summary>
  public static class Switch2Umode
  {
    static DeviceControlDev _DC;
    /// <summary>
    /// The instance is fetched lazily on first use and then cached for all later calls.
    /// </summary>
    static DeviceControlDev DC { 
      get {
        if (_DC == null) _DC = DeviceControlDev.GetInstance();
        return _DC; 
      } 
    }
    /// <summary>
    /// -1 means no DRM sequence is running, and isDRM is false then. Start sets it to 0, and Next
    /// increments it once per call.
    /// </summary>
    static int SubState;
    static GotResultStatus.Stat UIR;          

    static double  Isoll;
    static double  Ips;  
    static double  Ups;  
    static double  Rout;
    static double  Udiode;
    static double  Udu;
    static bool    isPSH;
    static bool    isHSide;
    static WRRelaisXsns   RelX_sns;  
    static WRRelaisXshort RelX_short;
    /// <summary>
    /// Set by RecordFinished and consumed by Next at step 30 to decide whether to measure another
    /// transition.
    /// </summary>
    static bool    NextTransition;
    static bool    EnableDRM;
    /// <summary>
    /// Stop runs first so repeated Init calls never subscribe the handlers twice.
    /// </summary>
    public static void Init(bool enableDRM) {
      Stop();
      EnableDRM = enableDRM;
      if (DRM_Handler.FastHandler != null && EnableDRM) {
        DRM_Handler.FastHandler!.TriggerEvent  += FastHandler_TriggerEvent;
        DRM_Handler.FastHandler!.RecordFinished += FastHandler_RecordFinished;
      }
    }

    public static void Stop() { 
      SubState = -1; 
      NextTransition = false;
      if (DRM_Handler.FastHandler != null) {
        DRM_Handler.FastHandler.RecordFinished  -= FastHandler_RecordFinished;
        DRM_Handler.FastHandler.TriggerEvent    -= FastHandler_TriggerEvent;
      }
    }

    private static void FastHandler_TriggerEvent(object? sender, DRM_TriggerEvent e)  {
      if (e.isTriggerFound()) {
        DeviceControlDev.TapController.DRMTriggerFound();
      }
      DeviceControlDev.LogMessage($"DRM: {(e.isTriggerFound() ? "!" : " ")} Type={e.TriggerType}, Src={e.TriggerSource}, Action={e.TriggerAction}");
    }

    private static void FastHandler_RecordFinished(object? sender, DRM_RecordFinished e) {
      if (e.LastResult) {
        DeviceControlDev.TapController.Stop();
      }
      NextTransition = true;
    }


    /// <summary>
    /// Does nothing unless Init enabled DRM. The results of the H side are used when U1 is valid,
    /// and the results of the L side otherwise.
    /// </summary>
    public static void Start(GotResultWR res, DRM_Config? drmConfig) {
      if (!EnableDRM) return;
      
      DRM_AutoGainU2.AutoSelectGainU2(res!, drmConfig);

      isPSH          = DC.ActualParameterWR.MeasMode.WR_I1valid;
      isHSide        = DC.ActualParameterWR.MeasMode.WR_U1valid;

      GotResultWR.ChR chr = isHSide ? res.CHR_1 : res.CHR_2;


      NextTransition = false;

      double Ropt = DeviceControlDev.Option.RtotCalc(DC.ActualParameterWR.MeasMode);

      if (isPSH) {
        UIR         = DC.ResultStatus.Status['H']!;
        Isoll       = DC.ActualParameterWR.ItestH!.Itest;
        Rout        = chr!.R;
        // For example, Rout=0.1 Ω, Ropt=0.05 Ω and Isoll=10 A give (0.216)·10=2.16 V. That is
        // below 3 V, so a 0.65 V diode drop is added for 2.81 V, and Udu becomes 0.19 V, which
        // lifts Ups to 3.0 V.
        Ups         = (Rout + Ropt + 0.066 /*Rcable*/ )* Isoll; // UoutSoll
        if (Ups < 3) {//PSH
          Udiode    = 0.65; //Diode drop at 10A
          if (Isoll < DeviceControlDev.Option.DRM_PSImax.H)
            DC.SendInfo(InfoDRMIncreaseCurrentInfo);
        }
        else 
          Udiode    = 0; 
        Ups += Udiode; 
        // The DU stage tops up the supply to at least 3 V. It is 0 when Ups already reaches 3 V.
        Udu = Math.Min(Math.Max(0, 3 - Ups), 3);


        DC.SetParameterWR(Udiode>0.5 ? WRPSDiode.PSH_Diode_Auto : WRPSDiode.PSH_Diode_Byp,  true);

        
        // The current limit is set 25 % above the test current. Next applies it at step 6, after
        // the voltage has been set.
        Ips   = Isoll * 1.25;
        if (Udu>0) { 
          new WRPSDUUmax('H', "du", Udu).ExecCommand(); //Maximalen du-Wert vorgeben
          WRPSDU.PSH_DU_High.ExecCommand();
          Ups += Udu;
        } else { 
          WRPSDU.PSH_DU_Zero.ExecCommand();
        }
        DC.SetParameterWR(new WRPSTestVoltageH(Ups, Ropt, 0, false), true);
      } else {// isPSL
        UIR         = DC.ResultStatus.Status['L']!;
        Isoll       = DC.ActualParameterWR.ItestL!.Itest;
        Rout        = chr!.R;
        Ups         = (Rout + Ropt)*Isoll; // UoutSoll
        // On the L side the diode is only used when both the voltage is below 2 V and the current
        // is below 2 A, and the top-up target is 2 V.
        if (Ups < 2 && Isoll < 2) { 
          Udiode    = 0.65; //Diode drop at 10A
          if (Isoll < DeviceControlDev.Option.DRM_PSImax.L)
            DC.SendInfo(InfoDRMIncreaseCurrentInfo);
        }
        else Udiode    = 0; 
        Ups += Udiode; 
        Udu = Math.Min(Math.Max(0, 2 - Ups), 2);
        DC.SetParameterWR(Udiode>0.5 ? WRPSDiode.PSL_Diode_Auto : WRPSDiode.PSL_Diode_Byp, true);

        Ips   = Isoll * 1.25;
        if (Udu>0) { 
          new WRPSDUUmax('L', "du", Udu).ExecCommand(); //Maximalen du-Wert vorgeben
          WRPSDU.PSL_DU_High.ExecCommand();
          Ups += Udu;
        } else { 
          WRPSDU.PSL_DU_Zero.ExecCommand();
        }
        DC.SetParameterWR(new WRPSTestVoltageL(Ups, Ropt, 0, false), true);
      }
      SubState = 0;
      DeviceControlDev.LogMessage($"Switch2Umode.Start(), Uout={UIR.Uout:F2}V, Iout={UIR.Iout:F2}A,  Ups={Ups:F2}V, Udu={Udu:F2}V, {(Udiode>0.5?"Di":"")} ");
    }
    
    /// <summary>
    /// DRM-Ablauf für Next wurde gestartet
    /// </summary>
    /// <returns>True wenn der Ablauf läuft</returns>
    public static bool isDRM => SubState >= 0;

    /// <summary>
    /// Returns true when DRM is disabled or not running, and at step 11. Otherwise it returns
    /// false. Steps 21–29 only wait. At step 30, with no finished record it drops back to 29, so
    /// every call re-checks. If more transitions remain, it counts on to 39 to restart the
    /// measurement and to 40 to start a tap action, then returns to 29. When no transitions remain,
    /// it stops and parks at 50/51.
    /// </summary>
    public static bool Next(GotResultWR res) {
      if (!EnableDRM) return true;
      if (!isDRM) return true;
      SubState++;
      switch (SubState) {
        case  0: case  50:  
          break; //warte auf volle Spannung
        case  6: if (isPSH)
            DC.SetParameterWR(new WRPSTestCurrent_H(Ips, false),  true);
          else 
            DC.SetParameterWR(new WRPSTestCurrent_L(Ips, false),  true);
          break;
        case  5: 
          break;
        case  9: 
          break;
        case 10:  DC.SendInfo(InfoStartDRM); 
          break;
        case 20: DeviceControlDev.TapController.StartTapAction(true); 
          DRM_Handler.StartMeasurement();
          break;
        case 30: if (NextTransition) {
            if (DRM_Handler.FastHandler!.MoreTransitions2Measure) {
              NextTransition = false;
              SubState = 30;
            } else {
              DeviceControlDev.TapController.Stop();
              DC.StopMeasurement();
              SubState = 50;
            }
          } else {
            SubState = 29;
          }
          break;
        case 39:  DRM_Handler.StartMeasurement(); 
          break;
        case 40: DeviceControlDev.TapController.StartTapAction(false); 
          SubState = 29;
          break;                    
        case 51: 
          SubState = 50;
          break;
        // RelX_short comes from CalcRelaisSettings, so that must have run before step 11 when
        // dynamic short circuit is configured.
        case 11: if (DRM_Handler.FastHandler!.Config.DynamicShortCircuit)
            DC.SetParameterWR(RelX_short!,  true);  
          return true;
      }
      return false;
    }


    /// <summary>
    /// Returns early when DRM is disabled, and any measure mode not listed throws.
    /// </summary>
    public static void CalcRelaisSettings(TrafoWR trafo, mAtosGoStep step) {
      if (!EnableDRM) return;

      DeviceControlDev.RelaisSetting  Relais  = new DeviceControlDev.RelaisSetting();
      Transformer.RelaisCodeCombi rCode;
      switch (trafo.WRMeasureMode) { 
        // In these modes only the relay objects are built from RelX, and nothing is sent to the
        // device.
        case DeviceControlDev.eWRMeasureMode.RelH_RelX:      
        case DeviceControlDev.eWRMeasureMode.Demag_TrafoVG:
          RelX_sns   = new WRRelaisXsns(trafo.MeasParameter.RelX);  
          RelX_short = new WRRelaisXshort(trafo.MeasParameter.RelX);  
          return; //nichts einstellen
        case DeviceControlDev.eWRMeasureMode.Trafo_VG: 
          if (trafo.TrafoKZ == null)
             throw new NullReferenceException();
          rCode = Transformer.RelaisCombination.GetRelaisCombinationWR(trafo.TrafoKZ.TrafoCombiWR, trafo.TrafoKZ.VG, trafo.TrafoKZ.D13).PrimSec.Phase(step.cStep);
          char c2 = trafo.MeasParameter.MeasMode.Isrc_R2;
          // When Isrc_R2 is not '0', RelX_sns and RelX_short keep their previous values, and the
          // existing RelX_sns is still sent below.
          if (c2 != '0') {
          } else if (string.IsNullOrEmpty(rCode.Sec.Value)) { 
            //nur Spannung ohne Strom
            var rx = new WRRelaisX(Transformer.RelaisCombination.GetRelaisCombinationWR(( 
                                   trafo.TrafoKZ.TrafoCombi.RelaisCombisWR.FirstOrDefault(s=>s.PN == Transformer.ePPPN.PPPN) ?? 
                                   trafo.TrafoKZ.TrafoCombi.RelaisCombisWR.First()), 
                                   trafo.TrafoKZ.VG, trafo.TrafoKZ.D13).PrimSec.Sec.Value);
            RelX_sns   = new WRRelaisXsns(rx);
            RelX_short = new WRRelaisXshort(rx);
          } else {
            // es ist ein eigener Relaisschaltungscode für die Sekundärseite angegeben.
            var rel = new WRRelaisX(rCode.Sec.Value);
            RelX_sns   = new WRRelaisXsns(rel);
            RelX_short = new WRRelaisXshort(rel);
          }
          DC.SetParameterWR(RelX_sns,  true);      
          Relais.Combi = rCode;
          return;
      }
      
      throw new NotImplementedException("Unknown WRMeasureMode");
    }
  }
}
