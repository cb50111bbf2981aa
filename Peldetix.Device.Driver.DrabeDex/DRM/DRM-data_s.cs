/*
 * Declares the enumerations for the stages of a DRM recording and its trigger logic, the trigger
 * kinds and sources, time-constant directions, record positions and post-trigger actions. It also
 * declares two interfaces: one exposing a DRM_TCTransition, and one describing an indexed buffer
 * with caption and unit that can be cleared and formatted per index. No behaviour lives here;
 * other code switches on these values.
 */
namespace Peldetix.Device.Driver.DrabeDex.DRM
{
    public enum AccquitionState
    {
        Off,
        FillBuffer,
        WaitTrigger,
        Record,
        Finished
    }

    public enum TrigStates
    {
        Off,                    // !> Trigger off
        FillBuffer,             // !> Prebuffer wird gefüllt
        Wait4trig_HL,
        Wait4trig_LH,
        WaitPostTime,
        triggered
    }

    public enum DRM_Trigger
    {
        OneScan,
        Imot_Irms,
        I12_falling,
        I12_discontinuity
    }

    public enum DRM_TC_Dir
    {
        None,
        Up,
        Down
    }

    public enum DRM_PeriodicType
    {
        First,
        Data,
        Last
    }

    public enum TriggerSource
    { // Order not alterable
        /// <summary>
        /// No explicit values are given, so Imotor is 0 and I12 is 1, and any code that stores or
        /// indexes by the number depends on this position.
        /// </summary>
        Imotor,
        I12
    }


    public enum TriggerAction
    {
        LH,
        HL,
        AfterPost
    }


    public enum TriggerPostAction
    {
        Nothing,
        Stop,
        StartPost,
        Restart
    }

    public interface IDRM_CSV
    {
        DRM_TCTransition Transition { get; }
    }

    public interface IDRM_SlowBuffer
    {

        int Lenght { get; }
        int Idx { get; }
        string Caption { get; }
        string Unit { get; }

        void Clear();

        string ToStringIdxMask(int idx, string Mask);

    }


}
