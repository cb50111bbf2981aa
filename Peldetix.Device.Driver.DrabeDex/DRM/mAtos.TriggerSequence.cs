/*
 * Checks that Imotor and I12 trigger events arrive in the order expected for the configured test.
 * Init picks one of four modes from the Imotor and isDRM flags and moves the state machine to that
 * mode's start state. Each found trigger is then passed to CheckTriggerPattern, which advances the
 * state. Any unexpected event sends a warning through the shared DeviceControlDev instance and
 * writes it to the log, and usually closes the sequence at Finish. A restart call re-arms the
 * sequence only after it has reached Finish.
 */
using Peldetix.Device.Driver.Lib.DeviceControl;
using Peldetix.Device.Driver.DrabeDex.DeviceControl;
using System;
using System.Runtime.InteropServices;

namespace Peldetix.Device.Driver.DrabeDex.DRM;
internal class DRM_TriggerSequence
{
    readonly DeviceControlDev dc;

    public DRM_TriggerSequence()
    {
        // Until Init runs, Seq stays Init and every event is ignored.
        dc = DeviceControlDev.GetInstance();
        Seq = TrigSeq.Init;
    }

    public void Init(DRM_Config config)
    {
        // Maps the two flags to a mode. For example, Imotor true and isDRM false gives Mot____.
        TrigMode = ((config.DRM_Mode.Imotor, config.DRM_Mode.isDRM) switch
        {
            (true, true) => eTrigMode.Mot_DRM,
            (true, false) => eTrigMode.Mot____,
            (false, true) => eTrigMode.____DRM,
            (false, false) => eTrigMode._______,
        });
        Seq = StartSeq;
    }

    enum TrigSeq { Init, WaitMotor, WaitDRM, WaitDRMEnd, WaitMotorEnd, Finish }
    enum eTrigMode { Mot_DRM = 0, Mot____ = 1, ____DRM = 2, _______ = 3, }







    /// <summary>
    /// Mot_DRM starts by waiting for the motor, the same as Mot____. With neither trigger
    /// configured the start state is Init, so CheckTriggerPattern returns at once and no check is
    /// ever made.
    /// </summary>
    private TrigSeq StartSeq => TrigMode switch
    {
        eTrigMode._______ => TrigSeq.Init,
        eTrigMode.Mot____ => TrigSeq.WaitMotor,
        eTrigMode.____DRM => TrigSeq.WaitDRM,
        eTrigMode.Mot_DRM => TrigSeq.WaitMotor,
        _ => TrigSeq.Init,
    };

    private TrigSeq Seq;
    private TriggerFoundData lastTrigger;
    private eTrigMode TrigMode;

