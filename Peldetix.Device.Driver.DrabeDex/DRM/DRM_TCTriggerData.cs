/*
 * Holds the data passed with trigger and periodic events. DRM_TriggerEvent carries the trigger
 * type, source, action, the LH/HL ticks and the motor result, and decides whether the combination
 * counts as a found trigger. TriggerFoundData records a single detected trigger with an untyped
 * payload. DRM_PeriodicDataEvent hands out the slow buffers together with the current period
 * count.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Runtime;
using System.Runtime.InteropServices;


namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    public  class DRM_TriggerEvent : EventArgs
    {
        public DRM_Trigger TriggerType;
        public TriggerSource TriggerSource;
        public TriggerAction TriggerAction;
        public DRM_Tick TickAtTrigLevel_LH;
        public DRM_Tick TickAtTrigLevel_HL;
        
        public DRM_TrigImotorResult TrigMotorResult;

        /// <summary>
        /// True only for an Imot_Irms LH trigger from the motor source, or an I12_falling or
        /// I12_discontinuity HL trigger from the I12 source; every other combination is false.
        /// </summary>
        public bool isTriggerFound() =>
            (TriggerType == DRM_Trigger.Imot_Irms && TriggerAction == TriggerAction.LH &&
             TriggerSource == TriggerSource.Imotor) ||
            ((TriggerType == DRM_Trigger.I12_falling || TriggerType == DRM_Trigger.I12_discontinuity) &&
             TriggerAction == TriggerAction.HL && TriggerSource == TriggerSource.I12);
    }

    /// <summary>
    /// Info ueber gefunden Trigger
    /// </summary>
    [DebuggerDisplay("Trigger = {Source}_{Action}")]
    public class TriggerFoundData
    {
        public TriggerSource Source;
        public TriggerAction Action;
        public DRM_Tick Tick;
        public object Data;

        public TriggerFoundData(TriggerSource source, TriggerAction action, DRM_Tick tick, object data)
        {
            Source = source;
            Action = action;
            Tick = tick;
            Data = data;
        }
    }

    /// <summary>
    /// Event fuer periodische Results (letzte&aktuelle Periode)
    /// </summary>
    public class DRM_PeriodicDataEvent : EventArgs
    {
        public  DRM_SlowDataBuffers SlowBuffers;
        public int ActualPeriod;    //Peroid count
        public  DRM_PeriodicType PeriodicType;

        public DRM_PeriodicDataEvent(DRM_PeriodicType periodicType, DRM_SlowDataBuffers slowBuffers, int actualPeriod)
        {
            SlowBuffers = slowBuffers;
            ActualPeriod = actualPeriod;
            PeriodicType = periodicType;
        }
    }
}