    /// <summary>
    /// check the Trigger pattern
    /// </summary>
    /// <param name="td">the new found pattern</param>
    /// <param name="Restart">if true: start a new test</param>
    public void CheckTriggerPattern(TriggerFoundData td, bool Restart)
    {
        // In Init nothing is recorded or checked. This covers both the time before Init and the
        // mode that uses no triggers.
        if (Seq == TrigSeq.Init) { return; }

        lastTrigger = td;
        // Captured before any transition, so the default warning names the state in which the
        // unexpected event arrived.
        TrigSeq SeqOld = Seq;

        #region function to output warning message
        void de(DCMessage.DeviceMessage Msg, string? Info= null) {
            // With no explicit text the message reads, for example, "WaitDRM, Imotor, HL
            // unexpected!".
            if(Info == null) {Info = $"{SeqOld}, {td.Source}, {td.Action} unexpected!"; }
            dc.SendInfo(Msg, Info);
            DeviceControlDev.LogMessage("CheckTriggerPattern()  " + Msg.Text + " " + Info);
        }
        #endregion

        #region restart

        if (Restart)
        {

            // A restart after a completed sequence returns to the start state. A restart in any
            // other state only warns and leaves the state unchanged.
            if (Seq == TrigSeq.Finish) { Seq = StartSeq; return; }

            de(MAtosMessage.WarnDRMTrigMotorMissing);
            return;
        }
        #endregion
        switch (TrigMode){
            // Only I12 edges count here: HL, then LH or AfterPost, completes the sequence. Imotor
            // events are ignored in every state before Finish. Any other I12 event warns and
            // forces Finish.
            case eTrigMode.____DRM:
                switch ((Seq, td.Source, td.Action)){
                    case (TrigSeq.WaitDRM, TriggerSource.I12, TriggerAction.HL):
                        Seq = TrigSeq.WaitDRMEnd;
                        break;
                    case (TrigSeq.WaitDRMEnd, TriggerSource.I12, TriggerAction.LH):
                    case (TrigSeq.WaitDRMEnd, TriggerSource.I12, TriggerAction.AfterPost):
                        Seq = TrigSeq.Finish;
                        break;
                    case (TrigSeq.Finish, _, _):
                        Seq = TrigSeq.Finish;
                        break;
                    case (_, TriggerSource.Imotor, _):
                        break;
                    default:
                        de(MAtosMessage.WarnDRMTrigDRMMissing);
                        Seq = TrigSeq.Finish;
                        break;
                }
                break;

            // Expected order is Imotor HL, I12 HL, I12 LH or AfterPost, then Imotor HL. An Imotor
            // LH or AfterPost during WaitDRMEnd ends the sequence early without a warning.
            case eTrigMode.Mot_DRM:
                switch ((Seq, td.Source, td.Action))
                {
                    case (TrigSeq.WaitMotor, TriggerSource.Imotor, TriggerAction.HL):
                        Seq = TrigSeq.WaitDRM;
                        break;
                    // An I12 event before the motor start warns, but the state keeps waiting for
                    // the motor.
                    case (TrigSeq.WaitMotor, TriggerSource.I12, _):
                        de(MAtosMessage.WarnDRMTrigMotorMissing, "_/‾ missing");
                        break;

                    // A second motor HL before any I12 edge means the DRM event was not seen, so
                    // the sequence is closed.
                    case (TrigSeq.WaitDRM, TriggerSource.Imotor, TriggerAction.HL):
                        de(MAtosMessage.WarnDRMTrigDRMMissing, "‾\\_");
                        Seq = TrigSeq.Finish;
                        break;
                    case (TrigSeq.WaitDRM, TriggerSource.Imotor, TriggerAction.AfterPost):
                        break;
                    case (TrigSeq.WaitDRM, TriggerSource.I12, TriggerAction.HL):
                        Seq = TrigSeq.WaitDRMEnd;
                        break;

                    case (TrigSeq.WaitDRMEnd, TriggerSource.Imotor, TriggerAction.LH):
                    case (TrigSeq.WaitDRMEnd, TriggerSource.Imotor, TriggerAction.AfterPost):
                        Seq = TrigSeq.Finish;
                        break;
                    case (TrigSeq.WaitDRMEnd, TriggerSource.I12, TriggerAction.LH):
                    case (TrigSeq.WaitDRMEnd, TriggerSource.I12, TriggerAction.AfterPost):
                        Seq = TrigSeq.WaitMotorEnd;
                        break;

                    case (TrigSeq.WaitMotorEnd, TriggerSource.Imotor, TriggerAction.HL):
                        Seq = TrigSeq.Finish;
                        break;
                    // AfterPost arriving while the closing motor edge is still awaited means that
                    // edge never came.
                    case (TrigSeq.WaitMotorEnd, TriggerSource.Imotor, TriggerAction.AfterPost):
                        de(MAtosMessage.WarnDRMTrigMotorMissing, "End missing");
                        Seq = TrigSeq.Finish;
                        break;
                    case (TrigSeq.WaitMotorEnd, TriggerSource.I12, TriggerAction.HL):
                    case (TrigSeq.WaitMotorEnd, TriggerSource.I12, TriggerAction.AfterPost):
                        break;

                    // In Finish only AfterPost is accepted without comment. Any other event there
                    // falls to the default case and warns again.
                    case (TrigSeq.Finish, _, TriggerAction.AfterPost):
                        Seq = TrigSeq.Finish;
                        break;
                    default:
                        de(MAtosMessage.WarnDRMTrigDRMMissing);
                        Seq = TrigSeq.Finish;
                        break;
                }
                break;
            // Expects Imotor HL to start and Imotor HL again to end. Any I12 event, or any Imotor
            // edge out of place, goes to the default case, warns and forces Finish.
            case eTrigMode.Mot____:
                switch ((Seq, td.Source, td.Action))
                {
                    case (TrigSeq.WaitMotor, TriggerSource.Imotor, TriggerAction.HL):
                        Seq = TrigSeq.WaitMotorEnd;
                        break;
                    case (TrigSeq.WaitMotorEnd, TriggerSource.Imotor, TriggerAction.HL):
                        Seq = TrigSeq.Finish;
                        break;
                    case (TrigSeq.WaitMotorEnd, TriggerSource.Imotor, TriggerAction.AfterPost):
                        de(MAtosMessage.WarnDRMTrigMotorMissing, "End missing");
                        Seq = TrigSeq.Finish;
                        break;
                    case (TrigSeq.Finish, _, TriggerAction.AfterPost):
                        Seq = TrigSeq.Finish;
                        break;
                    default:
                        de(MAtosMessage.WarnDRMTrigMotorMissing);
                        Seq = TrigSeq.Finish;
                        break;
                }
                break;
            case eTrigMode._______:
                // no trigger check as not used
                break;
        }
    }



}
